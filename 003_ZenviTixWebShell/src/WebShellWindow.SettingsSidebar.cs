/*
 * Builds the settings dialog's sidebar and runs its save, remove and page-switch actions. `BuildSidebar`
 * rebuilds the sidebar from the shared `SettingsSession` state (`editing`, `referralPage`, `transferPage`), and
 * the click handlers change that state before calling it again. The save handler `OnSaveClick` has two
 * branches. It either stores one mailbox's label, email, icon and password choice through
 * `window.catalog`, or writes the global preferences to `window.store` and keeps `committedPreferences`
 * in step. The small helper classes carry one captured account, theme, lease or id into click
 * handlers and into predicates over `window.accounts`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using ZenviTix.Infrastructure;

namespace ZenviTix.WebShell;

public sealed partial class WebShellWindow : Window {
    private sealed partial class SettingsSession {
        /// <summary>
        /// Both panels are cleared first so that calling this again after a state change, as `ReferralClicked`
        /// does, replaces the entries instead of adding a second copy of them.
        /// </summary>
        internal void BuildSidebar() {
            nav.Children.Clear();
            navBottom.Children.Clear();
            var titleRow = new DockPanel {
                Margin = new(9, 0, 9, 16)
            };
            var add = ShellVisuals.Action("Add Inbox", "plus-circle", false);
            add.Style = (Style)dialog.FindResource("BareButton");
            add.Foreground = ShellVisuals.Brush("#0878ED");
            // The Add button is docked right and added before the title, so the title, as the last
            // child, fills the space that remains.
            DockPanel.SetDock(add, Dock.Right);
            titleRow.Children.Add(add);
            titleRow.Children.Add(ShellVisuals.Text("Mailboxes", 16, "#102345", true));
            nav.Children.Add(titleRow);
            add.Click += AddClicked;
            // Adds one button per mailbox, in the same order as `window.accounts`.
            foreach (var account in window.accounts) {
                var row = new DockPanel();
                var chevron = ShellVisuals.Text("›", 23, "#50739B");
                chevron.Margin = new(6, 0, 2, 0);
                DockPanel.SetDock(chevron, Dock.Right);
                row.Children.Add(chevron);
                row.Children.Add(ShellVisuals.Avatar(BrandArt.AccountImage(account, window.root), 50));
                var labels = new StackPanel {
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new(12, 0, 4, 0)
                };
                labels.Children.Add(ShellVisuals.Text(WebShellWindow.DisplayName(account), 14, "#102345", true));
                // A mailbox with a null `Email` shows "Finish sign-in" in place of an address.
                labels.Children.Add(ShellVisuals.Text(account.Email
                    ?? "Finish sign-in", 12, "#50739B"));
                row.Children.Add(labels);
                // The mailbox whose Id matches `editing` gets a tinted background and a blue
                // 3-pixel left border. Other rows keep the same border width but transparent, so
                // every row stays the same width.
                var b = new Button {
                    Content = row,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Margin = new(0, 0, 0, 7),
                    Padding = new(10),
                    Background = editing?.Id == account.Id ? ShellVisuals.Brush("#DFEDFD") : System.Windows.Media.Brushes.Transparent,
                    BorderBrush = editing?.Id == account.Id ? ShellVisuals.Brush("#0785FF") : System.Windows.Media.Brushes.Transparent,
                    BorderThickness = new(3, 0, 0, 0)
                };
                // The account is looked up again by Id when clicked, so `ShowAccount` receives the record
                // currently in `window.accounts` and not the one captured when the sidebar was built.
                // `First` throws if that Id is no longer in the list.
                b.Click += new((_, _) => ShowAccount(window.accounts.First(x => x.Id == account.Id)));
                nav.Children.Add(b);
            }
            var referral = new DockPanel();
            var chev = ShellVisuals.Glyph("chevron-right", "#0785FF", 18);
            DockPanel.SetDock(chev, Dock.Right);
            referral.Children.Add(chev);
            referral.Children.Add(ReferralLayout.Gift(40));
            var referralText = ShellVisuals.Text("Referral", 15, "#091C50", true);
            referralText.Margin = new(18, 0, 0, 0);
            referral.Children.Add(referralText);
            var referralButton = new Button {
                Content = referral,
                MinHeight = 68,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Margin = new(0, 8, 0, 0),
                Padding = new(14, 12, 12, 12),
                Background = referralPage ? ShellVisuals.Gradient("#E6F2FF", "#DCEBFC", 0) : System.Windows.Media.Brushes.Transparent,
                BorderBrush = referralPage ? ShellVisuals.Brush("#0785FF") : System.Windows.Media.Brushes.Transparent,
                BorderThickness = new(3, 0, 0, 0)
            };
            AutomationProperties.SetName(referralButton, "Referral");
            referralButton.Click += ReferralClicked;
            navBottom.Children.Add(referralButton);
            // The Backup & Transfer entry is added only when `TransferFeatures.Enabled` is true.
            if (TransferFeatures.Enabled) {
                var backup = new DockPanel();
                var cloud = ShellVisuals.Glyph("cloud", "#0785FF", 40);
                cloud.Margin = new(0, 0, 18, 0);
                backup.Children.Add(cloud);
                var transferText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                transferText.Children.Add(ShellVisuals.Text("Backup & Transfer", 16, transferPage ? "#0075FF" : "#091C50", true));
                var transferHint = ShellVisuals.Text("Move to a new computer", 13, "#637CAB");
                transferHint.Margin = new(0, 3, 0, 0);
                transferText.Children.Add(transferHint);
                backup.Children.Add(transferText);
                var transferButton = new Button {
                    Content = backup,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    MinHeight = 68,
                    Margin = new(0, 12, 0, 0),
                    Padding = new(14, 12, 12, 12),
                    Background = transferPage ? ShellVisuals.Gradient("#E6F2FF", "#DCEBFC", 0) : System.Windows.Media.Brushes.Transparent,
                    BorderThickness = new(3, 0, 0, 0),
                    BorderBrush = transferPage ? ShellVisuals.Brush("#0785FF") : System.Windows.Media.Brushes.Transparent
                };
                AutomationProperties.SetName(transferButton, "Backup & Transfer - Move to a new computer");
                transferButton.Click += TransferClicked;
                navBottom.Children.Add(transferButton);
            }
            var settingsRow = new DockPanel();
            var settingsGlyph = ShellVisuals.Glyph("settings", "#0785FF", 40);
            settingsGlyph.Margin = new(0, 0, 18, 0);
            settingsRow.Children.Add(settingsGlyph);
            var settingsText = ShellVisuals.Text("Global Settings", 16, "#091C50", true);
            settingsText.VerticalAlignment = VerticalAlignment.Center;
            settingsRow.Children.Add(settingsText);
            // Global Settings counts as selected only when no mailbox is being edited and neither
            // the referral nor the transfer page is active.
            var settingsSelected = editing == null && !referralPage && !transferPage;
            var settingsButton = new Button {
                Content = settingsRow,
                MinHeight = 68,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Margin = new(0, 12, 0, 0),
                Padding = new(14, 12, 12, 12),
                Background = settingsSelected ? ShellVisuals.Brush("#DFEDFD") : System.Windows.Media.Brushes.Transparent,
                BorderBrush = settingsSelected ? ShellVisuals.Brush("#0785FF") : System.Windows.Media.Brushes.Transparent,
                BorderThickness = new(3, 0, 0, 0)
            };
            AutomationProperties.SetName(settingsButton, "Global Settings");
            settingsButton.Click += GlobalSettingsClicked;
            navBottom.Children.Add(settingsButton);
        }

        internal void AddClicked(object sender, RoutedEventArgs e) {
            // Stops at once when `ConfirmDiscard()` returns false. `ReferralClicked` and `OnRemoveClick` use the same check.
            if (!ConfirmDiscard()) {
                return;
            }
            // `dirty` is cleared before `Close`, in the same order as `OnRemoveClick` and `OnSaveClick`. The add
            // menu is then opened with `window.@add`.
            dirty = false;
            dialog.Close();
            window.ShowAddMenu(window.@add);
        }
        internal void ReferralClicked(object sender, RoutedEventArgs e) {
            if (!ConfirmDiscard()) return;
            // Restores `committedPreferences` into `window.preferences` and reapplies them. This
            // undoes any unsaved preview, such as a theme picked through `ThemeChoice.ThemeClicked`, before leaving
            // the settings page.
            window.preferences = committedPreferences;
            window.ApplyPreferences();
            dirty = false;
            editing = null;
            transferPage = false;
            referralPage = true;
            // Resets the content area and the buttons before `BuildSidebar()` redraws the sidebar with
            // Referral highlighted. `ShowReferralPane` then fills `content`.
            content.Children.Clear();
            remove.Visibility = Visibility.Collapsed;
            save.Visibility = Visibility.Visible;
            cancel.Content = "Cancel";
            BuildSidebar();
            window.ShowReferralPane(content, dialog);
        }
        internal void TransferClicked(object sender, RoutedEventArgs e) => ShowTransferPage();
        /// <summary>
        /// Passing null to `ShowAccount` selects no mailbox, which `BuildSidebar` shows as Global Settings being
        /// selected.
        /// </summary>
        internal void GlobalSettingsClicked(object sender, RoutedEventArgs e) => ShowAccount(null);
        internal void AddTermsCard() {
            // Adds a Terms & Conditions card whose button opens the agreement with `dialog` passed
            // as the owner.
            var card = AddSection("Terms & Conditions", "shield");
            var read = new Button {
                Content = "Read the agreement",
                HorizontalAlignment = HorizontalAlignment.Left
            };
            read.Click += (_, _) => TermsAcceptance.ShowAgreement(dialog);
            card.Children.Add(read);
        }
        internal async void OnRemoveClick(object sender, RoutedEventArgs e) {
            // Acts only while a mailbox is being edited and `ConfirmDiscard()` returns true. The Id is copied
            // to a local before the dialog closes, and removal is awaited only after the dialog
            // has closed.
            if (editing is not null && ConfirmDiscard()) {
                Guid id = editing.Id;
                dirty = false;
                dialog.Close();
                await window.RemoveAccountAsync(id);
            }
        }
        internal void OnSaveClick(object sender, RoutedEventArgs e) {
            // On the referral page there is nothing to store, so Save just closes the dialog.
            if (referralPage) {
                dirty = false;
                dialog.Close();
                return;
            }
            try {
                if (editing is not null) {
                    var account = editing;
                    var address = email.Text.Trim();
                    // A non-empty label passes only if `EmailFromLabel` returns exactly its
                    // lower-case form. An empty label is allowed and keeps the current email, as
                    // set further down.
                    if (address.Length > 0 && AccountIdentity.EmailFromLabel(address) != address.ToLowerInvariant()) {
                        MessageBox.Show(dialog, "Enter a valid email label, or leave it empty.");
                        return;
                    }
                    // The mailbox being edited is excluded, so re-entering its own address does
                    // not count as a duplicate.
                    if (address.Length > 0 && window.accounts.Any(x => x.Id != account.Id
                        && SignInPolicy.SameEmail(x.Email, address))) {
                        MessageBox.Show(dialog, "That email already has a mailbox. Select it in the sidebar.");
                        return;
                    }
                    string savedIcon = null;
                    // A pending image is written as a PNG under `root/Icons`. Its name is a new
                    // GUID in "N" form, 32 hex digits, plus ".png". `CreateDirectory` does nothing
                    // if the folder already exists, and `using var` closes the file when this
                    // block ends.
                    if (pendingIcon is not null) {
                        Directory.CreateDirectory(Path.Combine(window.root, "Icons"));
                        Guid imageId = Guid.NewGuid();
                        savedIcon = imageId.ToString("N") + ".png";
                        PngBitmapEncoder encoder = new();
                        encoder.Frames.Add(BitmapFrame.Create(pendingIcon));
                        using var file = File.Create(Path.Combine(window.root, "Icons",
                            savedIcon));
                        encoder.Save(file);
                    }
                    // The current record is read from `window.accounts` by Id, so the edit is applied
                    // to the latest copy rather than to `editing`.
                    var current = window.accounts.First(x => x.Id == account.Id);
                    var labelled = current with {
                        CustomName = string.IsNullOrWhiteSpace(name.Text) ? null : name.Text.Trim(),
                        Email = address.Length == 0 ? current.Email : address.ToLowerInvariant(),
                        IconFile = savedIcon ?? chosenIcon
                    };
                    // `SavePasswords` is set after the `with` copy, and an indeterminate checkbox
                    // counts as false.
                    labelled = labelled with { SavePasswords = password.IsChecked ?? false };
                    var updated = labelled;
                    // Whenever an email is present, `Name` is derived from it again through
                    // `CompanyName`. A mailbox with no email keeps its `Name`.
                    if (updated.Email is not null)
                        updated = updated with { Name = AccountIdentity.CompanyName(updated.Email) };
                    // Commits the list with only the edited mailbox replaced, passing along the
                    // pending removals and the selected Id unchanged.
                    window.catalog.CommitLists(window.accountState, window.accounts
                        .Select(x => x.Id == account.Id ? updated : x), window.accountState.PendingRemoval,
                        window.selected?.Id);
                    // Keeps `window.selected` pointing at the new record when the edited mailbox is
                    // the selected one.
                    if (window.selected?.Id == account.Id) {
                        window.selected = updated;
                    }
                } else {
                    // An empty folder box is allowed and stored as null. Non-empty text must name
                    // a folder that already exists.
                    if (!string.IsNullOrWhiteSpace(downloadFolder.Text) && !Directory.Exists(downloadFolder.Text)) {
                        MessageBox.Show(dialog, "Choose an existing download folder.");
                        return;
                    }
                    // Starts from `committedPreferences`, not from `window.preferences`, so the saved
                    // record comes only from the last committed values and these controls. The
                    // slider values are truncated by the int cast, so 47.8 becomes 47.
                    var updated = committedPreferences with {
                        Thin = thin.IsChecked ?? false,
                        ThinLowerBar = thinLower.IsChecked ?? false,
                        SavePasswords = globalPasswords.IsChecked ?? false,
                        IconSize = (int)iconSize.Value,
                        ShowAccent = accent.IsChecked ?? false,
                        DownloadFolder = string.IsNullOrWhiteSpace(downloadFolder.Text) ? null : downloadFolder.Text,
                        ThemeId = selectedTheme,
                        SidebarWidth = (int)sidebarWidth.Value
                    };
                    StartupRegistration.Set(startup.IsChecked ?? false);
                    // `window.preferences` and `committedPreferences` are updated only after `Write`
                    // returns, so a write that throws leaves both unchanged.
                    window.store.Write("preferences.v1", JsonSerializer.SerializeToUtf8Bytes(updated));
                    window.preferences = updated;
                    committedPreferences = updated;
                }
                // Both branches end here: preferences are applied, `dirty` is cleared and the
                // dialog closes. On `IOException` or `UnauthorizedAccessException` the dialog
                // stays open with a message, and any other exception propagates.
                window.ApplyPreferences();
                dirty = false;
                dialog.Close();
            } catch (IOException) {
                MessageBox.Show(dialog, "Settings could not be saved. Check available disk space and try again. Existing sessions are unchanged.");
            } catch (UnauthorizedAccessException) {
                MessageBox.Show(dialog, "Windows blocked saving these settings. Check folder permissions and try again.");
            }
        }
        /// <summary>
        /// Matches against `accountId` when it is set, otherwise against the selected mailbox. If
        /// both are null, the lifted comparison is false for every account.
        /// </summary>
        internal bool IsRequestedAccount(WebAccount a) => a.Id == (accountId ?? window.selected?.Id);
    }

    /// <summary>
    /// Pairs one mailbox with the `SettingsSession` state so that its icon-reset, other-address and saved-login
    /// buttons reach both.
    /// </summary>
    private sealed class AccountActions {
        public WebAccount account;
        public SettingsSession session;

        /// <summary>
        /// Clears both the chosen and the pending icon, then previews the default image by passing
        /// a copy of the account whose `IconFile` is null.
        /// </summary>
        internal void DefaultIconClicked(object sender, RoutedEventArgs e) {
            session.chosenIcon = null;
            session.pendingIcon = null;
            session.preview.Source = BrandArt.AccountImage(account with {
                IconFile = null
            }, session.window.root);
            session.MarkDirty();
        }
        internal void EditAddressClicked(object sender, RoutedEventArgs e) {
            session.window.EditOtherAddress(account, session.dialog);
        }
        internal void SavedLoginClicked(object sender, RoutedEventArgs e) {
            session.window.ShowSavedLogin(account, session.dialog, null);
        }
    }

    /// <summary>
    /// Carries the theme buttons, the license lease and the expiry text shared by the appearance
    /// page's handlers.
    /// </summary>
    private sealed class AppearancePage {
        public List<(Button, AppearanceTheme)> themeButtons;
        public ZenviTix.Licensing.LicenseLease lease;
        public TextBlock expiry;
        public AccountActions actions;

        internal async Task RefreshExpiryAsync() {
            try {
                // Refreshes only when a subscription service exists and the lease is a
                // "Subscription" with no `AccessEndsAt`. A null lease skips the refresh.
                if (actions.session.window.subscription is not null && lease?.Kind == "Subscription"
                    && !lease.AccessEndsAt.HasValue) {
                    await actions.session.window.subscription.RefreshAsync(null, true);
                    expiry.Text = actions.session.ExpiryText();
                }
            } catch {
                expiry.Text = "Account expiration could not be refreshed. Saved access is unchanged.";
            }
        }
    }

    private sealed class ThemeChoice {
        public AppearanceTheme theme;
        public AppearancePage page;

        /// <summary>
        /// Applies the theme to `window.preferences` at once as a live preview, without writing it to
        /// the store. Only `OnSaveClick` saves it, and `ReferralClicked` rolls it back to `committedPreferences`.
        /// </summary>
        internal void ThemeClicked(object sender, RoutedEventArgs e) {
            page.actions.session.selectedTheme = theme.Id;
            page.actions.session.window.preferences = page.actions.session.window.preferences with {
                ThemeId = page.actions.session.selectedTheme
            };
            page.actions.session.window.ApplyPreferences();
            page.actions.session.MarkDirty();
            // Re-borders every theme button so that only the one whose Id equals `selectedTheme`
            // is blue and all others are grey.
            foreach (var item in page.themeButtons) {
                item.Item1.BorderBrush = ShellVisuals.Brush(item.Item2.Id == page.actions.session.selectedTheme ? "#0785FF" : "#DCE6F0");
            }
        }
    }

    /// <summary>
    /// Carries one mailbox into a click handler that opens it through `ShowAccount`.
    /// </summary>
    private sealed class AccountLink {
        public WebAccount account;
        public SettingsSession session;

        internal void OpenClicked(object sender, RoutedEventArgs e) {
            // Looks the mailbox up again by Id, so `ShowAccount` gets the current record. `First` throws
            // if it has been removed.
            session.ShowAccount(session.window.accounts.First(x => x.Id == account.Id));
        }
        internal bool Matches(WebAccount x) {
            return x.Id == account.Id;
        }
    }

    /// <summary>
    /// Holds the account whose Id the predicate `Matches` matches.
    /// </summary>
    private sealed class AccountMatch {
        public WebAccount account;

        internal bool Matches(WebAccount x) {
            return x.Id == account.Id;
        }
    }

    /// <summary>
    /// Holds the state for checking one mailbox's edited address and then replacing that mailbox.
    /// </summary>
    private sealed class AddressEdit {
        public string address;
        public WebAccount updated;
        public AccountMatch match;

        internal bool IsDuplicate(WebAccount x) {
            // Finds another mailbox with the same email, excluding the one being edited.
            return x.Id != match.account.Id
                        && SignInPolicy.SameEmail(x.Email, address);
        }
        internal WebAccount Replace(WebAccount x) {
            // Swaps in `updated` for the edited mailbox and passes every other one through
            // unchanged.
            return x.Id == match.account.Id ? updated : x;
        }
    }

    /// <summary>
    /// Holds a mailbox Id. `Matches` matches that Id and `IsOther` matches every other Id.
    /// </summary>
    private sealed class AccountIdMatch {
        public Guid id;

        internal bool Matches(WebAccount a) {
            return a.Id == id;
        }
        internal bool IsOther(WebAccount a) {
            return a.Id != id;
        }
    }

    /// <summary>
    /// Does the same duplicate check and replacement as `AddressEdit`, but keyed on the bare Id held by `AccountIdMatch`
    /// rather than on an account.
    /// </summary>
    private sealed class EmailEdit {
        public string email;
        public WebAccount updated;
        public AccountIdMatch idMatch;

        internal bool IsDuplicate(WebAccount a) {
            return a.Id != idMatch.id && SignInPolicy.SameEmail(a.Email, email);
        }
        internal WebAccount Replace(WebAccount a) {
            return a.Id == idMatch.id ? updated : a;
        }
    }
}
