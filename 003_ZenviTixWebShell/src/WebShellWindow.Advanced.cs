/*
 * Adds four features to the web shell window: an optional local lock on the password manager,
 * capture of the mail provider's account picture as an icon, authorized calls to the referral
 * endpoints, and HTML formatting for the Windows clipboard. The lock is kept as serialized JSON
 * under ManagerKey in the shared store, and every protected action calls UnlockPasswordManager
 * first. The failure count and retry time live in the window's managerFailures and managerRetry
 * fields, which the unlock and reset paths share. Avatar capture measures a page element by
 * script, screenshots it through the DevTools protocol, and commits the new icon file name to the
 * account catalog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using ZenviTix.Infrastructure;

namespace ZenviTix.WebShell;

public sealed partial class WebShellWindow
{
    #region Password manager lock

    /// <summary>
    /// Returns true when no lock is stored, when the user enters the right password, or when a
    /// reset completes. Returns false if the lock cannot be read or the dialog is closed another
    /// way. The password box is cleared after the dialog closes, whatever the outcome.
    /// </summary>
    private bool UnlockPasswordManager(Window owner)
    {
        PasswordManagerLock? state;
        // A read failure returns false, so an unreadable lock is treated as locked and never as
        // off.
        try { state = ManagerState(); }
        catch { MessageBox.Show(owner, "The password manager lock could not be read. Your saved passwords have not been changed."); return false; }
        // A null state means the lock is off. Example: five wrong clicks bring managerFailures to
        // 5, which sets managerRetry to now plus 30 seconds and resets the count to 0. A sixth
        // click within that span only shows the wait message and does not call
        // PasswordManagerPolicy.Check.
        if (state == null) return true; var (dialog, s) = PortableDialog(owner, "Unlock password manager"); s.Children.Add(BackupTransferView.Label("Enter your password manager password", 20, "#091C50", true)); var password = new PasswordBox { MaxLength = 256, Padding = new Thickness(12), Margin = new Thickness(0, 14, 0, 12) }; s.Children.Add(password); var message = BackupTransferView.Label("", 13, "#B42E49"); message.Margin = new Thickness(0, 0, 0, 14); s.Children.Add(message); var unlock = ShellVisuals.Action("Unlock", "lock", true); unlock.IsDefault = true; s.Children.Add(unlock); unlock.Click += (_, _) => { if (DateTimeOffset.UtcNow < managerRetry) message.Text = "Please wait 30 seconds before trying again."; else if (PasswordManagerPolicy.Check(state, password.Password)) { managerFailures = 0; dialog.DialogResult = true; } else { if (++managerFailures >= 5) { managerRetry = DateTimeOffset.UtcNow.AddSeconds(30); managerFailures = 0; } message.Text = "That password did not match."; password.Clear(); } }; var reset = ShellVisuals.Action("Forgot password? Reset through My Account", "key"); reset.Margin = new Thickness(0, 12, 0, 0); s.Children.Add(reset); reset.Click += (_, _) => { if (ResetPasswordManager(dialog, state)) dialog.DialogResult = true; }; dialog.Loaded += (_, _) => password.Focus(); var ok = dialog.ShowDialog() == true; password.Clear(); return ok;
    }
    /// <summary>
    /// Builds the settings section: an explanation, an On/Off label read from the store once when
    /// the panel is built, and buttons to set or remove the lock. Both buttons unlock first, so
    /// changing or removing an existing lock needs the current password or a reset.
    /// </summary>
    private void AddPasswordManagerSettings(Panel panel, Window owner)
    {
        var message = BackupTransferView.Label("Optional and off by default. Saving a password does not require unlocking. Protect viewing, copying, filling, and transferring saved passwords on this computer. If you forget it, sign in to your website dashboard to reset this app lock. Email passwords stay on your devices.", 13);
        panel.Children.Add(message);
        var status = BackupTransferView.Label(ManagerState() == null ? "Password manager password: Off" : "Password manager password: On", 14, "#091C50", true);
        panel.Children.Add(status);
        var set = ShellVisuals.Action("Set or change password", "lock");
        set.Margin = new Thickness(0, 12, 0, 0);
        panel.Children.Add(set);
        set.Click += async (_, _) =>
        {
            // Any exception in the handler is caught here and shown in the explanation label
            // instead of escaping the UI event.
            try
            {
                if (!UnlockPasswordManager(owner)) return;
                // The handler stops silently if PrepareTransfer returns false; the lock created
                // below reads transferIdentity and subscription only after this step.
                if (!await PrepareTransfer(owner, message)) return;
                var (dialog, s) = PortableDialog(owner, "Password manager password");
                s.Children.Add(BackupTransferView.Label("Choose a password of at least 10 characters", 18, "#091C50", true));
                var first = new PasswordBox { MaxLength = 256, Padding = new Thickness(12), Margin = new Thickness(0, 12, 0, 8) };
                var again = new PasswordBox { MaxLength = 256, Padding = new Thickness(12) };
                s.Children.Add(first); s.Children.Add(BackupTransferView.Label("Confirm password", 13, "#637CAB")); s.Children.Add(again);
                var error = BackupTransferView.Label("", 13, "#B42E49"); s.Children.Add(error);
                var save = ShellVisuals.Action("Save password", "check-circle", true); s.Children.Add(save);
                // The new password must have at least 10 characters and match the confirmation; a
                // 9-character password is rejected even when both boxes agree. On success the new
                // lock, bound to the user id and transfer device id, overwrites any previous one
                // under ManagerKey.
                save.Click += (_, _) => { if (first.Password.Length < 10 || first.Password != again.Password) error.Text = "Use at least 10 characters and enter the same password twice."; else { var lockData = PasswordManagerPolicy.Create(transferIdentity.UserId, subscription.TransferDeviceId, first.Password); store.Write(ManagerKey, JsonSerializer.SerializeToUtf8Bytes(lockData)); dialog.DialogResult = true; } };
                // The label switches to On only when the save button closed the dialog with true;
                // any other close leaves it unchanged.
                if (dialog.ShowDialog() == true) status.Text = "Password manager password: On";
                first.Clear(); again.Clear();
            }
            catch { message.Text = "Could not update the password manager lock. Check your account connection and try again."; }
        };
        var turnOff = ShellVisuals.Action("Turn off password manager password", "x");
        turnOff.Margin = new Thickness(0, 12, 0, 0);
        panel.Children.Add(turnOff);
        // The stored lock is removed only after a successful unlock, and the label shows Off
        // without rereading the store.
        turnOff.Click += (_, _) => { if (UnlockPasswordManager(owner)) { store.Delete(ManagerKey); status.Text = "Password manager password: Off"; } };
    }
    /// <summary>
    /// Replaces a forgotten password by checking a reset code from the online account. The request
    /// is the lock's UserId, DeviceId and Nonce serialized as JSON and then Base64-encoded, so it
    /// carries only those three fields.
    /// </summary>
    private bool ResetPasswordManager(Window owner, PasswordManagerLock state)
    {
        var request = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new { state.UserId, state.DeviceId, state.Nonce }));
        var (dialog, s) = PortableDialog(owner, "Reset password manager password");
        s.Children.Add(BackupTransferView.Label("Sign in to My Account, generate a reset code, then paste it below. This resets the lock on this computer; it does not change your email passwords.", 14));
        // The request is escaped into the fragment of the account page link that is opened
        // externally; the copy button offers the same text for pasting by hand.
        var open = ShellVisuals.Action("Open My Account", "key", true); s.Children.Add(open); open.Click += (_, _) => OpenExternal("https://zendaza.com/account/#passwordReset=" + Uri.EscapeDataString(request));
        // Clipboard errors are swallowed, so a failed copy does nothing.
        var copy = ShellVisuals.Action("Copy reset request", "copy"); copy.Margin = new Thickness(0, 12, 0, 0); s.Children.Add(copy); copy.Click += (_, _) => { try { Clipboard.SetText(request); } catch { } };
        var code = new TextBox { MaxLength = 8192, TextWrapping = TextWrapping.Wrap, Height = 100, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 12, 0, 12) };
        s.Children.Add(code); var message = BackupTransferView.Label("", 13, "#B42E49"); message.Margin = new Thickness(0, 0, 0, 14); s.Children.Add(message);
        var apply = ShellVisuals.Action("Reset this computer's lock", "check-circle", true); apply.Margin = new Thickness(0, 12, 0, 0); s.Children.Add(apply);
        // A missing subscription counts as a failure, as does any code that
        // VerifyPasswordManagerReset rejects. On success the lock is deleted and both the failure
        // counter and the retry time are cleared, so a user held by the 30-second wait can act at
        // once.
        apply.Click += (_, _) => { if (subscription?.VerifyPasswordManagerReset(code.Text, state) != true) message.Text = "This reset code is invalid, expired, or belongs to another computer. Generate a fresh code from your account."; else { store.Delete(ManagerKey); managerFailures = 0; managerRetry = default; dialog.DialogResult = true; } };
        // True only when a code was applied; UnlockPasswordManager then closes its own dialog as
        // unlocked.
        return dialog.ShowDialog() == true;
    }

    #endregion
    #region Provider avatar capture

    /// <summary>
    /// Saves the provider's profile picture as a fallback icon. It skips accounts that have their
    /// own IconFile, and accounts whose provider icon file exists, matches the current email and is
    /// under 15 minutes old. It also skips accounts tried within the last 30 seconds. After each
    /// await it checks again that the window is open, the account is still selected and the page
    /// has not navigated, because the user can switch while the script or screenshot runs. Any
    /// exception is swallowed.
    /// </summary>
    private async Task CaptureProviderAvatarAsync(WebAccount account, WebView2 view)
    {
        var now = DateTimeOffset.UtcNow;
        if (closing || selected?.Id != account.Id || account.IconFile is not null ||
            (account.ProviderIconFile is not null && File.Exists(Path.Combine(root, "Icons", account.ProviderIconFile)) &&
             account.ProviderIconEmail == account.Email && account.ProviderIconUpdatedAt > now.AddMinutes(-15)) ||
            avatarAttempts.GetValueOrDefault(account.Id) > now.AddSeconds(-30))
            return;
        // The attempt is stamped before any work, so a capture that fails is still limited to one
        // try per 30 seconds.
        avatarAttempts[account.Id] = now;
        try
        {
            var core = view.CoreWebView2;
            var source = core.Source;
            if (!BrowserPolicy.IsMail(source)) return;
            // The script returns null off the listed mail origins. Otherwise it returns the first
            // loaded, visible image, SVG image or CSS background under the account controls that
            // meets all of these: square within 8 pixels, 20 to 192 pixels per side, inside the
            // top 160 pixels and the right 40 percent of the viewport, and actually hit at its
            // centre or held by the control that is hit.
            const string measure = "(() => {\r\n" +
                "  const gmail=location.origin==='https://mail.google.com';\r\n" +
                "  const yahoo=location.origin==='https://mail.yahoo.com';\r\n" +
                "  if(!gmail&&!yahoo&&!['https://outlook.cloud.microsoft','https://outlook.office.com','https://outlook.office365.com','https://outlook.live.com'].includes(location.origin))return null;\r\n" +
                "  const roots=yahoo?'#ybarAccountMenuOpener,[data-test-id=profile-button]':gmail?'a[aria-label^=\"Google Account:\"],button[aria-label^=\"Google Account:\"]':'#owa-me-control-container,#O365_MainLink_Me,#O365_MainLink_MePhoto,#mectrl_main_trigger,#mectrl_headerPicture,#mectrl_headerPictureImage,[data-testid=\"person-picker\"],[data-automationid=\"AccountManager\"],[data-automation-id=\"AccountManager\"],button[aria-label*=\"account\" i],[role=\"button\"][aria-label*=\"account\" i],button[aria-label*=\"profile\" i],button[title*=\"account\" i],[role=\"banner\"] img[src*=\"GetPersonaPhoto\" i],[role=\"banner\"] img[src*=\"userphoto\" i],header img[src*=\"GetPersonaPhoto\" i]';\r\n" +
                "  // Microsoft also renders its photo as a CSS background on the account\r\n" +
                "  // control itself. Search only account controls in the top-right chrome.\r\n" +
                "  const candidates=new Set();\r\n" +
                "  for(const root of document.querySelectorAll(roots)){\r\n" +
                "    for(const child of root.querySelectorAll('img,image,span,div'))candidates.add(child);\r\n" +
                "    candidates.add(root);\r\n" +
                "  }\r\n" +
                "  for(const img of candidates) {\r\n" +
                "    const isImage=img.tagName==='IMG'; const isSvg=img.tagName.toLowerCase()==='image';\r\n" +
                "    if(isImage&&(!img.complete||img.naturalWidth<16))continue;\r\n" +
                "    const style=getComputedStyle(img);\r\n" +
                "    const source=isImage?img.currentSrc:isSvg?(img.getAttribute('href')||img.getAttribute('xlink:href')):style.backgroundImage;\r\n" +
                "    if(!source||(!isImage&&!isSvg&&!/^url\\(/.test(source))||style.visibility!=='visible'||Number(style.opacity)===0)continue;\r\n" +
                "    const r=img.getBoundingClientRect();\r\n" +
                "    if(r.width<20||r.height<20||r.width>192||r.height>192||r.top<0||r.bottom>160||r.left<innerWidth*.6||Math.abs(r.width-r.height)>8||r.right>innerWidth)continue;\r\n" +
                "    const hit=document.elementFromPoint(r.left+r.width/2,r.top+r.height/2);\r\n" +
                "    if(hit!==img&&!img.contains(hit)&&!hit?.closest('button,[role=\"button\"],#O365_MainLink_Me,#mectrl_main_trigger')?.contains(img))continue;\r\n" +
                "    return {X:r.left,Y:r.top,Width:r.width,Height:r.height,ViewportWidth:innerWidth,ViewportHeight:innerHeight,Source:source};\r\n" +
                "  }\r\n" +
                "  return null;\r\n" +
                "})()";
            // A null script result deserializes to null and ends the capture, as does a rectangle
            // that ProviderAvatar.IsSafeRectangle refuses.
            var rect = JsonSerializer.Deserialize<AvatarRectangle>(await view.ExecuteScriptAsync(measure));
            if (rect is null || !ProviderAvatar.IsSafeRectangle(rect) || core.Source != source || selected?.Id != account.Id) return;
            // The clip uses scale 2, so a 32 by 32 element yields a 64 by 64 PNG, well under the
            // 512-pixel limit checked below.
            var capture = await core.CallDevToolsProtocolMethodAsync("Page.captureScreenshot", JsonSerializer.Serialize(new
            {
                format = "png", fromSurface = true, captureBeyondViewport = false,
                clip = new { x = rect.X, y = rect.Y, width = rect.Width, height = rect.Height, scale = 2 }
            }));
            if (closing || selected?.Id != account.Id || core.Source != source) return;
            // The element is measured again after the screenshot, and the capture is dropped
            // unless the result equals the first measurement, so a layout that moved during the
            // screenshot is not saved.
            if (JsonSerializer.Deserialize<AvatarRectangle>(await view.ExecuteScriptAsync(measure)) != rect) return;
            using var document = JsonDocument.Parse(capture);
            var encoded = document.RootElement.GetProperty("data").GetString();
            // Base64 text over 400,000 characters, about 300,000 bytes, is refused before
            // decoding.
            if (encoded is null || encoded.Length > 400_000) return;
            var image = Convert.FromBase64String(encoded);
            using var stream = new MemoryStream(image);
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            // Decoding confirms the bytes form an image with one frame no larger than 512 by 512;
            // the decoder is used for nothing else.
            if (decoder.Frames.Count != 1 || decoder.Frames[0].PixelWidth > 512 || decoder.Frames[0].PixelHeight > 512) return;
            var current = accounts.FirstOrDefault(a => a.Id == account.Id);
            // The account is read again from the current list; nothing is saved if it was removed,
            // its email changed or a custom icon was set meanwhile.
            if (current is null || current.Email != account.Email || current.IconFile != null) return;
            // The name joins the account id as 32 hex digits with no hyphens and the first 16 hex
            // characters of the image's SHA-256, so an identical capture maps to the same file and
            // the write below is skipped.
            var fileName = $"provider-{account.Id:N}-{Convert.ToHexString(SHA256.HashData(image))[..16]}.png";
            Directory.CreateDirectory(Path.Combine(root, "Icons"));
            var destination = Path.Combine(root, "Icons", fileName);
            if (!File.Exists(destination)) File.WriteAllBytes(destination, image);
            var updated = current with { ProviderIconFile = fileName, ProviderIconEmail = current.Email, ProviderIconUpdatedAt = now };
            // Commits the list with only this account replaced, keeping pending removals and the
            // selection, then refreshes the local selected copy and the rail.
            catalog.CommitLists(accountState, accounts.Select(a => a.Id == updated.Id ? updated : a), accountState.PendingRemoval, selected?.Id);
            if (selected?.Id == updated.Id) selected = updated;
            RenderRail();
        }
        catch { }
    }

    #endregion
    #region Referral rewards

    /// <summary>
    /// Sends GET when there is no body and POST with the body as JSON otherwise, then returns the
    /// parsed response. A referral license on the subscription authorizes the request; otherwise
    /// the cloud bearer token does, and with neither the method throws before sending.
    /// </summary>
    private async Task<JsonElement> ReferralApi(string route, object? body = null)
    {
        if (cloud.Token is null && subscription?.HasReferralLicense != true)
            throw new InvalidOperationException("Connect your primary ZendaZa account to see your referral link and rewards.");
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, "/api/desktop/referrals/" + route);
        if (subscription?.HasReferralLicense == true)
            subscription.AuthorizeReferrals(request);
        else
            request.Headers.Authorization = new("Bearer", cloud.Token!);
        if (body is not null) request.Content = JsonContent.Create(body);
        using var response = await CloudHttp.SendAsync(request);
        JsonElement result = default;
        try { result = await response.Content.ReadFromJsonAsync<JsonElement>(); }
        catch (JsonException) when (!response.IsSuccessStatusCode) { }
        if (!response.IsSuccessStatusCode)
        {
            // The error code has its underscores turned into spaces, so invalid_code becomes
            // invalid code. If there is no error property, the generic retry text is used. A 401
            // response always gets the reconnect text instead.
            var message = result.ValueKind == JsonValueKind.Object && result.TryGetProperty("error", out var code) ? code.GetString()?.Replace('_', ' ') : "Please retry shortly.";
            throw new InvalidOperationException(response.StatusCode == System.Net.HttpStatusCode.Unauthorized ? "Reconnect your primary ZendaZa account." : message);
        }
        return result;
    }
    #endregion
    #region Windows referral clipboard

    /// <summary>
    /// Wraps a fragment in the Windows CF_HTML clipboard format, whose header states the UTF-8 byte
    /// offsets of the HTML and of the fragment. Each offset is printed as exactly ten digits, so
    /// the header has the same length for any numbers and can be measured once by filling it with
    /// zeros.
    /// </summary>
    internal static string ReferralClipboardHtml(string fragment)
    {
        const string prefix = "<html><body><!--StartFragment-->";
        const string suffix = "<!--EndFragment--></body></html>";
        const string template = "Version:0.9\r\nStartHTML:{0:0000000000}\r\nEndHTML:{1:0000000000}\r\nStartFragment:{2:0000000000}\r\nEndFragment:{3:0000000000}\r\n";
        // zero is the byte length of the header alone, 105, which is also where the HTML starts.
        var zero = Encoding.UTF8.GetByteCount(string.Format(System.Globalization.CultureInfo.InvariantCulture, template, 0, 0, 0, 0));
        var fragmentStart = zero + Encoding.UTF8.GetByteCount(prefix);
        var fragmentEnd = fragmentStart + Encoding.UTF8.GetByteCount(fragment);
        // Example: for the 9-byte fragment <b>Hi</b>, StartHTML is 105, StartFragment is 137 after
        // the 32-byte prefix, EndFragment is 146, and EndHTML is 178 after the 32-byte suffix.
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, template, zero,
            fragmentEnd + Encoding.UTF8.GetByteCount(suffix), fragmentStart, fragmentEnd) + prefix + fragment + suffix;
    }

    #endregion
}
