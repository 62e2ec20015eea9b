/*
 * Builds the settings page inside the dialog's content panel, either for one mailbox or, when no
 * mailbox is given, for the global options. ShowAccount tears the page down and rebuilds it from scratch
 * each time. It moves a fixed set of shared controls into freshly built sections, fills them from
 * the account or from window.preferences, and ends with loading and dirty cleared. A theme click
 * previews the change at once on window.preferences. Opening a page or leaving for the transfer pane
 * copies committedPreferences back, so previews that were never saved are discarded. The remaining
 * handlers pick a download folder, open the cloud account or the renewal page, format the expiry
 * text and switch the dialog to the transfer pane.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ZenviTix.Licensing;
using Microsoft.Win32;

namespace ZenviTix.WebShell
{
    public sealed partial class WebShellWindow : Window
    {
        private sealed partial class SettingsSession
        {
            /// <summary>
            /// Rebuilds the whole page for the given account, or the global page when account is
            /// null; the image and webmail-address handlers call it again so the page shows the
            /// updated values.
            /// </summary>
            internal void ShowAccount(WebAccount account)
            {
                // ShowTransferPage sets these flags, hides Save and renames Cancel to Close, so they are
                // restored before anything else.
                transferPage = false;
                referralPage = false;
                save.Visibility = Visibility.Visible;
                cancel.Content = "Cancel";
                // If ConfirmDiscard returns false, nothing below runs and the current page and its edits stay
                // as they are.
                if (!ConfirmDiscard())
                {
                    return;
                }
                // loading stays true while the controls are filled; it is cleared, together with
                // dirty, just before BuildSidebar runs at the end.
                loading = true;

                // Starting from the committed preferences drops any theme that was previewed on an
                // earlier page but never saved.
                window.preferences = committedPreferences;
                window.ApplyPreferences();
                dirty = false;
                editing = account;
                // chosenIcon starts from the account's current icon, and pendingIcon is cleared so
                // nothing picked on an earlier page carries over.
                chosenIcon = account?.IconFile;
                pendingIcon = null;
                content.Children.Clear();
                remove.Visibility = account == null ? Visibility.Collapsed : Visibility.Visible;
                // These controls are single instances reused across rebuilds, and a WPF element
                // can have only one parent, so each one is detached from its old panel before it
                // is added again.
                foreach (FrameworkElement shared in new FrameworkElement[] { name, email, password, preview, thin, thinLower, accent, downloadFolder, iconSize, sidebarWidth, globalPasswords, startup })
                {
                    (shared.Parent as global::System.Windows.Controls.Panel)?.Children.Remove(shared);
                }
                if (account != null)
                {
                    // Null account fields show as empty text rather than failing.
                    name.Text = account.CustomName ?? "";
                    email.Text = account.Email ?? "";
                    // A null per-account choice falls back to the global setting; for example,
                    // null with a global value of true shows the box checked.
                    password.IsChecked = account.SavePasswords ?? window.preferences.SavePasswords;
                    preview.Source = BrandArt.AccountImage(account, window.root);
                    DockPanel identity = new DockPanel { Margin = new Thickness(10, 0, 0, 8) };
                    identity.Children.Add(ShellVisuals.Avatar(BrandArt.AccountImage(account, window.root), 92));
                    StackPanel nameStack = new StackPanel { Margin = new Thickness(22, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                    nameStack.Children.Add(ShellVisuals.Text(WebShellWindow.DisplayName(account), 20, "#102345", true));
                    nameStack.Children.Add(ShellVisuals.Text(account.Email ?? "Sign in to identify your mailbox", 14, "#647694"));
                    // Any provider other than Other, Yahoo or Google falls through to the
                    // Microsoft subtitle.
                    nameStack.Children.Add(WebShellWindow.Note(account.Provider == "Other" ? "Other webmail · sign-in may be required each day" : account.Provider == "Yahoo" ? "Yahoo Mail · separate saved session" : account.Provider == "Google" ? "Gmail website · separate saved session" : "Microsoft website · separate saved session"));
                    identity.Children.Add(nameStack);
                    content.Children.Add(identity);

                    StackPanel identitySection = AddSection("Mailbox Identity", "user");
                    AddRow(identitySection, "Display name", name, "Leave empty to use the automatic company name.");
                    AddRow(identitySection, "Email label", email, "Used for the name and icon only. This does not change the signed-in account.");
                    if (window.cloud.Email != null)
                    {
                        identitySection.Children.Add(WebShellWindow.Note(
                            string.Equals(account.Email, window.cloud.Email, StringComparison.OrdinalIgnoreCase)
                                ? "Primary account email · " + window.cloud.Email + " · managed on the website"
                                : "Primary InboxCabin account: " + window.cloud.Email + " · managed on the website"));
                    }
                    StackPanel imageSection = AddSection("Profile Image", "image");
                    DockPanel previewRow = new DockPanel();
                    imageSection.Children.Add(previewRow);
                    // The shared preview control keeps its margin from earlier pages, so the
                    // margin is set again each time it is placed here.
                    preview.Margin = new Thickness(0, 0, 20, 0);
                    previewRow.Children.Add(preview);
                    StackPanel photoActions = new StackPanel();
                    previewRow.Children.Add(photoActions);
                    WrapPanel actions = new WrapPanel();
                    photoActions.Children.Add(actions);
                    Button choose = ShellVisuals.Action("Change image…", "upload", false);
                    choose.Click += (_, _) => ChooseIcon();
                    choose.Margin = new Thickness(0, 0, 8, 8);
                    actions.Children.Add(choose);
                    Button useEmail = ShellVisuals.Action("Use email profile picture", "building", false);
                    // Clearing the custom image shows the picture taken from the mailbox's own email.
                    var accountActions = new AccountActions { account = account, session = this };
                    useEmail.Click += accountActions.DefaultIconClicked;
                    actions.Children.Add(useEmail);
                    photoActions.Children.Add(WebShellWindow.Note("Uses the photo displayed in Gmail, Outlook or Yahoo when available. Custom images override it. Square image recommended (256 × 256)."));

                    // The editable webmail address section exists only for mailboxes of the Other
                    // provider.
                    if (account.Provider == "Other")
                    {
                        StackPanel webmail = AddSection("Webmail address", "globe");
                        webmail.Children.Add(WebShellWindow.Note(account.WebmailUrl + "\nPassword filling: " + account.LoginOrigin));
                        Button editUrl = ShellVisuals.Action("Edit webmail address", "settings", false);
                        editUrl.Click += accountActions.EditAddressClicked;
                        webmail.Children.Add(editUrl);
                    }

                    StackPanel passwordSection = AddSection("Saved Login & Password", "lock");
                    passwordSection.Children.Add(password);
                    passwordSection.Children.Add(WebShellWindow.Note("Save passwords in InboxCabin after a successful sign-in. Saved logins are encrypted for your Windows user and included in transfers. Passwords saved only by older browser prompts must be saved again once."));
                    Button savedFields = ShellVisuals.Action("View saved logins…", "key", false);
                    savedFields.HorizontalAlignment = HorizontalAlignment.Left;
                    savedFields.Click += accountActions.SavedLoginClicked;
                    passwordSection.Children.Add(savedFields);
                    AddTermsCard();
                }
                else
                {
                    // Stored values outside the slider ranges are clamped for display only; for
                    // example, a saved width of 200 shows as 164 and an icon size of 30 shows as
                    // 44.
                    sidebarWidth.Value = Math.Clamp(window.preferences.SidebarWidth, 72, 164);
                    downloadFolder.Text = window.preferences.DownloadFolder ?? "";
                    thin.IsChecked = window.preferences.Thin;
                    thinLower.IsChecked = window.preferences.ThinLowerBar;
                    accent.IsChecked = window.preferences.ShowAccent;
                    iconSize.Value = Math.Clamp(window.preferences.IconSize, 44, 90);
                    globalPasswords.IsChecked = window.preferences.SavePasswords;
                    TextBlock title = ShellVisuals.Text("Global Settings", 22, "#102345", true);
                    title.Margin = new Thickness(0, 8, 0, 18);
                    content.Children.Add(title);
                    StackPanel appearance = AddSection("Appearance", "palette");
                    selectedTheme = window.preferences.ThemeId;
                    UniformGrid themeGrid = new UniformGrid { Columns = 3, Margin = new Thickness(0, 0, 0, 8) };
                    appearance.Children.Add(themeGrid);
                    // Every theme button is collected here so that a click on any one of them can
                    // repaint all the borders; the list is complete before any click can occur.
                    var themeButtons = new List<(Button Button, AppearanceTheme Theme)>();
                    foreach (AppearanceTheme theme in AppearanceThemes.All)
                    {
                        // Draws a miniature of the theme: a Surface background, a left bar with a
                        // Top-to-Bottom gradient, a bottom strip, three dots (the first in Accent)
                        // and three lines whose right margins of 0, 15 and 30 give them different
                        // lengths.
                        Grid preview = new Grid { Width = 144, Height = 42, Background = ShellVisuals.Brush(theme.Surface), ClipToBounds = true };
                        preview.Children.Add(new Border { Width = 27, HorizontalAlignment = HorizontalAlignment.Left, Background = ShellVisuals.Gradient(theme.Top, theme.Bottom) });
                        preview.Children.Add(new Border { Height = 9, VerticalAlignment = VerticalAlignment.Bottom, Background = ShellVisuals.Brush(theme.Bottom) });
                        StackPanel icons = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(7, 5, 0, 0) };
                        for (int i = 0; i < 3; i++) icons.Children.Add(new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(6), Background = ShellVisuals.Brush(i == 0 ? theme.Accent : theme.Edge), Margin = new Thickness(0, 0, 0, 3) });
                        preview.Children.Add(icons);
                        StackPanel lines = new StackPanel { Margin = new Thickness(36, 8, 8, 14) };
                        for (int i = 0; i < 3; i++) lines.Children.Add(new Border { Height = 5, Background = ShellVisuals.Brush(theme.Edge), Margin = new Thickness(0, 0, i * 15, 7) });
                        preview.Children.Add(lines);
                        StackPanel card = new StackPanel();
                        card.Children.Add(preview);
                        TextBlock label = ShellVisuals.Text(theme.Name, 12, "#102345", true);
                        label.Margin = new Thickness(0, 4, 0, 0);
                        label.HorizontalAlignment = HorizontalAlignment.Center;
                        card.Children.Add(label);
                        // The blue border marks the theme that is selected when the page is built.
                        Button option = new Button { Content = card, Padding = new Thickness(3), Margin = new Thickness(2), BorderThickness = new Thickness(2), BorderBrush = ShellVisuals.Brush(selectedTheme == theme.Id ? "#0785FF" : "#DCE6F0"), ToolTip = "Preview " + theme.Name };
                        AutomationProperties.SetName(option, "Theme: " + theme.Name);
                        themeButtons.Add((option, theme));
                        themeGrid.Children.Add(option);
                        // A click only previews the theme: it writes a copy of window.preferences
                        // with the new ThemeId, applies it and sets dirty, while
                        // committedPreferences stays unchanged so cancelling or leaving restores
                        // the old theme.
                        option.Click += (_, _) =>
                        {
                            selectedTheme = theme.Id;
                            window.preferences = window.preferences with { ThemeId = selectedTheme };
                            window.ApplyPreferences();
                            dirty = true;
                            foreach (var picker in themeButtons)
                            {
                                picker.Button.BorderBrush = ShellVisuals.Brush(picker.Theme.Id == selectedTheme ? "#0785FF" : "#DCE6F0");
                            }
                            MarkDirty();
                        };
                    }
                    appearance.Children.Add(thin);
                    appearance.Children.Add(thinLower);
                    appearance.Children.Add(accent);
                    appearance.Children.Add(WebShellWindow.Note("Mailbox icon size"));
                    appearance.Children.Add(iconSize);
                    appearance.Children.Add(WebShellWindow.Note("Sidebar width"));
                    appearance.Children.Add(sidebarWidth);
                    StackPanel downloads = AddSection("Downloads", "download");
                    Button choose = ShellVisuals.Action("Choose folder…", "download", false);
                    choose.Click += (_, _) =>
                    {
                        // Opens at the current folder only if it exists; empty or stale text falls
                        // back to the desktop. The field changes only when ShowDialog returns
                        // true.
                        OpenFolderDialog folderDialog = new OpenFolderDialog { Title = "Default download folder", InitialDirectory = Directory.Exists(downloadFolder.Text) ? downloadFolder.Text : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) };
                        if (folderDialog.ShowDialog(dialog) == true) downloadFolder.Text = folderDialog.FolderName;
                    };
                    DockPanel folderRow = new DockPanel();
                    // The dock side is set before the children are added, so the button takes the
                    // right edge and the text box, added last, fills the remaining width.
                    DockPanel.SetDock(choose, Dock.Right);
                    folderRow.Children.Add(choose);
                    folderRow.Children.Add(downloadFolder);
                    downloads.Children.Add(folderRow);
                    downloads.Children.Add(WebShellWindow.Note("Applies to new downloads as soon as you click Save Settings. No restart needed."));

                    StackPanel security = AddSection("New mailboxes", "shield");
                    security.Children.Add(globalPasswords);
                    security.Children.Add(WebShellWindow.Note("Each existing mailbox can override this preference in its own settings."));
                    StackPanel passwords = AddSection("Password manager password", "lock");
                    window.AddPasswordManagerSettings(passwords, dialog);
                    StackPanel startupSection = AddSection("Windows startup", "settings");
                    startupSection.Children.Add(startup);
                    // The cloud backup section is shown only while TransferFeatures.Enabled is
                    // false.
                    if (!TransferFeatures.Enabled)
                    {
                        StackPanel cloud = AddSection("Primary account & cloud backup", "lock");
                        cloud.Children.Add(WebShellWindow.Note("Primary email: " + (window.cloud.Email ?? "Not connected") + ". Encrypted backup is " + (window.cloud.Enabled ? "enabled after setup." : "off on this computer.")));
                        Button manage = ShellVisuals.Action("Manage account & encrypted backup", "lock", false);
                        manage.Click += (_, _) =>
                        {
                            // Same order as ManageAccountClicked: the ConfirmDiscard check, then dirty cleared, then the
                            // dialog closed, and only after that the cloud account view is shown.
                            if (!ConfirmDiscard()) return;
                            dirty = false;
                            dialog.Close();
                            window.ShowCloudAccount(window);
                        };
                        cloud.Children.Add(manage);
                    }
                    StackPanel info = AddSection("About", "help-circle");
                    // Reads the first assembly metadata entry whose key is ReleaseDate, and shows
                    // "Not available" when there is none.
                    string releaseDate = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
                        .Cast<AssemblyMetadataAttribute>().FirstOrDefault(x => x.Key == "ReleaseDate")?.Value ?? "Not available";
                    info.Children.Add(WebShellWindow.Note("InboxCabin " + WebShellWindow.InstalledVersion + " · Released " + releaseDate));
                    // A null subscription means the internal development build text is shown in
                    // place of a license key.
                    info.Children.Add(WebShellWindow.Note("License: " + (window.subscription?.LicenseKeyDisplay ?? "Internal development build")));
                    LicenseLease lease = window.subscription?.Current;
                    // The expiry line is built by ExpiryText from the current lease.
                    var expiry = WebShellWindow.Note(ExpiryText());
                    info.Children.Add(expiry);
                    _ = new AppearancePage { lease = lease, expiry = expiry, actions = new AccountActions { session = this } }.RefreshExpiryAsync();
                    Button updates = ShellVisuals.Action("Check for Updates", "refresh-cw", false);
                    updates.Click += async (_, _) =>
                    {
                        // The button is disabled while the check runs, and the finally block
                        // re-enables it and restores its label even if the check throws.
                        updates.IsEnabled = false;
                        updates.Content = "Checking…";
                        try { await window.CheckForUpdatesAsync(silent: false); }
                        finally { updates.IsEnabled = true; updates.Content = "Check for Updates"; }
                    };
                    info.Children.Add(updates);

                    StackPanel license = AddSection("Subscription", "key");
                    var currentLease = window.subscription?.Current;
                    // The checks run in priority order: a grace date wins over Trial and Lifetime.
                    // For example, a Trial lease that has BillingGraceUntil set shows the payment
                    // message. Dates use the local short date format.
                    string accessText = window.subscription == null
                        ? "Internal development build - no billing connected"
                        : currentLease == null
                            ? (window.subscription.InstallTrialActive ? window.subscription.StatusLabel : "Subscription is not active")
                        : currentLease.BillingGraceUntil.HasValue
                            ? "Payment needs attention - Update billing by " + currentLease.BillingGraceUntil.Value.ToLocalTime().ToString("d")
                        : currentLease.Kind == "Trial"
                            ? "Free trial - Valid through " + currentLease.TrialEndsAt?.ToLocalTime().ToString("d")
                            : currentLease.Lifetime
                            ? "Subscription Active - Lifetime access"
                            : currentLease.AccessEndsAt != null
                                ? "Subscription Active - Valid through " + currentLease.AccessEndsAt.Value.ToLocalTime().ToString("d")
                                : "Subscription Active - Connect to refresh the validity date";
                    license.Children.Add(WebShellWindow.Note(accessText));
                    // The renew button appears only when billing is connected and the lease is
                    // missing, a trial or in its grace period; active paid and lifetime leases get
                    // no button.
                    if (window.subscription != null && (currentLease == null || currentLease.Kind == "Trial" || currentLease.BillingGraceUntil.HasValue))
                    {
                        // Trial users see a label about choosing a plan, and everyone else sees
                        // Renew Online.
                        Button renew = ShellVisuals.Action(currentLease?.Kind == "Trial" ? "Choose a plan online" : "Renew Online", "key", false);
                        renew.HorizontalAlignment = HorizontalAlignment.Left;
                        renew.Margin = new Thickness(0, 12, 0, 0);
                        renew.Click += (_, _) => window.OpenExternal("https://mailbox-vendor.example/account/");
                        license.Children.Add(renew);
                    }
                }
                // Both flags are cleared last, so the values assigned while the page was built
                // leave it unchanged and not dirty.
                loading = false;
                dirty = false;
                BuildSidebar();
            }
            /// <summary>
            /// Runs the same image chooser as the Change image button.
            /// </summary>
            internal void ChooseIconClicked(object sender, RoutedEventArgs e)
            {
                ChooseIcon();
            }

            internal void ChooseDownloadFolderClicked(object sender, RoutedEventArgs e)
            {
                // Same folder picker as the inline handler; GetValueOrDefault treats a null dialog
                // result as cancelled.
                OpenFolderDialog folderDialog = new OpenFolderDialog { Title = "Default download folder", InitialDirectory = Directory.Exists(downloadFolder.Text) ? downloadFolder.Text : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) };
                if (folderDialog.ShowDialog(dialog).GetValueOrDefault())
                {
                    downloadFolder.Text = folderDialog.FolderName;
                }
            }

            /// <summary>
            /// Same sequence as the Manage account button: the ConfirmDiscard check, then dirty cleared, the
            /// dialog closed and the cloud account view shown.
            /// </summary>
            internal void ManageAccountClicked(object sender, RoutedEventArgs e)
            {
                if (!ConfirmDiscard())
                {
                    return;
                }
                dirty = false;
                dialog.Close();
                window.ShowCloudAccount(window);
            }

            /// <summary>
            /// Builds the expiry line. With a lease, the checks run Lifetime, then trial end, then
            /// access end, in that order; for example, a lifetime lease that also has TrialEndsAt
            /// set still reads "Lifetime access". Times use the local general short date and time
            /// format.
            /// </summary>
            internal string ExpiryText()
            {
                LicenseLease current = window.subscription?.Current;
                if (current != null)
                {
                    if (current.Lifetime)
                    {
                        return "Expiration: Lifetime access";
                    }
                    if (current.TrialEndsAt is { } trialEnds)
                    {
                        return "Trial expires: " + trialEnds.ToLocalTime().ToString("g");
                    }
                    if (current.AccessEndsAt is { } accessEnds)
                    {
                        return "Access expires: " + accessEnds.ToLocalTime().ToString("g");
                    }
                    return "Connect to refresh the account expiration date.";
                }
                // This check is true both for a null subscription and for an inactive install
                // trial, so StatusLabel below is reached only when the subscription exists.
                if (window.subscription?.InstallTrialActive != true)
                {
                    return "Access needs activation";
                }
                return window.subscription.StatusLabel;
            }

            /// <summary>
            /// Opens the same external account page as the renew button.
            /// </summary>
            internal void RenewClicked(object sender, RoutedEventArgs e)
            {
                window.OpenExternal("https://mailbox-vendor.example/account/");
            }

            /// <summary>
            /// Replaces the settings page with the transfer pane, keeping the dialog open.
            /// </summary>
            internal void ShowTransferPage()
            {
                // If ConfirmDiscard returns false, the settings page stays as it is.
                if (!ConfirmDiscard()) return;

                // Leaving Settings discards unsaved changes and restores
                // the committed appearance.
                window.preferences = committedPreferences;
                window.ApplyPreferences();
                dirty = false;
                // With no account being edited and transferPage set, the dialog is in transfer
                // mode; ShowAccount resets these flags when a settings page is opened again.
                editing = null;
                referralPage = false;
                transferPage = true;
                content.Children.Clear();
                // The transfer pane has no save or remove actions, so only the button relabelled
                // Close remains.
                remove.Visibility = Visibility.Collapsed;
                save.Visibility = Visibility.Collapsed;
                cancel.Content = "Close";
                // BuildSidebar runs on the cleared, reconfigured dialog before the transfer pane fills the
                // content panel.
                BuildSidebar();
                window.ShowTransferPane(content, dialog);
            }
        }
    }
}
