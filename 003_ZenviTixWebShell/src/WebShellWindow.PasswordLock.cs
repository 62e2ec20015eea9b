/*
 * Guards saved passwords behind an optional app lock, captures each mailbox's profile picture from
 * the open webmail page as the account icon, and calls the referral service. The lock is a
 * serialized PasswordManagerLock stored under ManagerKey; no stored lock means everything is
 * unlocked. Unlock, set, remove and reset all read or replace that one entry, and they share the
 * failure counter and retry time. Avatar capture locates the account control with a script,
 * screenshots just that rectangle, and commits the PNG name into the account list. Referral calls
 * and the clipboard helper are independent of the lock.
 */
using Microsoft.Web.WebView2.Core;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Wpf;
using ZenviTix.Infrastructure;
using System.Runtime.InteropServices;

namespace ZenviTix.WebShell;

public sealed partial class WebShellWindow : Window
{
    private bool UnlockPasswordManager(Window owner)
    {
        PasswordManagerLock state;
        // A lock that cannot be read counts as locked, so callers such as removal never proceed on
        // a read error.
        try { state = ManagerState()!; } catch { MessageBox.Show(owner, "The password manager lock could not be read. Your saved passwords have not been changed."); return false; }
        // No stored lock means the feature is off, so unlocking succeeds without showing a dialog.
        if (state is null) return true;
        var (dialog, panel) = PortableDialog(owner, "Unlock password manager");
        panel.Children.Add(BackupTransferView.Label("Enter your password manager password", 20, "#091C50", true));
        var password = new PasswordBox { MaxLength = 256, Padding = new Thickness(12), Margin = new Thickness(0, 14, 0, 12) };
        panel.Children.Add(password); var message = BackupTransferView.Label("", 13, "#B42E49"); message.Margin = new Thickness(0, 0, 0, 14); panel.Children.Add(message);
        var unlock = ShellVisuals.Action("Unlock", "lock", true); unlock.IsDefault = true; panel.Children.Add(unlock);
        unlock.Click += (_, _) =>
        {
            // The wait is checked before the password, so even a correct password is refused until
            // the 30 seconds pass.
            if (DateTimeOffset.UtcNow < managerRetry) { message.Text = "Please wait 30 seconds before trying again."; return; }
            if (PasswordManagerPolicy.Check(state, password.Password)) { managerFailures = 0; dialog.DialogResult = true; return; }
            // The counter resets when the wait starts, so each block follows five more misses. For
            // example, the fifth wrong entry sets the retry time 30 seconds ahead, and the count
            // starts again from zero.
            managerFailures++; if (managerFailures >= 5) { managerRetry = DateTimeOffset.UtcNow.AddSeconds(30); managerFailures = 0; } message.Text = "That password did not match."; password.Clear();
        };
        var forgot = ShellVisuals.Action("Forgot password? Reset through My Account", "key", false); forgot.Margin = new Thickness(0, 12, 0, 0); panel.Children.Add(forgot);
        // A successful reset deletes the lock, so the caller is treated as unlocked and can carry
        // on.
        forgot.Click += (_, _) => { if (ResetPasswordManager(dialog, state)) dialog.DialogResult = true; };
        dialog.Loaded += (_, _) => password.Focus();
        // The box is cleared after the dialog closes on every path, so the typed password does not
        // stay in the control.
        var result = dialog.ShowDialog() == true; password.Clear(); return result;
    }

