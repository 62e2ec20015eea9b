/*
 * Builds the settings dialog's sidebar and handles its Save, Remove and Update buttons, all
 * working on the shared page flags `editing`, `referralPage` and `transferPage` and the `dirty`
 * marker. RenderNavigation turns `window.accounts` and those flags into the highlighted rows of
 * `nav` and `navBottom`, and each row's click handler changes the flags or calls Populate or
 * OpenTransfer. Save takes one of two paths: with an account in `editing` it rewrites that account
 * record through the catalog, and otherwise it writes global preferences to the store. Handlers
 * that leave the dialog check AllowNavigation first and clear `dirty` before closing it.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZenviTix.Licensing;

namespace ZenviTix.WebShell;

public sealed partial class WebShellWindow
{
    private sealed partial class DialogState
    {
        public void RenderNavigation()
        {
            // Both panels are emptied first, so calling this again, as the Referral handler does,
            // rebuilds the sidebar instead of adding duplicate rows.
            nav.Children.Clear(); navBottom.Children.Clear();
            var top = new DockPanel { Margin = new Thickness(9, 0, 9, 16) };
            var add = ShellVisuals.Action("Add Inbox", "plus-circle", false);
            add.Style = (Style)dialog.FindResource("BareButton"); add.Foreground = ShellVisuals.Brush("#0878ED"); DockPanel.SetDock(add, Dock.Right);
            top.Children.Add(add); top.Children.Add(ShellVisuals.Text("Mailboxes", 16, "#102345", true));
            // Add Inbox clears `dirty` only after AllowNavigation passes, then closes the dialog
            // before opening the add menu anchored on the main window's add button.
            nav.Children.Add(top); add.Click += delegate { if (!AllowNavigation()) return; dirty = false; dialog.Close(); window.ShowAddMenu(window.add); };
            foreach (var account in window.accounts) {
                var row = new DockPanel(); var chevron = ShellVisuals.Text("›", 23, "#50739B", false); chevron.Margin = new Thickness(6, 0, 2, 0); DockPanel.SetDock(chevron, Dock.Right); row.Children.Add(chevron);
                row.Children.Add(ShellVisuals.Avatar(BrandArt.AccountImage(account, window.root), 50));
                var text = new StackPanel { Margin = new Thickness(12, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center }; text.Children.Add(ShellVisuals.Text(DisplayName(account), 14, "#102345", true)); text.Children.Add(ShellVisuals.Text(account.Email ?? "Finish sign-in", 12, "#50739B", false)); row.Children.Add(text);
                // The highlight compares ids rather than references, because Save replaces account
                // records with `with` copies.
                var item = new Button { Content = row, HorizontalContentAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0,0,0,7), Padding = new Thickness(10), Background = editing?.Id == account.Id ? ShellVisuals.Brush("#DFEDFD") : Brushes.Transparent, BorderBrush = editing?.Id == account.Id ? ShellVisuals.Brush("#0785FF") : Brushes.Transparent, BorderThickness = new Thickness(3,0,0,0) };
                // The account is looked up by id in `window.accounts` when clicked, not taken from
                // the loop variable, so Populate gets the record as it is at click time.
                item.Click += delegate { Populate(window.accounts.First(x => x.Id == account.Id)); };
                nav.Children.Add(item);
            }
            var refer = new DockPanel();
            var arrow = ShellVisuals.Glyph("chevron-right", "#0785FF", 18); DockPanel.SetDock(arrow, Dock.Right);
            refer.Children.Add(arrow); refer.Children.Add(ReferralLayout.Gift(40));
            var referLabel = ShellVisuals.Text("Referral", 15, "#091C50", true); referLabel.Margin = new Thickness(18, 0, 0, 0); refer.Children.Add(referLabel);
            // Referral is highlighted with a gradient when `referralPage` is set; its left border
            // is the same 3-pixel marker used by the other entries.
            var referButton = new Button { Content = refer, MinHeight = 68, HorizontalContentAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0,8,0,0), Padding = new Thickness(14,12,12,12), Background = referralPage ? ShellVisuals.Gradient("#E6F2FF", "#DCEBFC", 0) : Brushes.Transparent, BorderBrush = referralPage ? ShellVisuals.Brush("#0785FF") : Brushes.Transparent, BorderThickness = new Thickness(3,0,0,0) };
            System.Windows.Automation.AutomationProperties.SetName(referButton, "Referral");
            // Leaving for Referral resets `window.preferences` to `committedPreferences` and
            // reapplies them, which drops any unsaved preview. Clearing `editing` and
            // `transferPage` before RenderNavigation leaves Referral as the only highlighted page.
            referButton.Click += delegate { if (!AllowNavigation()) return; window.preferences = committedPreferences; window.ApplyPreferences(); dirty = false; editing = null; transferPage = false; referralPage = true; content.Children.Clear(); remove.Visibility = Visibility.Collapsed; save.Visibility = Visibility.Visible; cancel.Content = "Cancel"; RenderNavigation(); window.ShowReferralPane(content, dialog); };
            navBottom.Children.Add(referButton);
            // The Backup & Transfer entry is added only when TransferFeatures.Enabled is true, so
            // `navBottom` holds either two or three buttons.
            if (TransferFeatures.Enabled) {
                var transfer = new DockPanel();
                var transferGlyph = ShellVisuals.Glyph("cloud", "#0785FF", 40); transferGlyph.Margin = new Thickness(0, 0, 18, 0); transfer.Children.Add(transferGlyph);
                var transferText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                transferText.Children.Add(ShellVisuals.Text("Backup & Transfer", 16, transferPage ? "#0075FF" : "#091C50", true));
                var transferDetail = ShellVisuals.Text("Move to a new computer", 13, "#637CAB", false);
                transferDetail.Margin = new Thickness(0, 3, 0, 0);
                transferText.Children.Add(transferDetail);
                transfer.Children.Add(transferText);
                var transferButton = new Button { Content = transfer, HorizontalContentAlignment = HorizontalAlignment.Stretch, MinHeight = 68, Margin = new Thickness(0,12,0,0), Padding = new Thickness(14,12,12,12), Background = transferPage ? ShellVisuals.Gradient("#E6F2FF", "#DCEBFC", 0) : Brushes.Transparent, BorderThickness = new Thickness(3,0,0,0), BorderBrush = transferPage ? ShellVisuals.Brush("#0785FF") : Brushes.Transparent };
                System.Windows.Automation.AutomationProperties.SetName(transferButton, "Backup & Transfer - Move to a new computer");
                transferButton.Click += delegate { OpenTransfer(); };
                navBottom.Children.Add(transferButton);
            }
            var globalSettings = new DockPanel();
            var globalGlyph = ShellVisuals.Glyph("settings", "#0785FF", 40); globalGlyph.Margin = new Thickness(0, 0, 18, 0); globalSettings.Children.Add(globalGlyph);
            var globalLabel = ShellVisuals.Text("Global Settings", 16, "#091C50", true); globalLabel.VerticalAlignment = VerticalAlignment.Center; globalSettings.Children.Add(globalLabel);
            // Global Settings is highlighted only when no account, referral page or transfer page
            // is active.
            var globalSelected = editing is null && !referralPage && !transferPage;
            var globalButton = new Button { Content = globalSettings, MinHeight = 68, HorizontalContentAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0,12,0,0), Padding = new Thickness(14,12,12,12), Background = globalSelected ? ShellVisuals.Brush("#DFEDFD") : Brushes.Transparent, BorderBrush = globalSelected ? ShellVisuals.Brush("#0785FF") : Brushes.Transparent, BorderThickness = new Thickness(3,0,0,0) };
            System.Windows.Automation.AutomationProperties.SetName(globalButton, "Global Settings");
            globalButton.Click += delegate { Populate(null); };
            navBottom.Children.Add(globalButton);
        }
        public void ShowTerms()
        {
            // The Terms pane holds a single button, which opens the agreement owned by the dialog.
            var panel = Pane("Terms & Conditions", "shield");
            var button = new Button { Content = "Read the agreement", HorizontalAlignment = HorizontalAlignment.Left };
            button.Click += (_, _) => TermsAcceptance.ShowAgreement(dialog);
            panel.Children.Add(button);
        }
        public void Save(object _, RoutedEventArgs __)
        {
            // The referral page has nothing to persist, so Save just closes the dialog.
            if (referralPage) { dirty = false; dialog.Close(); return; }
            try
            {
                if (editing is { } account)
                {
                    // An empty address is allowed and keeps the account's current email.
                    var typedAddress = email.Text.Trim();
                    if (typedAddress.Length > 0 && AccountIdentity.EmailFromLabel(typedAddress) != typedAddress.ToLowerInvariant()) { MessageBox.Show(dialog, "Enter a valid email label, or leave it empty."); return; }
                    // The duplicate check skips the account being edited, so saving an unchanged
                    // address still passes.
                    if (typedAddress.Length > 0 && window.accounts.Any(x => x.Id != account.Id && SignInPolicy.SameEmail(x.Email, typedAddress))) { MessageBox.Show(dialog, "That email already has a mailbox. Select it in the sidebar."); return; }
                    string? icon = null;
                    // A pending icon is saved as a PNG under root/Icons with a fresh GUID name in
                    // "N" format, which is 32 hex digits with no hyphens. CreateDirectory does
                    // nothing if the folder already exists.
                    if (pendingIcon is not null)
                    {
                        Directory.CreateDirectory(Path.Combine(window.root, "Icons"));
                        icon = Guid.NewGuid().ToString("N") + ".png";
                        var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(pendingIcon));
                        using var target = File.Create(Path.Combine(window.root, "Icons", icon));
                        encoder.Save(target);
                    }
                    // A blank name becomes null, and an empty address keeps `current.Email`. A
                    // newly saved icon takes precedence over `chosenIcon`.
                    var current = window.accounts.First(x => x.Id == account.Id); var updated = current with { CustomName = string.IsNullOrWhiteSpace(name.Text) ? null : name.Text.Trim(), Email = typedAddress.Length == 0 ? current.Email : typedAddress.ToLowerInvariant(), IconFile=icon ?? chosenIcon, SavePasswords=password.IsChecked == true };
                    // Name is derived from the email whenever one is set, so changing the address
                    // also changes it.
                    if (updated.Email is not null) updated = updated with { Name = AccountIdentity.CompanyName(updated.Email) };
                    // CommitLists receives the whole list with only the edited entry swapped in.
                    // `window.selected` is replaced too, so it does not keep the old record.
                    window.catalog.CommitLists(window.accountState, window.accounts.Select(x => x.Id == account.Id ? updated : x), window.accountState.PendingRemoval, window.selected?.Id); if (window.selected?.Id == account.Id) window.selected = updated;
                }
                else
                {
                    // A blank download folder is allowed and is stored as null. A non-blank path
                    // must already exist.
                    if (!string.IsNullOrWhiteSpace(downloadFolder.Text) && !Directory.Exists(downloadFolder.Text)) { MessageBox.Show(dialog, "Choose an existing download folder."); return; }
                    // The new preferences start from `committedPreferences`, not from
                    // `window.preferences`, so fields this form doesn't set keep their saved
                    // values.
                    var updated = committedPreferences with { Thin = thin.IsChecked == true, ThinLowerBar = thinLower.IsChecked == true, SavePasswords = globalPasswords.IsChecked == true, IconSize = (int)iconSize.Value, ShowAccent=accent.IsChecked == true, DownloadFolder = string.IsNullOrWhiteSpace(downloadFolder.Text)?null:downloadFolder.Text, ThemeId=selectedTheme, SidebarWidth = (int)sidebarWidth.Value };
                    // Startup registration is changed before the preferences are written to the
                    // store.
                    StartupRegistration.Set(startup.IsChecked == true);
                    // The store write runs first, so the in-memory copies change only if the write
                    // did not throw.
                    window.store.Write("preferences.v1", JsonSerializer.SerializeToUtf8Bytes(updated)); window.preferences = updated; committedPreferences = updated;
                }
                // Both branches reach this line, so preferences are reapplied after an account
                // edit as well as after a global one.
                window.ApplyPreferences(); dirty = false; dialog.Close();
            }
            catch (IOException) { MessageBox.Show(dialog, "Settings could not be saved. Check available disk space and try again. Existing sessions are unchanged."); }
            catch (UnauthorizedAccessException) { MessageBox.Show(dialog, "Windows blocked saving these settings. Check folder permissions and try again."); }
        }
        public async void Remove(object _, RoutedEventArgs __)
        {
            // Remove does nothing on the global, referral or transfer pages, where `editing` is
            // null.
            if (editing is null || !AllowNavigation()) return;
            // The id is read into a local before the dialog closes, so the awaited removal uses
            // the account that was selected when Remove was clicked.
            var id = editing.Id;
            dirty = false; dialog.Close(); await window.RemoveAccountAsync(id);
        }
        /// <summary>
        /// Asks the window to check for updates and waits for the result. The two flag arguments
        /// are passed as they are.
        /// </summary>
        public async void Update(object _, RoutedEventArgs __) => await window.CheckUpdateAsync(true, false);
        /// <summary>
        /// IsCurrent compares against `accountId` when it is set and falls back to the window's
        /// selected account otherwise.
        /// </summary>
        public bool IsCurrent(WebAccount account) => account.Id == (accountId ?? window.selected?.Id);
    }
}
