/*
 * Builds the settings dialog's content for one mailbox or for the global preferences, and switches
 * the same dialog to a transfer page. ShowSettings and ShowTransferPage both call
 * ConfirmAppearanceDiscard first. Both then restore the committed preferences, so any unsaved
 * theme or layout preview is rolled back, and then clear the shared content panel before
 * rebuilding it. Controls kept as fields are detached and reattached on each rebuild. The loading
 * and dirty flags stay set while fields are filled and are reset just before UpdateSettingsState
 * runs. DialogExpiryText supplies the expiry line in the About section.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using ZenviTix.Licensing;

namespace ZenviTix.WebShell;

public sealed partial class WebShellWindow
{
    private sealed partial class SettingsDialog
    {
        internal void ShowSettings(WebAccount? account)
        {
            // The page flags and buttons are reset because ShowTransferPage hides Save and
            // relabels Cancel as Close.
            transferPage = false;
            referralPage  = false;
            save.Visibility = Visibility.Visible;
            cancel.Content = "Cancel";
            // If the user keeps the unsaved appearance changes, nothing below runs and the current
            // content is left as it is.
            if (!ConfirmAppearanceDiscard()) return;
            loading = true;
            // Reapplying the committed preferences undoes any live preview from an edit that was
            // never saved before the new view is built.
            window.preferences = committedPreferences;
            window.ApplyPreferences();
            dirty = false;
            // A null editing value means the global view is shown. chosenIcon starts from the
            // account's stored icon, and any pending upload is dropped.
            editing = account;
            chosenIcon = account?.IconFile;
            pendingIcon = null;
            content.Children.Clear();
            remove.Visibility = account == null ? Visibility.Collapsed : Visibility.Visible;
            // These fields are reused on every rebuild. A WPF element can have only one logical
            // parent, so adding one to a new section while it is still in an old panel would
            // throw. Each one is therefore removed from its current panel first.
            foreach (FrameworkElement control in new FrameworkElement[] { name, email, password, preview, thin, thinLower, accent, downloadFolder, iconSize, sidebarWidth, globalPasswords, startup })
                if (control.Parent is Panel parent) parent.Children.Remove(control);

            if (account != null)
            {
                // A null CustomName shows an empty box, which the hint below treats as "use the
                // automatic name".
                name.Text = account.CustomName ?? "";
                email.Text = account.Email ?? "";
                // The per-account SavePasswords is nullable. Null falls back to the global
                // preference.
                password.IsChecked = account.SavePasswords ?? window.preferences.SavePasswords;
                preview.Source = BrandArt.AccountImage(account, window.root);

                var headerPanel = new DockPanel { Margin = new Thickness(10,0,0,8) };
                headerPanel.Children.Add(ShellVisuals.Avatar(BrandArt.AccountImage(account, window.root), 92));
                var headerText = new StackPanel { Margin = new Thickness(22,0,0,0), VerticalAlignment = VerticalAlignment.Center };
                headerText.Children.Add(ShellVisuals.Text(DisplayName(account), 20, "#102345", true));
                headerText.Children.Add(ShellVisuals.Text(account.Email ?? "Sign in to identify your mailbox", 14, "#647694", false));
                // Any Provider other than Other, Yahoo or Google, including null, falls through to
                // the last wording.
                headerText.Children.Add(Hint(account.Provider == "Other" ? "Other webmail · sign-in may be required each day" :
                    account.Provider == "Yahoo" ? "Yahoo Mail · separate saved session" :
                    account.Provider == "Google" ? "Gmail website · separate saved session" : "Microsoft website · separate saved session"));
                headerPanel.Children.Add(headerText);
                content.Children.Add(headerPanel);

                var identity = Section("Mailbox Identity", "user");
                SettingsTextField(identity, "Display name", name, "Leave empty to use the automatic company name.");
                SettingsTextField(identity, "Email label", email, "Used for the name and icon only. This does not change the signed-in account.");
                if (window.cloud.Email != null) identity.Children.Add(Hint(
                    string.Equals(account.Email, window.cloud.Email, StringComparison.OrdinalIgnoreCase)
                        ? "Primary account email · " + window.cloud.Email + " · managed on the website"
                        : "Primary InboxCabin account: " + window.cloud.Email + " · managed on the website"));

                var visual = Section("Profile Image", "image");
                var imageRow = new DockPanel(); visual.Children.Add(imageRow);
                preview.Margin = new Thickness(0,0,20,0); imageRow.Children.Add(preview);
                var actions = new StackPanel(); imageRow.Children.Add(actions);
                var buttonRow = new WrapPanel(); actions.Children.Add(buttonRow);
                var upload = ShellVisuals.Action("Change image…", "upload"); upload.Click += (_, _) => ChooseIcon(); upload.Margin = new Thickness(0,0,8,8); buttonRow.Children.Add(upload);
                var fromEmail = ShellVisuals.Action("Use email profile picture", "building");
                // The button stays disabled while AttachAsync runs, so repeated clicks cannot
                // start overlapping fetches. It is re-enabled before the result is checked.
                fromEmail.Click += async (_, _) =>
                {
                    fromEmail.IsEnabled = false;
                    var file = await AccountAvatars.AttachAsync(account, window.root);
                    fromEmail.IsEnabled = true;
                    // A null file means no picture was found. The explanatory message is shown and
                    // the current icon is left unchanged.
                    if (file == null)
                    {
                        MessageBox.Show(dialog, "Open Gmail, Outlook or Yahoo from this mailbox, allow the page to finish loading, then try again. If the site still has no profile picture, the mailbox colour and initials remain in use.",
                            BrandArt.Name, MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    // The fetched file replaces chosenIcon, and pendingIcon is cleared so an
                    // earlier uploaded image is not kept alongside it.
                    chosenIcon = file; pendingIcon = null;
                    preview.Source = BrandArt.AccountImage(account, window.root);
                    // Every loaded webview that AccountAvatars.Matches ties to this mailbox gets
                    // the new avatar at once. Accounts without a webview are skipped.
                    foreach (var candidate in window.accounts)
                        if (candidate.Webview != null && AccountAvatars.Matches(candidate.Webview, account))
                            candidate.Webview.SetAvatar(account.ColorHex, AccountLabel(account), BrandArt.AccountImage(account, window.root));
                    MarkSettingsChanged();
                };
                buttonRow.Children.Add(fromEmail);
                actions.Children.Add(Hint("Uses the photo displayed in Gmail, Outlook or Yahoo when available. Custom images override it. Square image recommended (256 × 256)."));

                // Only accounts whose Provider is "Other" get a section showing WebmailUrl and
                // LoginOrigin, with an edit action.
                if (account.Provider == "Other")
                {
                    var webmail = Section("Webmail address", "globe");
                    webmail.Children.Add(Hint(account.WebmailUrl + "\nPassword filling: " + account.LoginOrigin));
                    var edit = ShellVisuals.Action("Edit webmail address", "settings");
                    edit.Click += (_,_) => EditCustomWebmailAddress(account);
                    webmail.Children.Add(edit);
                }
                var access = Section("Saved Login & Password", "lock");
                access.Children.Add(password);
                access.Children.Add(Hint("Save passwords in InboxCabin after a successful sign-in. Saved logins are encrypted for your Windows user and included in transfers. Passwords saved only by older browser prompts must be saved again once."));
                var viewLogins = ShellVisuals.Action("View saved logins…", "key"); viewLogins.HorizontalAlignment = HorizontalAlignment.Left;
                viewLogins.Click += (_, _) => ShowSavedLogins(account);
                access.Children.Add(viewLogins);
                // FinishAccountSettings completes the mailbox view after all its sections are in
                // place.
                FinishAccountSettings();
            }
            else
            {
                // Stored values are clamped to the slider ranges for display. For example, a width
                // of 200 shows as 164 and 50 shows as 72.
                sidebarWidth.Value = Math.Clamp(window.preferences.SidebarWidth, 72, 164);
                downloadFolder.Text = window.preferences.DownloadFolder ?? "";
                thin.IsChecked = window.preferences.Thin;
                thinLower.IsChecked = window.preferences.ThinLowerBar;
                // The icon size is clamped the same way, to 44–90, so 30 shows as 44.
                accent.IsChecked = window.preferences.ShowAccent; iconSize.Value = Math.Clamp(window.preferences.IconSize, 44, 90);
                globalPasswords.IsChecked = window.preferences.SavePasswords;
                var heading = ShellVisuals.Text("Global Settings", 22, "#102345", true); heading.Margin = new Thickness(0,8,0,18); content.Children.Add(heading);

                var appearance = Section("Appearance", "palette");
                // The gallery records its choice only in selectedTheme. A tile click sets it,
                // repaints the borders through RefreshThemeGallery and marks the settings changed.
                selectedTheme = window.preferences.ThemeId;
                var galleryPanel = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3, Margin = new Thickness(0, 0, 0, 8) };
                appearance.Children.Add(galleryPanel);
                // The list is recreated so RefreshThemeGallery sees only the tiles from this
                // build.
                themeButtons = [];
                foreach (var theme in AppearanceThemes.All)
                {
                    // The local preview shadows the preview field within this loop. It draws a
                    // miniature of the theme: a left strip with a Top-to-Bottom gradient and a
                    // bottom bar.
                    var preview = new Grid { Width = 144, Height = 42, Background = ShellVisuals.Brush(theme.Surface), ClipToBounds = true };
                    preview.Children.Add(new Border { Width = 27, HorizontalAlignment = HorizontalAlignment.Left, Background = ShellVisuals.Gradient(theme.Top, theme.Bottom, 90) });
                    preview.Children.Add(new Border { Height = 9, VerticalAlignment = VerticalAlignment.Bottom, Background = ShellVisuals.Brush(theme.Bottom) });
                    var icons = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(7, 5, 0, 0) };
                    // Three dots stand in for mailbox icons. Only the first uses the accent
                    // colour.
                    for (var i = 0; i < 3; i++) icons.Children.Add(new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(6), Background = ShellVisuals.Brush(i == 0 ? theme.Accent : theme.Edge), Margin = new Thickness(0,0,0,3) });
                    preview.Children.Add(icons);
                    var lines = new StackPanel { Margin = new Thickness(36, 8, 8, 14) };
                    // The right margins grow by 15 (0, 15, 30), so the three text lines get
                    // shorter.
                    for (var i = 0; i < 3; i++) lines.Children.Add(new Border { Height = 5, Background = ShellVisuals.Brush(theme.Edge), Margin = new Thickness(0,0,i*15,7) });
                    preview.Children.Add(lines);

                    // The local content and name also shadow the fields of the same names. The
                    // dialog's content panel is not touched inside this loop.
                    var content = new StackPanel();
                    content.Children.Add(preview);
                    var name = ShellVisuals.Text(theme.Name, 12, "#102345", true); name.Margin = new Thickness(0,4,0,0); name.HorizontalAlignment = HorizontalAlignment.Center; content.Children.Add(name);
                    var button = new Button
                    {
                        Content = content,
                        Padding = new Thickness(3),
                        Margin = new Thickness(2),
                        BorderThickness = new Thickness(2),
                        BorderBrush = ShellVisuals.Brush(selectedTheme == theme.Id ? "#0785FF" : "#DCE6F0"),
                        ToolTip = "Preview " + theme.Name
                    };
                    AutomationProperties.SetName(button, "Theme: " + theme.Name);
                    themeButtons.Add((button, theme));
                    galleryPanel.Children.Add(button);
                    // Each lambda captures that iteration's theme, because a foreach variable is
                    // new for each pass.
                    button.Click += (_, _) => { selectedTheme = theme.Id; RefreshThemeGallery(); MarkSettingsChanged(); };
                }
                appearance.Children.Add(thin);
                appearance.Children.Add(thinLower);
                appearance.Children.Add(accent);
                appearance.Children.Add(Hint("Mailbox icon size"));
                appearance.Children.Add(iconSize);
                appearance.Children.Add(Hint("Sidebar width"));
                appearance.Children.Add(sidebarWidth);

                var downloads = Section("Downloads", "download");
                var choose = ShellVisuals.Action("Choose folder…", "download");
                choose.Click += (_, _) =>
                {
                    // The picker opens at the typed folder when it exists, otherwise at the
                    // desktop. Cancelling leaves the text unchanged.
                    var picker = new Microsoft.Win32.OpenFolderDialog
                    {
                        Title = "Default download folder",
                        InitialDirectory = Directory.Exists(downloadFolder.Text) ? downloadFolder.Text : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
                    };
                    if (picker.ShowDialog(dialog) == true) downloadFolder.Text = picker.FolderName;
                };
                var row = new DockPanel();
                // The button is docked right and added first. The text box added last then fills
                // the remaining width through DockPanel's last-child fill.
                DockPanel.SetDock(choose, Dock.Right);
                row.Children.Add(choose);
                row.Children.Add(downloadFolder);
                downloads.Children.Add(row);
                downloads.Children.Add(Hint("Applies to new downloads as soon as you click Save Settings. No restart needed."));

                var defaults = Section("New mailboxes", "shield");
                defaults.Children.Add(globalPasswords);
                defaults.Children.Add(Hint("Each existing mailbox can override this preference in its own settings."));
                var passwordManager = Section("Password manager password", "lock");
                // The password manager section's contents come from the window, with the dialog
                // passed along to it.
                window.AddPasswordManagerSettings(passwordManager, dialog);
                var startupSection = Section("Windows startup", "settings");
                startupSection.Children.Add(startup);

                // The cloud section is built only while transfer features are disabled.
                if (!TransferFeatures.Enabled)
                {
                var cloudSection = Section("Primary account & cloud backup", "lock");
                cloudSection.Children.Add(Hint("Primary email: " + (window.cloud.Email ?? "Not connected") +
                    ". Encrypted backup is " + (window.cloud.Enabled ? "enabled after setup." : "off on this computer.")));
                var openCloud = ShellVisuals.Action("Manage account & encrypted backup", "lock");
                openCloud.Click += (_, _) =>
                {
                    // The same discard check applies. dirty is cleared before the dialog closes
                    // and the cloud account view opens.
                    if (!ConfirmAppearanceDiscard()) return;
                    dirty = false; dialog.Close(); window.ShowCloudAccount(window);
                };
                cloudSection.Children.Add(openCloud);
                }

                var about = Section("About", "help-circle");
                // The release date is read from the assembly's ReleaseDate metadata attribute.
                // "Not available" is shown when the attribute is absent.
                var releaseDate = typeof(WebShellWindow).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
                    .Cast<System.Reflection.AssemblyMetadataAttribute>().FirstOrDefault(x => x.Key == "ReleaseDate")?.Value ?? "Not available";
                about.Children.Add(Hint("InboxCabin " + InstalledVersion + " · Released " + releaseDate));
                about.Children.Add(Hint("License: " + (window.subscription?.LicenseKeyDisplay ?? "Internal development build")));
                // The field is written through this because a local lease is declared later in the
                // same block.
                this.lease = window.subscription?.Current;
                // The expiry hint is kept in the expiry field, and its first text comes from
                // DialogExpiryText.
                expiry = Hint(DialogExpiryText()); about.Children.Add(expiry);
                SettingsAlive();
                var check = ShellVisuals.Action("Check for Updates", "refresh-cw");
                check.Click += CheckForUpdatesClicked;
                about.Children.Add(check);

                var subscriptionSection = Section("Subscription", "key");
                var lease = window.subscription?.Current;
                // The checks are ordered. A missing subscription object means a development build,
                // and a missing lease means inactive. A grace date wins over kind, so a trial
                // under grace shows the payment notice. After that come trial, lifetime and end
                // date, then a reconnect prompt.
                subscriptionSection.Children.Add(Hint(window.subscription == null ? "Internal development build - no billing connected"
                    : lease == null
                        ? "Subscription is not active"
                    : lease.BillingGraceUntil != null
                        ? "Payment needs attention - Update billing by " + lease.BillingGraceUntil.Value.ToLocalTime().ToString("d")
                    : lease.Kind == "Trial"
                        ? "Free trial - Valid through " + lease.TrialEndsAt?.ToLocalTime().ToString("d")
                        : lease.Lifetime
                            ? "Subscription Active - Lifetime access"
                        : lease.AccessEndsAt != null
                            ? "Subscription Active - Valid through " + lease.AccessEndsAt.Value.ToLocalTime().ToString("d")
                            : "Subscription Active - Connect to refresh the validity date"));
                // The online button is hidden only for an active non-trial lease with no grace
                // date. It is shown for a trial, for a missing lease and during grace, and trials
                // get the plan wording.
                if (window.subscription != null && !(lease != null && lease.Kind != "Trial" && lease.BillingGraceUntil == null))
                {
                    var extend = ShellVisuals.Action(lease?.Kind == "Trial" ? "Choose a plan online" : "Renew Online", "key");
                    extend.HorizontalAlignment = HorizontalAlignment.Left; extend.Margin = new Thickness(0,12,0,0);
                    extend.Click += (_,_) => window.OpenExternal("https://mailapp.example/account/");
                    subscriptionSection.Children.Add(extend);
                }
            }

            // Both flags are cleared only after every control is filled, so UpdateSettingsState
            // sees a clean, fully loaded page.
            loading = false;
            dirty = false;
            UpdateSettingsState();
        }

        /// <summary>
        /// Lifetime is checked before the trial end, and the trial end before the access end. Dates
        /// are shown in local time using the short general "g" format.
        /// </summary>
        internal string DialogExpiryText()
        {
            var lease = window.subscription?.Current;
            if (lease == null) return "Access needs activation";
            if (lease.Lifetime) return "Expiration: Lifetime access";
            if (lease.TrialEndsAt is { } trialEnd) return "Trial expires: " + trialEnd.ToLocalTime().ToString("g");
            if (lease.AccessEndsAt is { } accessEnd) return "Access expires: " + accessEnd.ToLocalTime().ToString("g");
            return "Connect to refresh the account expiration date.";
        }

        internal void ShowTransferPage()
        {
            // Declining the discard leaves the current page as it is. Otherwise the committed
            // preferences are restored, as in ShowSettings.
            if (!ConfirmAppearanceDiscard()) return;
            window.preferences = committedPreferences;
            window.ApplyPreferences();
            dirty = false;
            // editing is cleared and only transferPage stays set, so the dialog no longer refers
            // to any mailbox.
            editing = null;
            referralPage = false;
            transferPage = true;
            content.Children.Clear();
            remove.Visibility = Visibility.Collapsed;
            // The transfer pane has no save step, so Save and Remove are hidden and Cancel becomes
            // Close.
            save.Visibility = Visibility.Collapsed;
            cancel.Content = "Close";
            // State is updated before ShowTransferPane fills the cleared content panel with the
            // transfer pane.
            UpdateSettingsState();
            window.ShowTransferPane(content, dialog);
        }
    }
}