    private void AddPasswordManagerSettings(Panel panel, Window owner)
    {
        var message = BackupTransferView.Label("Optional and off by default. Saving a password does not require unlocking. Protect viewing, copying, filling, and transferring saved passwords on this computer. If you forget it, sign in to your website dashboard to reset this app lock. Email passwords stay on your devices.", 13, "#637CAB");
        panel.Children.Add(message);
        // The label reflects the lock as stored when the panel is built; the set and remove
        // handlers update it afterwards.
        var status = BackupTransferView.Label(ManagerState() is null ? "Password manager password: Off" : "Password manager password: On", 14, "#091C50", true); panel.Children.Add(status);
        var set = ShellVisuals.Action("Set or change password", "lock"); set.Margin = new Thickness(0, 12, 0, 0); panel.Children.Add(set);
        set.Click += async (_, _) =>
        {
            try
            {
                // Changing an existing password first requires the current one, or a reset. With
                // no lock set, this passes straight through.
                if (!UnlockPasswordManager(owner)) return;
                // Creation needs transferIdentity and subscription below, and this step must
                // report success before they are used.
                if (!await PrepareTransfer(owner, message)) return;
                var (dialog, layout) = PortableDialog(owner, "Password manager password");
                layout.Children.Add(BackupTransferView.Label("Choose a password of at least 10 characters", 18, "#091C50", true));
                var first = new PasswordBox { MaxLength = 256, Padding = new Thickness(12), Margin = new Thickness(0,12,0,8) };
                var again = new PasswordBox { MaxLength = 256, Padding = new Thickness(12) };
                layout.Children.Add(first); layout.Children.Add(BackupTransferView.Label("Confirm password", 13, "#637CAB")); layout.Children.Add(again);
                var error = BackupTransferView.Label("", 13, "#B42E49"); layout.Children.Add(error);
                var save = ShellVisuals.Action("Save password", "check-circle", true); layout.Children.Add(save);
                save.Click += (_, _) =>
                {
                    // Both boxes must match and hold at least 10 characters; the 256 MaxLength
                    // caps the other end.
                    if (first.Password.Length < 10 || first.Password != again.Password) { error.Text = "Use at least 10 characters and enter the same password twice."; return; }
                    // The lock is bound to the account user id and this device's transfer id,
                    // which the reset request later sends back.
                    var created = PasswordManagerPolicy.Create(transferIdentity.UserId, subscription.TransferDeviceId, first.Password);
                    store.Write(ManagerKey, JsonSerializer.SerializeToUtf8Bytes(created)); dialog.DialogResult = true;
                };
                // The status changes only when Save closed the dialog. The boxes are cleared
                // whether it was saved or cancelled.
                if (dialog.ShowDialog() == true) status.Text = "Password manager password: On"; first.Clear(); again.Clear();
            }
            catch { message.Text = "Could not update the password manager lock. Check your account connection and try again."; }
        };
        var remove = ShellVisuals.Action("Turn off password manager password", "x"); remove.Margin = new Thickness(0, 12, 0, 0); panel.Children.Add(remove);
        // Turning the lock off requires unlocking first. If no lock exists, the delete simply runs
        // again with nothing stored.
        remove.Click += (_, _) => { if (UnlockPasswordManager(owner)) { store.Delete(ManagerKey); status.Text = "Password manager password: Off"; } };
    }

