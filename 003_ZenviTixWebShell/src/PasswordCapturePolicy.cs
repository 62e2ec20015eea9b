/*
 * Controls password capture for saved logins. Script is injected into sign-in pages and posts a
 * candidate message to the WebView host. CandidateCore accepts that message only if its source
 * origin passes the login policy, its kind and lengths are valid, and its username matches the
 * account email. "Other" accounts count only when IsZoho matches. For Zoho, ScriptFor adds the
 * Zoho login host to the script's allowed list and IsMailbox recognises Zoho mail pages.
 */
using System.Text.Json;

namespace ZenviTix.WebShell;

public static class PasswordCapturePolicy
{
    /// <summary>
    /// Runs only in the top frame, over https on the default port, on the listed hosts. It captures
    /// only when exactly one visible, editable password field exists, that field is not marked
    /// new-password, its value holds 1–4096 characters, and any form posts to the same origin.
    /// Triggers are Enter, submit, or a click on a submit-like button. `last` suppresses resending
    /// an identical message.
    /// </summary>
    public const string Script="(()=>{\r\n  if(window!==window.top||location.protocol!=='https:'||location.port||!['accounts.google.com','login.microsoftonline.com','login.live.com','login.yahoo.com'].includes(location.hostname))return;\r\n  const send=window.chrome?.webview?.postMessage.bind(window.chrome.webview);if(!send)return;\r\n  const visible=e=>!!(e.offsetWidth||e.offsetHeight||e.getClientRects().length)&&!e.disabled&&!e.readOnly;\r\n  let last='';\r\n  const capture=e=>{\r\n    if(!e.isTrusted)return;\r\n    const passwords=[...document.querySelectorAll('input[type=password]')].filter(visible);\r\n    if(passwords.length!==1)return;const p=passwords[0];\r\n    if(p.autocomplete==='new-password'||!p.value||p.value.length>4096)return;\r\n    if(p.form){try{if(new URL(p.form.action||location.href,location.href).origin!==location.origin)return;}catch{return;}}\r\n    const scope=p.form||document;\r\n    const u=[...scope.querySelectorAll('input[type=email],input[autocomplete~=username],input[name=loginfmt],input[name=identifier],input[name=username],input[name=\"LOGIN_ID\" i]')].find(x=>x.value);\r\n    const value=JSON.stringify({kind:'inboxcabin-save-candidate-v1',username:u?.value||'',password:p.value});\r\n    if(last===value)return;last=value;send(JSON.parse(value));\r\n  };\r\n\r\n  document.addEventListener('keydown',e=>{if(e.key==='Enter')capture(e);},true);\r\n  document.addEventListener('submit',capture,true);\r\n  document.addEventListener('click',e=>{\r\n    const b=e.target.closest('button,input[type=submit],[role=button]');\r\n    if(b&&(b.type==='submit'||b.id==='idSIButton9'||b.closest('#passwordNext')||/^(sign in|log in|next)$/i.test((b.textContent||b.value||'').trim())))capture(e);\r\n  },true);\r\n})();";
    public static bool IsZoho(WebAccount account)=>account.Provider=="Other"&&
        account.LoginOrigin=="https://accounts.zoho.com"&&
        ProviderDirectory.ValidOther(account.WebmailUrl,account.LoginOrigin)&&
        new Uri(account.WebmailUrl).Host=="mail.zoho.com";
    /// <summary>
    /// "Other" providers pass only when the account is the Zoho setup, even if the login policy
    /// allows the origin.
    /// </summary>
    public static bool Allowed(WebAccount account,string origin)=>LoginPolicy.IsAllowed(account,origin)&&
        (account.Provider!="Other"||IsZoho(account));
    /// <summary>
    /// Zoho mailbox pages must be https on the default port, with no user info, on mail.zoho.com,
    /// under a path starting with /zm/.
    /// </summary>
    public static bool IsMailbox(WebAccount account,string source)=>account.Provider is not "Other"
        ?BrowserPolicy.IsMail(source)
        :IsZoho(account)&&Uri.TryCreate(source,UriKind.Absolute,out var uri)&&uri.Scheme=="https"&&uri.IsDefaultPort&&
            uri.UserInfo.Length==0&&uri.Host=="mail.zoho.com"&&uri.AbsolutePath.StartsWith("/zm/");
    public static SavedLogin? Candidate(WebAccount account,string source,string json)=>CandidateCore(
        account.Email,source,json,origin=>Allowed(account,origin));
    public static SavedLogin? Candidate(string provider,string email,string source,string json)=>CandidateCore(
        email,source,json,origin=>LoginPolicy.IsAllowed(provider,origin));
    static SavedLogin? CandidateCore(string email,string source,string json,Func<string,bool> allowed)
    {
        // Any missing property, wrong JSON type or parse error is caught and yields null.
        try
        {
            if(json.Length>12000||!Uri.TryCreate(source,UriKind.Absolute,out var uri)||!allowed(uri.GetLeftPart(UriPartial.Authority)))return null;
            using var doc=JsonDocument.Parse(json);
            var root=doc.RootElement;
            if(root.GetProperty("kind").GetString()!="inboxcabin-save-candidate-v1")return null;
            var password=root.GetProperty("password").GetString();
            var username=root.GetProperty("username").GetString();
            // An empty username falls back to the account email, so pages that show only a
            // password field still match.
            if(string.IsNullOrWhiteSpace(username))username=email;
            if(password is null||password.Length is 0 or>4096||!SignInPolicy.SameEmail(username,email))return null;
            return new(uri.GetLeftPart(UriPartial.Authority),email,password);
        }
        catch{return null;}
    }
    /// <summary>
    /// Plain text replacement depends on Script containing the exact fragment "'login.yahoo.com']".
    /// If that fragment changes, Replace inserts nothing and Zoho is not added.
    /// </summary>
    public static string ScriptFor(WebAccount account)=>
        IsZoho(account)?Script.Replace("'login.yahoo.com']","'login.yahoo.com','accounts.zoho.com']"):Script;
}
