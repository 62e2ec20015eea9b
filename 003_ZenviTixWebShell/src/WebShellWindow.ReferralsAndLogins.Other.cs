/*
 * Builds several parts of the shell window: the referral pane, the saved-password dialog for a
 * mailbox, the Microsoft session-expired banner, sidebar preferences and the settings entry point.
 * The referral pane loads its data from ReferralApi and rebuilds itself from scratch on refresh or
 * retry, throwing away the old pane. Saved logins are stored as UTF-8 JSON under a per-account
 * key, and each byte buffer is zeroed once it has been used. The password dialog checks the popup
 * grant, the password-manager lock and the unmasking checks before it reveals, copies or saves
 * anything.
 */
using System.Diagnostics;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace ZenviTix.WebShell;
public sealed partial class WebShellWindow : Window
{
    /// <summary>
    /// Adds a new pane to host and fills it once ReferralApi("me") returns. Refresh and Retry
    /// remove this pane and call the method again without awaiting it, so each call owns only the
    /// pane it created.
    /// </summary>
    private async void ShowReferralPane(System.Windows.Controls.StackPanel host, Window owner)
    {
        var pane = new System.Windows.Controls.StackPanel();
        host.Children.Add(pane);
        pane.Children.Add(ReferralLayout.Header());
        var message = Text("Loading your referrals…", 14, false);
        pane.Children.Add(message);
        // A null subscription counts as having no referral license. Without a cloud token or that
        // license, only the connect prompt is shown and no request is made.
        if (cloud.Token == null && subscription?.HasReferralLicense != true)
        {
            message.Visibility = Visibility.Collapsed;
            Note("Connect your primary InboxCabin account to get your own referral link.", false);
            Button(pane, "Connect primary account", () => ShowCloudAccess(owner));
            return;
        }
        try
        {
            var data = await ReferralApi("me");
            // While the request was running, Refresh or Retry may have removed this pane. In that
            // case the stale response is dropped so nothing is built into a detached pane.
            if (!host.Children.Contains(pane)) return;
            var sig = data.GetProperty("signature");
            var url = data.GetProperty("url").GetString();
            bool sharingApproved = true;
            var sharing = new System.Windows.Controls.StackPanel();
            var sharingPanel = new System.Windows.Controls.Expander { Header = "Sharing eligibility & referral rules", Content = sharing, Margin = new Thickness(0, 0, 0, 12), FontSize = 14 };
            var cards = ReferralLayout.Overview(data, onCopy: () =>
            {
                Clipboard.SetText(url);
                message.Text = "Referral link copied.";
            }, onNativeShare: () => ShareReferral(url), out var nativeShareButton, out var copyButton);
            pane.Children.Add(cards);
            pane.Children.Add(Text("One reward per qualifying first paid purchase, after a 90-day hold and eligibility review. Nothing is inserted into your emails automatically.", 12, false));
            pane.Children.Add(sharingPanel);
            var joinConsent = new System.Windows.Controls.CheckBox
            {
                Content = Text("I am 18+, live in the United States, and agree to the referral rules in the Terms of Use. Participation is optional.", 14, false),
                IsChecked = false
            };
            sharing.Children.Add(joinConsent);
            Button(sharing, "Read referral rules", () => CreateReferralTermsWindow(owner).ShowDialog());
            // Stops repeated clicks from sending a second join while the first is still awaiting.
            // The finally block clears the flag even when the join fails.
            bool joining = false;
            Button(sharing, "Agree and enable sharing", async () =>
            {
                if (joining) return;
                if (joinConsent.IsChecked != true)
                {
                    message.Text = "Confirm eligibility and agree to the referral rules before enabling sharing.";
                    message.Foreground = System.Windows.Media.Brushes.Firebrick;
                    return;
                }
                joining = true;
                // Only exceptions accepted by IsReferralFailure are shown in the message. Redeem
                // runs only after the join succeeds.
                try { await ReferralApi("join", true, joined: true); message.Text = "Referral sharing enabled. Thanks for helping travelers find the right trips."; await Redeem(); }
                catch (Exception joinFailure) when (IsReferralFailure(joinFailure)) { message.Text = joinFailure.Message; }
                finally { joining = false; }
            });
            var rewarding = new System.Windows.Controls.StackPanel();
            var rewards = new System.Windows.Controls.Expander
            {
                Header = "Your rewards, wallet & history",
                Content = rewarding,
                Margin = new Thickness(0, 0, 0, 12),
                FontSize = 14
            };
            pane.Children.Add(rewards);
            // Amounts are divided by 100 as decimal, so a value of 1250 is shown as $12.50 rather
            // than being cut by integer division.
            var wallet = data.GetProperty("wallet").EnumerateArray().ToArray();
            rewarding.Children.Add(Text($"Wallet available: ${(decimal)Amount("available") / 100:0.00} · Sent to billing: ${(decimal)Amount("sent") / 100:0.00}", 14, false));
            rewarding.Children.Add(Text("Credit stays in your wallet until you choose Apply. Sent credit applies to the next finalized invoice. Clicks count consented visits, not email opens.", 12, false));
            var rewardSurface = SettingsSurface("Your Rewards", rewarding, "#FFFFFF");
            var tabs = new System.Windows.Controls.WrapPanel();
            rewardSurface.Children.Add(tabs);
            var list = new System.Windows.Controls.StackPanel();
            rewardSurface.Children.Add(list);
            foreach (var name in new[] { "pending", "available", "claimed", "void" })
            {
                // Each tab button captures its own name, so clicking it renders that status list.
                // ToTitleCase turns the label "pending" into "Pending".
                var tab = name;
                Button(tabs, System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(tab), () => RenderReferrals(tab));
            }
            // The pending list is shown first, before any tab is clicked.
            RenderReferrals("pending");
            Button(rewarding, "Refresh referrals", () => { message.Visibility = Visibility.Visible; host.Children.Remove(pane); ShowReferralPane(host, owner); });
            Button(rewarding, "Program terms & support", () => Process.Start(new ProcessStartInfo("https://mailrail.example/referral-terms") { UseShellExecute = true }));
            rewarding.Children.Add(Text("Amazon does not sponsor or endorse this program. One reward per qualifying first purchase. No self-referrals, renewals, refunds, or related accounts.", 12, false));
            // The loading message is hidden only after every section has been built without an
            // error.
            message.Visibility = Visibility.Collapsed;
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or InvalidOperationException or System.Text.Json.JsonException)
        {
            Note(error.Message, true);
            Button(pane, "Retry", () => { host.Children.Remove(pane); ShowReferralPane(host, owner); });
        }
    }
    /// <summary>
    /// The key is "manual-login:" followed by the account Guid in "N" format, which is 32 hex
    /// digits with no hyphens. Returns null when nothing is stored or when LoginPolicy rejects the
    /// stored origin for this account. A JsonException from bad data is not caught here. The raw
    /// bytes are zeroed even if deserializing throws, but the returned object still holds the
    /// password string.
    /// </summary>
    private SavedLogin? ReadSavedLogin(WebAccount account)
    {
        var value = store.Read("manual-login:" + account.Id.ToString("N"));
        if (value == null) return null;
        try
        {
            var login = System.Text.Json.JsonSerializer.Deserialize<SavedLogin>(value);
            return login != null && LoginPolicy.IsAllowed(account, login.Origin) ? login : null;
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(value); }
    }
    /// <summary>
    /// Rejects a login whose origin is not allowed, whose password is empty or longer than 4096
    /// characters, or whose username is not the mailbox email. Nothing is written in any of these
    /// cases.
    /// </summary>
    private void SaveAppLogin(WebAccount account, SavedLogin login)
    {
        if (!LoginPolicy.IsAllowed(account, login.Origin) || login.Password.Length is 0 or > 4096 ||
            !SignInPolicy.SameEmail(account.Email, login.Username)) throw new InvalidOperationException("This login does not match the mailbox.");
        var value = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(login);
        try { store.Write("manual-login:" + account.Id.ToString("N"), value); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(value); }
    }
    /// <summary>
    /// When the password manager is locked (ManagerState() is not null), the saved login is not
    /// read up front, so the box starts empty. The PasswordBox and the plain TextBox take turns
    /// being visible, and whichever one is visible holds the text used by Copy and Save.
    /// </summary>
    private void ShowSavedLogin(WebAccount account, Window owner, WebView2? popupTarget = null)
    {
        var locked = ManagerState() != null;
        var login = locked ? null : ReadSavedLogin(account);
        var (dialog, panel) = PortableDialog(owner, "Saved password");
        panel.Children.Add(BackupTransferView.Label(DisplayName(account), 22, "#091C50", true));
        var emailLabel = BackupTransferView.Label(account.Email ?? "Add an email label to this mailbox first.", 15, "#637CAB", false);
        emailLabel.Margin = new Thickness(0, 8, 0, 20);
        panel.Children.Add(emailLabel);
        panel.Children.Add(BackupTransferView.Label("Password", 14, "#091C50", true));
        var password = new System.Windows.Controls.PasswordBox { Password = login?.Password ?? "", MaxLength = 4096, Padding = new Thickness(12), Margin = new Thickness(0, 10, 0, 10) };
        System.Windows.Controls.TextBox shown = new()
        { MaxLength = 4096, Padding = new Thickness(12), Margin = password.Margin, Visibility = Visibility.Collapsed };
        panel.Children.Add(password); panel.Children.Add(shown);
        var actions = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        panel.Children.Add(actions);
        var reveal = ShellVisuals.Action("Show", "lock", false);
        var copy = ShellVisuals.Action("Copy", "copy", false);
        var save = ShellVisuals.Action("Save password", "check-circle", true);
        foreach (var item in new[] { reveal, copy, save }) { item.Margin = new Thickness(0, 4, 8, 10); actions.Children.Add(item); }
        var message = BackupTransferView.Label(locked ? "Enter a new password to save it, or unlock with Show to view the saved password." :
            login == null ? "No Password Found" : "", 13, "#637CAB", false);
        message.Margin = new Thickness(0, 8, 0, 16);
        panel.Children.Add(message);
        panel.Children.Add(BackupTransferView.Label("This password is saved in this mailbox's encrypted app storage and travels with your transfer. Changing it here does not change your password at your email provider.", 13, "#637CAB", false));
        // Each click reads the stored password again with the unlocked key into the plain box.
        // Revealing therefore shows the saved value, not any unsaved edit typed in the masked box.
        // When a popup WebView is given, its mailbox grant must be taken first.
        reveal.Click += (_, _) =>
        {
            if (popupTarget?.CoreWebView2 != null && !TakePopupMailboxGrant(popupTarget, account)) return;
            var unlocked = AskPasswordManagerLock(account, this);
            if (unlocked == null) return;
            shown.Text = ReadSavedLogin(account, unlocked)?.Password ?? "";
            // visible means the masked box was showing, so this click reveals the plain box.
            // Otherwise it goes back to masked.
            var visible = password.Visibility == Visibility.Visible;
            password.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
            shown.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (popupTarget?.CoreWebView2 == null) SystemPopupPasswordAccess(true);
            reveal.Content = visible ? ShellVisuals.ActionContent("Show", "lock") : ShellVisuals.ActionContent("Hide", "eye-off");
        };
        copy.Click += (_, _) =>
        {
            if (popupTarget?.CoreWebView2 != null && !TakePopupMailboxGrant(popupTarget, account)) return;
            if (!AllowUnmaskedAccess(account)) return;
            Clipboard.SetText(password.Visibility == Visibility.Visible ? password.Password : shown.Text);
            if (popupTarget?.CoreWebView2 == null) SystemPopupPasswordAccess(true);
            message.Text = "Copied.";
        };
        save.Click += (_, _) =>
        {
            // login is captured once when the dialog opens and is not updated after a save. In
            // locked mode it is null, so any non-empty entry counts as a changed password.
            SavedLogin? saved = login;
            try
            {
                var passwordText = password.Visibility == Visibility.Visible ? password.Password : shown.Text;
                // The length is checked before any grant or unlock prompt, so a bad length never
                // triggers those prompts.
                if (passwordText.Length is 0 or > 4096) throw new InvalidOperationException("Password must be 1 to 4096 characters.");
                if (popupTarget?.CoreWebView2 != null && !TakePopupMailboxGrant(popupTarget, account)) return;
                if (popupTarget?.CoreWebView2 == null) SystemPopupPasswordAccess(true);
                // A password that differs from the saved one must also pass
                // AllowMaskedPasswordCopy before the unlock prompt is shown.
                if (passwordText != saved?.Password && !AllowMaskedPasswordCopy(account, this)) { message.Text = "Password save did not run."; return; }
                var unlocked = AskPasswordManagerLock(account, this);
                if (unlocked == null) { message.Text = "Password save did not run."; return; }
                // When there is no earlier login, the origin falls back to the account URL and the
                // username to the account email, or to an empty string.
                SaveAppLogin(account, new SavedLogin(saved?.Origin ?? account.Url, saved?.Username ?? account.Email ?? "", passwordText), unlocked);
                password.Password = passwordText;
                password.Visibility = Visibility.Visible; shown.Visibility = Visibility.Collapsed;
                reveal.Content = ShellVisuals.ActionContent("Show", "lock"); message.Text = "Saved.";
            }
            catch (Exception failure) when (failure is InvalidOperationException or System.Text.Json.JsonException or
                System.Security.Cryptography.CryptographicException)
            { message.Text = failure is System.Security.Cryptography.CryptographicException ? "Try again or reopen settings to unlock." : failure.Message; }
        };
        dialog.ShowDialog();
    }
    /// <summary>
    /// Shows the sign-in-again banner only for the selected mailbox, and only when its page shows
    /// the session-expired alert. Returns at once while the window is closing or the browser has
    /// exited.
    /// </summary>
    private void RefreshSessionRecovery()
    {
        if (closing || browserExited) return;
        try
        {
            if (selected == null || !views.TryGetValue(selected.Id, out var view) ||
                view.CoreWebView2 == null || !BrowserPolicy.IsMail(view.CoreWebView2.Source))
            {
                sessionRecovery.Visibility = Visibility.Collapsed;
                return;
            }
            var core = view.CoreWebView2;
            // The key pairs the account id with the current URL. When either one changes, the
            // banner is hidden until the probe confirms the alert on the new page.
            var state = $"{selected.Id}:{core.Source}";
            if (recoverySource != state)
            {
                recoverySource = state;
                sessionRecovery.Visibility = Visibility.Collapsed;
            }
            // ExecuteScriptAsync returns JSON, so a true result arrives as the string "true". The
            // script checks only https pages on the listed Outlook hosts. It looks for an alert or
            // status element in the top 240 px, up to 140 px tall, and not inside a document,
            // editable area or list item. That element must say the session has expired and
            // contain a button labelled exactly "Sign in".
            var value = sessionRecoveryProbe.Read(state, () => core.ExecuteScriptAsync(
                """
(()=>{
  if(!['outlook.office.com','outlook.office365.com','outlook.cloud.microsoft','outlook.live.com'].includes(location.hostname)||location.protocol!=='https:')return false;
  return [...document.querySelectorAll('[role="alert"],[role="status"]')].some(e=>{
    const box=e.getBoundingClientRect();
    if(box.height<=0||box.top<0||box.top>240||box.height>140||e.closest('[role="document"],[contenteditable="true"],[role="listitem"]'))return false;
    return /your session has expired/i.test(e.innerText||'')&&[...e.querySelectorAll('button,[role="button"]')].some(b=>/^sign in$/i.test((b.innerText||b.getAttribute('aria-label')||'').trim()));
  });
})()
"""));
            // A null result from the probe leaves the banner as it is.
            if (value == null) return;
            if (value != "true")
            {
                sessionRecovery.Visibility = Visibility.Collapsed;
                return;
            }
            // The banner controls are rebuilt only when the account changes or the banner is
            // empty, so repeated refreshes keep the same buttons.
            if (recoveryAccount != selected.Id || sessionRecovery.Children.Count == 0)
            {
                recoveryAccount = selected.Id;
                sessionRecovery.Children.Clear();
                sessionRecovery.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "Microsoft needs you to sign in again.",
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 12, 0)
                });
                var reload = ShellVisuals.Action("Reload mailbox", "refresh-cw", false);
                reload.Click += async (_, _) => await ReloadSelectedAsync();
                sessionRecovery.Children.Add(reload);
                var login = ShellVisuals.Action("Sign in again", "user", false);
                login.Margin = new Thickness(8, 0, 0, 0);
                login.Click += (_, _) =>
                {
                    if (selected == null || System.Windows.MessageBox.Show(this,
                            "Reopen Microsoft sign-in in this mailbox? Finish any unsaved draft first. Your saved profile will be kept.",
                            "Sign in again", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
                    // The view is looked up again at click time because the selected mailbox may
                    // have changed since the banner was built.
                    if (views.TryGetValue(selected.Id, out var target) && target.CoreWebView2 != null)
                        target.CoreWebView2.Navigate(Home(selected));
                };
                sessionRecovery.Children.Add(login);
            }
            sessionRecovery.Visibility = Visibility.Visible;
        }
        catch (Exception error) when (error is InvalidOperationException or
            System.Runtime.InteropServices.COMException or System.Text.Json.JsonException)
        {
            sessionRecovery.Visibility = Visibility.Collapsed;
        }
    }
    private void ApplyPreferences()
    {
        // Worked example: SidebarWidth 60 is clamped to 72, and IconSize 100 gives 90 + 12 = 102.
        // The larger value, 102, is used, and a non-thin sidebar adds 153, giving 255.
        left.Width = Math.Max(Math.Clamp(preferences.SidebarWidth, 72, 164),
            Math.Clamp(preferences.IconSize, 44, 90) + 12) + (preferences.Thin ? 0 : 153);
        railColumn.Width = new GridLength(left.Width);
        // Narrow rails below 92 px use the smaller brand font.
        brand.FontSize = left.Width < 92 ? 11 : 14;
        // Only a # followed by six hex digits is accepted. Anything else, including null, falls
        // back to the default color.
        railBackdrop.BaseColor = System.Text.RegularExpressions.Regex.IsMatch(preferences.SidebarColor ?? "", "^#[0-9a-fA-F]{6}$")
            ? preferences.SidebarColor : "#123E64";
        ApplyShellTheme();
        railBackdrop.Accent = preferences.ShowAccent;
        railBackdrop.InvalidateVisual();
        // Password autosave is turned off on each loaded profile. A failure for one view only sets
        // the status text, and the loop carries on with the remaining views.
        foreach (var item in views)
        {
            try
            {
                if (item.Value.CoreWebView2 != null)
                    item.Value.CoreWebView2.Profile.IsPasswordAutosaveEnabled = false;
            }
            catch
            {
                status.Text = "Password preferences will apply when the interrupted mailbox reopens.";
            }
        }
        foreach (var view in views.Values)
            try { if (view.CoreWebView2 != null) ApplyDownloadFolder(view.CoreWebView2); }
            catch
            { status.Text = "Download folder could not be applied. Check that the folder is available."; }
        // The rail is rendered last so it uses the new width and colors.
        RenderRail();
    }
    /// <summary>
    /// Opens the settings window modally. The optional account and transferStart are passed on to
    /// CreateSettingsWindow.
    /// </summary>
    private void ShowSettings(Guid? accountId = null, bool transferStart = false) =>
        CreateSettingsWindow(accountId, transferStart).ShowDialog();
}