    private bool ResetPasswordManager(Window owner, PasswordManagerLock state)
    {
        // The request carries the lock's user, device and nonce as Base64 JSON, and the reset code
        // is checked against the same state.
        var request = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new { state.UserId, state.DeviceId, state.Nonce }));
        var (dialog, panel) = PortableDialog(owner, "Reset password manager password");
        panel.Children.Add(BackupTransferView.Label("Sign in to My Account, generate a reset code, then paste it below. This resets the lock on this computer; it does not change your email passwords.", 14, "#637CAB"));
        var open = ShellVisuals.Action("Open My Account", "key", true); panel.Children.Add(open);
        // Base64 can contain '+', '/' and '=', so the request is escaped before it goes into the
        // URL fragment.
        open.Click += (_, _) => OpenExternal("https://zendaza.example/account/#passwordReset=" + Uri.EscapeDataString(request));
        var copy = ShellVisuals.Action("Copy reset request", "copy"); copy.Margin = new Thickness(0,12,0,0); panel.Children.Add(copy);
        // Clipboard.SetText can throw when another process holds the clipboard, and a failed copy
        // is simply ignored.
        copy.Click += (_, _) => { try { Clipboard.SetText(request); } catch { } };
        var code = new TextBox { MaxLength = 8192, TextWrapping = TextWrapping.Wrap, Height = 100, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0,12,0,12) };
        panel.Children.Add(code);
        var message = BackupTransferView.Label("", 13, "#B42E49"); message.Margin = new Thickness(0,0,0,14); panel.Children.Add(message);
        var confirm = ShellVisuals.Action("Reset this computer's lock", "check-circle", true); confirm.Margin = new Thickness(0,12,0,0); panel.Children.Add(confirm);
        confirm.Click += (_, _) =>
        {
            // A missing subscription makes the comparison false, so the code is rejected.
            if (subscription?.VerifyPasswordManagerReset(code.Text, state) != true)
            { message.Text = "This reset code is invalid, expired, or belongs to another computer. Generate a fresh code from your account."; return; }
            // Clearing the failure count and wait means the user is not still blocked after
            // choosing a new lock.
            store.Delete(ManagerKey); managerFailures = 0; managerRetry = default; dialog.DialogResult = true;
        };
        return dialog.ShowDialog() == true;
    }


    private async Task CaptureProviderAvatarAsync(WebAccount account, WebView2 view)
    {
        var now = DateTimeOffset.UtcNow;
        // A user-chosen IconFile always takes priority, and only the account on screen is
        // captured.
        if (closing || selected?.Id != account.Id || account.IconFile is not null) return;
        // A cached provider picture is reused for 15 minutes while its file exists and the mailbox
        // email is unchanged.
        if (account.ProviderIconFile is not null && File.Exists(Path.Combine(root, "Icons", account.ProviderIconFile)) &&
            account.ProviderIconEmail == account.Email && account.ProviderIconUpdatedAt is { } updatedAt && updatedAt > now.AddMinutes(-15)) return;
        // A missing entry returns the default time, which is earlier than any real time, so the
        // first attempt passes. After that, attempts run at most once every 30 seconds per
        // account.
        if (avatarAttempts.GetValueOrDefault(account.Id) > now.AddSeconds(-30)) return;
        avatarAttempts[account.Id] = now;
        // The script only runs on the Gmail, Yahoo and Outlook origins. It returns the first
        // visible, nearly square element of 20 to 192 px that sits within the top 160 px and the
        // right 40% of the viewport and is the element actually hit at its centre, together with
        // the image source. Otherwise it returns null.
        const string locator = "(() => {\r\n  const gmail=location.origin==='https://mail.google.com';\r\n  const yahoo=location.origin==='https://mail.yahoo.com';\r\n  if(!gmail&&!yahoo&&!['https://outlook.cloud.microsoft','https://outlook.office.com','https://outlook.office365.com','https://outlook.live.com'].includes(location.origin))return null;\r\n  const roots=yahoo?'#ybarAccountMenuOpener,[data-test-id=profile-button]':gmail?'a[aria-label^=\"Google Account:\"],button[aria-label^=\"Google Account:\"]':'#owa-me-control-container,#O365_MainLink_Me,#O365_MainLink_MePhoto,#mectrl_main_trigger,#mectrl_headerPicture,#mectrl_headerPictureImage,[data-testid=\"person-picker\"],[data-automationid=\"AccountManager\"],[data-automation-id=\"AccountManager\"],button[aria-label*=\"account\" i],[role=\"button\"][aria-label*=\"account\" i],button[aria-label*=\"profile\" i],button[title*=\"account\" i],[role=\"banner\"] img[src*=\"GetPersonaPhoto\" i],[role=\"banner\"] img[src*=\"userphoto\" i],header img[src*=\"GetPersonaPhoto\" i]';\r\n  // Microsoft also renders its photo as a CSS background on the account\r\n  // control itself. Search only account controls in the top-right chrome.\r\n  const candidates=new Set();\r\n  for(const root of document.querySelectorAll(roots)){\r\n    for(const child of root.querySelectorAll('img,image,span,div'))candidates.add(child);\r\n    candidates.add(root);\r\n  }\r\n  for(const img of candidates) {\r\n    const isImage=img.tagName==='IMG'; const isSvg=img.tagName.toLowerCase()==='image';\r\n    if(isImage&&(!img.complete||img.naturalWidth<16))continue;\r\n    const style=getComputedStyle(img);\r\n    const source=isImage?img.currentSrc:isSvg?(img.getAttribute('href')||img.getAttribute('xlink:href')):style.backgroundImage;\r\n    if(!source||(!isImage&&!isSvg&&!/^url\\(/.test(source))||style.visibility!=='visible'||Number(style.opacity)===0)continue;\r\n    const r=img.getBoundingClientRect();\r\n    if(r.width<20||r.height<20||r.width>192||r.height>192||r.top<0||r.bottom>160||r.left<innerWidth*.6||Math.abs(r.width-r.height)>8||r.right>innerWidth)continue;\r\n    const hit=document.elementFromPoint(r.left+r.width/2,r.top+r.height/2);\r\n    if(hit!==img&&!img.contains(hit)&&!hit?.closest('button,[role=\"button\"],#O365_MainLink_Me,#mectrl_main_trigger')?.contains(img))continue;\r\n    return {X:r.left,Y:r.top,Width:r.width,Height:r.height,ViewportWidth:innerWidth,ViewportHeight:innerHeight,Source:source};\r\n  }\r\n  return null;\r\n})()";
        try
        {
            var core = view.CoreWebView2;
            var source = core.Source; if (!BrowserPolicy.IsMail(source)) return;
            // ExecuteScriptAsync returns JSON text, and a null result deserializes to null.
            var rect = JsonSerializer.Deserialize<AvatarRectangle>(await view.ExecuteScriptAsync(locator));
            // The script ran asynchronously, so a navigation or account switch since then aborts
            // the capture.
            if (rect is null || !ProviderAvatar.IsSafeRectangle(rect) || core.Source != source || selected?.Id != account.Id) return;
            // With scale 2 the PNG is twice the CSS size. For example, a 32×32 clip yields a 64×64
            // image.
            var capture = await core.CallDevToolsProtocolMethodAsync("Page.captureScreenshot", JsonSerializer.Serialize(new { format = "png", fromSurface = true, captureBeyondViewport = false, clip = new { x = rect.X, y = rect.Y, width = rect.Width, height = rect.Height, scale = 2 } }));
            if (closing || selected?.Id != account.Id || core.Source != source) return;
            // The locator runs again after the screenshot, and the capture is kept only if it
            // reports the same rectangle, so an element that moved in between is not saved as a
            // misplaced crop.
            if (JsonSerializer.Deserialize<AvatarRectangle>(await view.ExecuteScriptAsync(locator)) != rect) return;
            using var result = JsonDocument.Parse(capture); var data = result.RootElement.GetProperty("data").GetString();
            // 400,000 Base64 characters decode to at most about 300,000 bytes, which bounds the
            // memory used before decoding.
            if (data is null || data.Length > 400_000) return;
            var bytes = Convert.FromBase64String(data);
            using var decoded = new MemoryStream(bytes);
            var decoder = BitmapDecoder.Create(decoded, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            // Decoding with OnLoad confirms the bytes are a real single-frame image. The 512 px
            // limit sits above the largest expected capture, 192 × 2 = 384.
            if (decoder.Frames.Count != 1 || decoder.Frames[0].PixelWidth > 512 || decoder.Frames[0].PixelHeight > 512) return;
            // The account is reread from the current list because it may have been edited or given
            // a custom icon during the awaits.
            var current = accounts.FirstOrDefault(a => a.Id == account.Id); if (current is null || current.Email != account.Email || current.IconFile is not null) return;
            // The name combines the account id with the first 16 hex characters of the image hash,
            // so an identical picture maps to an existing file and is not written again.
            var file = $"provider-{account.Id:N}-{Convert.ToHexString(SHA256.HashData(bytes))[..16]}.png";
            Directory.CreateDirectory(Path.Combine(root, "Icons"));
            var path = Path.Combine(root, "Icons", file);
            if (!File.Exists(path)) File.WriteAllBytes(path, bytes);
            // The timestamp is the time the method started, which is the value the 15-minute
            // freshness check compares against.
            var updated = current with { ProviderIconFile = file, ProviderIconEmail = current.Email, ProviderIconUpdatedAt = now };
            // Only this account is replaced; the removal list and the selected account are carried
            // through unchanged.
            catalog.CommitLists(accountState, accounts.Select(a => a.Id == updated.Id ? updated : a), accountState.PendingRemoval, selected?.Id);
            // Refreshing the selected account lets later checks and the rail see the new icon
            // fields.
            if (selected?.Id == updated.Id) selected = updated; RenderRail();
        }
        catch { }
    }

    private async Task<JsonElement> ReferralApi(string route, object? body = null)
    {
        // Either a cloud token or a referral license is enough. When both exist, the license
        // authorizes the request.
        if (cloud.Token is null && subscription?.HasReferralLicense != true)
            throw new InvalidOperationException("Connect your primary ZendaZa account to see your referral link and rewards.");
        // The route is relative, so CloudHttp must have a BaseAddress. A body switches the method
        // from GET to POST.
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, "/api/desktop/referrals/" + route);
        if (subscription?.HasReferralLicense == true) subscription.AuthorizeReferrals(request);
        else request.Headers.Authorization = new("Bearer", cloud.Token);
        if (body is not null) request.Content = JsonContent.Create(body);
        using var response = await CloudHttp.SendAsync(request);
        // The body is parsed before the status check, because error responses also carry JSON; an
        // error response whose body is not JSON gets the generic retry text below.
        JsonElement value = default;
        try { value = await response.Content.ReadFromJsonAsync<JsonElement>(); }
        catch (JsonException) when (!response.IsSuccessStatusCode) { }
        if (!response.IsSuccessStatusCode) {
            // Underscores in the error code become spaces for display, for example "invalid_code"
            // becomes "invalid code". A missing error field gives the generic retry text.
            var message = value.ValueKind == JsonValueKind.Object && value.TryGetProperty("error", out var error) ? error.GetString()?.Replace('_', ' ') : "Please retry shortly.";
            // A 401 always gets the reconnect message, whatever error the server sent.
            throw new InvalidOperationException(response.StatusCode == System.Net.HttpStatusCode.Unauthorized ? "Reconnect your primary ZendaZa account." : message);
        }
        return value;
    }

    internal static string ReferralClipboardHtml(string fragment)
    {
        // Builds the header for the Windows CF_HTML clipboard format. Every offset is padded to
        // ten digits, so the header is the same length whatever the values are.
        static string Offsets(int start, int end, int startBody, int endBody) =>
            $"Version:0.9\r\nStartHTML:{start:D10}\r\nEndHTML:{end:D10}\r\nStartFragment:{startBody:D10}\r\nEndFragment:{endBody:D10}\r\n";
        // Because that length is fixed, formatting the header with zeros measures it exactly: 105
        // bytes. The offsets are UTF-8 byte counts, not character counts.
        var start = Encoding.UTF8.GetByteCount(Offsets(0, 0, 0, 0));
        // For example, a fragment of 8 bytes gives startBody 105 + 32 = 137, endBody 145, and end
        // 145 + 32 = 177.
        var startBody = start + Encoding.UTF8.GetByteCount("<html><body><!--StartFragment-->");
        var endBody = startBody + Encoding.UTF8.GetByteCount(fragment);
        var end = endBody + Encoding.UTF8.GetByteCount("<!--EndFragment--></body></html>");
        return Offsets(start, end, startBody, endBody) + "<html><body><!--StartFragment-->" + fragment + "<!--EndFragment--></body></html>";
    }
}
