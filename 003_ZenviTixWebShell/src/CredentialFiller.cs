/*
 * Fills a saved login into the top page of a WebView2, but only when the login policy allows it
 * and the page's current origin equals the login's origin. The fill script runs in a separate
 * DevTools isolated world, so page scripts cannot see the call. FillAsync checks that gate.
 * FillInIsolatedWorldAsync then finds the main frame, creates the world and calls the script with
 * origin, username, password and mode. The result is true only when the script itself returned
 * true. The script returns false instead of guessing on ambiguous pages.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace ZenviTix.WebShell;

/// <summary>Fills one user-requested login in a page-invisible isolated world.
/// Ambiguous pages are deliberately left untouched: never guess email/password fields.</summary>
public static class CredentialFiller
{
    /// <summary>
    /// Mode "email" fills only the username and "password" only the password field. Values go
    /// through the native value setter, followed by bubbling input and change events, so pages that
    /// track inputs in script register the change. The script refuses inside subframes, on a wrong
    /// origin, with several visible candidate fields, or when a form posts to another origin.
    /// </summary>
    internal const string FillFunction = """
function(origin, username, password, mode = "all") {
  if (window !== window.top || location.origin !== origin) return false;
  const visible = e => e && e.getClientRects().length && !e.disabled && !e.readOnly;
  const passwords = [...document.querySelectorAll('input[type="password"]')].filter(visible);
  // Do not fill signup/password-change or ambiguous multi-password screens.
  if (passwords.length > 1 || passwords.some(e => e.autocomplete === 'new-password')) return false;
  const p = passwords[0];
  const explicit = [...document.querySelectorAll('input[autocomplete~="username"],input[name="loginfmt"],input[name="identifier"],input[name="username"],input[name="login"],input[name="login_id" i],input[id="login_id"]')].filter(visible);
  const candidates = explicit.length ? explicit : (p || mode === 'email' ? [...document.querySelectorAll('input[type="email"]')].filter(e => visible(e) && (!p || e.form === p.form)) : []);
  if (candidates.length > 1) return false;
  const u = candidates[0];
  const safe = e => !e || (!e.form || new URL(e.form.action || location.href, location.href).origin === origin);
  if (!safe(u) || !safe(p) || (u && p && u.form !== p.form)) return false;
  const setter = Object.getOwnPropertyDescriptor(HTMLInputElement.prototype, 'value').set;
  function fill(e, v) { e.focus(); setter.call(e, v); e.dispatchEvent(new Event('input', {bubbles:true})); e.dispatchEvent(new Event('change', {bubbles:true})); }
  let filled = false;
  if (u && mode !== "password" && username) { fill(u, username); filled = true; }
  // Recheck after username events: a page may have navigated or replaced the form.
  if (location.origin !== origin || (p && (!p.isConnected || (p.form && new URL(p.form.action || location.href, location.href).origin !== origin)))) return false;
  if (p && password && mode !== "email") { fill(p, password); filled = true; }
  return filled;
}
""";

    public static async Task<bool> FillAsync(CoreWebView2 core, string provider, SavedLogin login, string mode = "all", WebAccount? account = null)
    {
        if ((account is null ? !LoginPolicy.IsAllowed(provider, login.Origin) : !LoginPolicy.IsAllowed(account, login.Origin)) ||
            !Uri.TryCreate(core.Source, UriKind.Absolute, out var current) ||
            current.GetLeftPart(UriPartial.Authority) != login.Origin) return false;
        // The script checks the origin again, because the page can navigate between this check and
        // the call.
        return await FillInIsolatedWorldAsync(core, login, mode);
    }

    internal static async Task<bool> FillInIsolatedWorldAsync(CoreWebView2 core, SavedLogin login, string mode = "all", WebAccount? account = null)
    {
        using var tree = JsonDocument.Parse(await core.CallDevToolsProtocolMethodAsync("Page.getFrameTree", "{}"));
        // The root of the frame tree is the top-level frame, so the world is created only there.
        var frameId = tree.RootElement.GetProperty("frameTree").GetProperty("frame").GetProperty("id").GetString()!;

        string response = await core.CallDevToolsProtocolMethodAsync("Page.createIsolatedWorld",
            JsonSerializer.Serialize(new { frameId, worldName = "ZenviTix.ManualFill" }));
        using var world = JsonDocument.Parse(response);
        var context = world.RootElement.GetProperty("executionContextId").GetInt32();
        using var result = JsonDocument.Parse(await core.CallDevToolsProtocolMethodAsync("Runtime.callFunctionOn",
            JsonSerializer.Serialize(new { executionContextId = context, functionDeclaration = FillFunction,
                arguments = new[] { new { value = login.Origin }, new { value = login.Username }, new { value = login.Password }, new { value = mode } }, awaitPromise = true })));
        // A thrown script error, a missing value or any value other than true counts as not
        // filled.
        return !result.RootElement.TryGetProperty("exceptionDetails", out _) &&
            result.RootElement.GetProperty("result").TryGetProperty("value", out var value) && value.ValueKind == JsonValueKind.True;
    }
}
