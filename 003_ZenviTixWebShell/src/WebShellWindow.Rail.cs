/*
 * Builds the mailbox rail, the window chrome handlers, sign-in autofill and the password-transfer
 * panel for the main shell window. RenderRail rebuilds the rail from the accounts list on each
 * call. Each button's handlers capture its account and call back into the window's selection,
 * settings, reorder and removal methods. The nested helper classes hold references to the shell
 * and its controls, assigned after construction, and read shell state such as selected, views and
 * passwordState when their handlers run. Autofill and transfer both unlock the password store
 * before touching saved passwords.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using ZenviTix.Infrastructure;
using ZenviTix.Licensing;

namespace ZenviTix.WebShell;

public sealed partial class WebShellWindow : Window
{
    private void RenderRail()
    {
        // Rebuilding during a drag would clear the button being dragged out of the rail, so the
        // rail is left as it is until the drag ends.
        if (draggingMailbox is not null) return;
        rail.Children.Clear();
        foreach (var account in accounts)
        {
            // The image cache is keyed by account Id and also stores the account it was made from.
            // The image is rebuilt when there is no entry or the stored account no longer equals
            // the current one.
            if (!accountImages.TryGetValue(account.Id, out var cached) || cached.Account != account)
                accountImages[account.Id] = (account, BrandArt.AccountImage(account, root));
            // Keeps the icon between 44 and 90. For example, 30 becomes 44, 120 becomes 90 and 60
            // stays 60. The grid is 8 larger than the circle, which leaves a corner for the unread
            // badge.
            var iconSize = Math.Clamp(preferences.IconSize, 44, 90);
            // With no selection, selected?.Id is null, so no mailbox is drawn as selected.
            var selectedMailbox = account.Id == selected?.Id;
            var icon = new Grid { Width = iconSize + 8, Height = iconSize + 8 };
            icon.Children.Add(new Border
            {
                Width = iconSize, Height = iconSize, CornerRadius = new(iconSize / 2),
                BorderThickness = new(selectedMailbox ? 3 : 1.5),
                BorderBrush = ShellVisuals.Brush(selectedMailbox ? "#3AA8FA" : "#9AB4C9"),
                Background = ShellVisuals.Brush(CurrentTheme.Surface),
                Child = ShellVisuals.Avatar(accountImages[account.Id].Image, iconSize - 6),
            });
            var entry = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = preferences.Thin ? HorizontalAlignment.Center : HorizontalAlignment.Left,
            };
            entry.Children.Add(icon);
            // Thin mode shows only the centred icon. Otherwise a fixed-width column with the name
            // and email sits beside it.
            if (!preferences.Thin)
            {
                StackPanel text = new() { Width = 155, VerticalAlignment = VerticalAlignment.Center, Margin = new(9, 0, 0, 0) };
                text.Children.Add(ShellVisuals.Text(DisplayName(account), 13, CurrentTheme.Text, true));
                // Accounts without a known email show a sign-in prompt in place of the address.
                text.Children.Add(ShellVisuals.Text(account.Email ?? "Finish website sign-in", 11, CurrentTheme.Muted));
                entry.Children.Add(text);
            }
            var title = websiteTitles.GetValueOrDefault(account.Id);
            // A badge is drawn only when the webmail reported a non-empty title for this account.
            // It is placed at the top right of the enlarged icon grid.
            if (!string.IsNullOrEmpty(title))
                icon.Children.Add(new Border
                {
                    Background = ShellVisuals.Brush("#E52E42"), BorderBrush = Brushes.White, BorderThickness = new(1),
                    Width = 28, Height = 28, CornerRadius = new(14), HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Child = new TextBlock
                    {
                        Text = UnreadCounts.Badge(title), FontSize = title.Length > 2 ? 10 : 12, FontWeight = FontWeights.Bold,
                        Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    ToolTip = "Unread count reported by webmail",
                });
            var button = new Button
            {
                Content = entry, Style = (Style)FindResource("BareButton"), Margin = new(2, 0, 2, 12),
                HorizontalContentAlignment = preferences.Thin ? HorizontalAlignment.Center : HorizontalAlignment.Left,
                ToolTip = $"{DisplayName(account)}\n{account.Email}" + (string.IsNullOrEmpty(title) ? "" : $"\nUnread: {title}"),
            };
            AutomationProperties.SetName(button, DisplayName(account));
            // A foreach loop gives each iteration its own account variable, so every handler acts
            // on the mailbox of its own button.
            button.Click += async (_, _) => await SelectAsync(account);
            EnableMailboxDrag(button, account);
            var menu = new ContextMenu();
            button.ContextMenu = menu;
            var customize = new MenuItem { Header = "Customize mailbox" };
            customize.Click += (_, _) => ShowSettings(account.Id);
            menu.Items.Add(customize);
            foreach (var move in new[] { ("Move up", -1), ("Move down", 1) })
            {
                // A move is enabled only if the target index stays inside the list. For the first
                // account, 0 + -1 = -1 disables Move up. For the last, Count-1 + 1 = Count
                // disables Move down.
                var item = new MenuItem { Header = move.Item1, IsEnabled = accounts.IndexOf(account) + move.Item2 >= 0 && accounts.IndexOf(account) + move.Item2 < accounts.Count };
                item.Click += (_, _) => MoveAccount(account.Id, move.Item2);
                menu.Items.Add(item);
            }
            var remove = new MenuItem { Header = "Remove mailbox from this PC…" };
            remove.Click += async (_, _) => await RemoveAccountAsync(account.Id);
            menu.Items.Add(remove);
            rail.Children.Add(button);
        }
        // The footer is refreshed after every full rebuild of the rail.
        RefreshFooter();
    }

    /// <summary>
    /// A bold label gets semi-bold weight and the darker of the two colours. Both styles wrap and
    /// share the same vertical margin.
    /// </summary>
    internal static TextBlock Label(string value, int size = 14, bool bold = false) => new()
    {
        Text = value, FontSize = size,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        Foreground = ShellVisuals.Brush(bold ? "#102345" : "#647694"), TextWrapping = TextWrapping.Wrap,
        Margin = new(0, 4, 0, 9)
    };

    /// <summary>
    /// Appends the button to the panel and returns it, so callers can change it further.
    /// </summary>
    internal static Button AddButton(Panel p, string label, Action click)
    {
        var b = new Button { Content = label, HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 5, 8, 5), Padding = new(14, 10, 14, 10) };
        b.Click += (_, _) => click(); p.Children.Add(b); return b;
    }

    /// <summary>
    /// Returns "—" when the key is missing, is not a string, or does not parse as a date-time
    /// offset. Otherwise it converts to local time and formats it with the culture's short date and
    /// short time pattern.
    /// </summary>
    internal static string LocalTime(JsonElement r, string key) =>
        r.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String &&
        DateTimeOffset.TryParse(value.GetString(), out var time) ? time.LocalDateTime.ToString("g") : "—";

    internal static TextBlock Note(string t) => new() { Text = t, TextWrapping = TextWrapping.Wrap, FontSize = 11, Foreground = ShellVisuals.Brush("#647694"), Margin = new(0, 6, 0, 8) };

    /// <summary>
    /// Acts only on startup checks. When the notice names a minimum version above the installed
    /// one, the window records it and reapplies the entitlement state.
    /// </summary>
    private void ApplyReleaseNotice(ReleaseNotice? notice, ref StateUpdate result, ref UpdateState state)
    {
        if (result.startup && notice?.MinimumVersion is { } required && Version.Parse(required) > state.installed)
        {
            requiredUpdateVersion = required;
            ApplyEntitlementState();
        }
    }

    /// <summary>
    /// When no mailbox is selected yet, the comparison falls back to the selection id stored in
    /// accountState.
    /// </summary>
    private bool SelectedReplacedAccount(WebAccount account)
        => account.Id == (selected?.Id ?? accountState.SelectedId);

    /// <summary>
    /// Event handlers for the window chrome. Its fields are set after construction, so each handler
    /// reads shell state at the moment it is clicked.
    /// </summary>
    private sealed class BrowserChromeBuilder
    {
        internal Border resizeFrame = null!;
        internal WebShellWindow shell = null!;
        internal StackPanel actions = null!;
        internal StackPanel details = null!;

        internal void UpdateFrameThickness()
        {
            // A 2-pixel padding around the frame applies only when the window is not maximized.
            resizeFrame.Padding = shell.WindowState == WindowState.Maximized ? new(0) : new(2);
        }

        internal void Window_StateChanged(object? _, EventArgs __) => UpdateFrameThickness();

        internal void SettingsButton_Click(object _, RoutedEventArgs __) => shell.ShowSettings();

        internal void AddButton_Click(object _, RoutedEventArgs __) => shell.ShowAddMenu(shell.add);

        internal void SubscriptionButton_Click(object _, RoutedEventArgs __)
        {
            // While isolatedNotice is set, the subscription view is not opened.
            if (!shell.isolatedNotice) shell.ShowSubscription();
        }

        internal void Status_TargetUpdated(object? _, EventArgs __)
        {
            var text = shell.status.Text;
            // The status line is shown only when its text contains one of these words, compared
            // without case. For example, "Update available" matches "update" and shows, while
            // "Ready" collapses. The recovery message set by InboxButton_Click contains "needs",
            // so it shows.
            shell.status.Visibility = new[]
                {
                    "could not", "needs", "stopped", "update", "interrupted", "unsupported", "attention",
                    "unavailable", "failed", "blocked", "close an existing"
                }.Any(word => text.Contains(word, StringComparison.OrdinalIgnoreCase))
                ? Visibility.Visible
                : Visibility.Collapsed;
            shell.RefreshFooter();
        }

        internal void CustomizeMailbox_Click(object _, RoutedEventArgs __) => shell.ShowSettings(shell.selected?.Id);

        internal void Action(string label, string glyph, Action click)
        {
            var button = ShellVisuals.Action(label, glyph, true);
            button.Height = 42; button.Margin = new(0, 0, 12, 0);
            button.Click += (_, _) => click();
            actions.Children.Add(button);
            // The button is also recorded with its label and glyph in footerActions on the shell.
            shell.footerActions.Add((button, label, glyph));
        }

        internal async void RefreshButton_Click()
        {
            await shell.ReloadSelectedAsync();
        }

        internal void InboxButton_Click()
        {
            // Navigates only when a mailbox is selected, its view exists with an initialized
            // CoreWebView2, and the user answers Yes.
            if (shell.selected != null && shell.views.TryGetValue(shell.selected.Id, out var view) && view.CoreWebView2 != null &&
                MessageBox.Show(shell, "Return to the inbox homepage? Finish any unsaved draft first.", "Inbox homepage",
                    MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                try { view.CoreWebView2.Navigate(shell.providerDirectory.Home(shell.selected)); }
                catch { shell.status.Text = "This mailbox needs recovery. Choose Reload when ready."; }
            }
        }

        internal async void UpdateButton_Click()
        {
            await shell.CheckForUpdatesAsync(silent: false);
        }

        internal void SecurityButton_Click()
        {
            if (shell.selected != null) shell.ShowSettings(shell.selected.Id);
        }

        internal void Details_SizeChanged(object _, SizeChangedEventArgs __)
        {
            // Leaves 930 pixels for the rest of the bar, with at least 100 for details. For
            // example, a width of 1200 gives 270, and 1000 gives 70, which is raised to 100.
            details.MaxWidth = Math.Max(100, shell.ActualWidth - 930);
        }
    }

    private sealed class TitleCaptionButton
    {
        internal (string Glyph, string Name) item;
        internal BrowserChromeBuilder chrome = null!;

        internal void Cap_Click(object _, RoutedEventArgs __)
        {
            // Any name other than Minimize or Close toggles between maximized and restored.
            if (item.Name == "Minimize") SystemCommands.MinimizeWindow(chrome.shell);
            else if (item.Name == "Close") chrome.shell.Close();
            else if (chrome.shell.WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(chrome.shell);
            else SystemCommands.MaximizeWindow(chrome.shell);
        }
    }

    private sealed class PasswordAutofill
    {
        internal WebAccount account = null!;
        internal Microsoft.Web.WebView2.Wpf.WebView2 view = null!;
        internal TextBlock feedback = null!;
        internal ComboBox chooser = null!;
        internal WebShellWindow shell = null!;

        /// <summary>
        /// Needs a selected mailbox, because selected is dereferenced without a check.
        /// </summary>
        internal bool IsSelected(WebAccount a) => a.Id == shell.selected!.Id;

        /// <summary>
        /// Providers must match. For the "Other" provider the login origin must match too, and the
        /// account must have an email.
        /// </summary>
        internal bool SameSignInWithEmail(WebAccount a) =>
            a.Provider == account.Provider && (a.Provider != "Other" || a.LoginOrigin == account.LoginOrigin) && a.Email != null;

        internal void Back_Click(object _, RoutedEventArgs __)
        {
            try { if (view.CoreWebView2.CanGoBack) view.CoreWebView2.GoBack(); }
            catch { feedback.Text = "Could not go back. Try Reload."; }
        }

        internal void Reload_Click(object _, RoutedEventArgs __)
        {
            try { view.Reload(); }
            catch { feedback.Text = "Could not reload. Close and reopen this mailbox."; }
        }

        /// <summary>
        /// Fills the email or the password for the chosen address into the page that is loaded now.
        /// If another account already owns that address, that mailbox is selected instead.
        /// </summary>
        internal async Task FillAsync(bool password)
        {
            try
            {
                feedback.Text = "";
                // The match uses the same provider rule as SameSignInWithEmail, with the address
                // typed or picked in the chooser.
                var other = shell.accounts.FirstOrDefault(a => a.Provider == account.Provider
                   && (a.Provider != "Other" || a.LoginOrigin == account.LoginOrigin) && SignInPolicy.SameEmail(a.Email, chooser.Text));
                if (other != null && other.Id != account.Id)
                {
                    await shell.SelectAsync(other);
                    return;
                }
                // Does nothing unless the current page's scheme, host and port are allowed for
                // this account.
                if (!Uri.TryCreate(view.CoreWebView2.Source, UriKind.Absolute, out var current) ||
                    !LoginPolicy.IsAllowed(account, current.GetLeftPart(UriPartial.Authority))) return;
                SavedLogin? saved = null;
                if (password)
                {
                    if (!shell.UnlockPasswordManager(shell)) return;
                    saved = shell.ReadSavedLogin(account);
                    // A saved login is used only if it was saved for this exact authority, has a
                    // non-empty password, and its username matches the chosen email.
                    if (saved == null || saved.Origin != current.GetLeftPart(UriPartial.Authority) ||
                        saved.Password.Length == 0 || !SignInPolicy.SameEmail(saved.Username, chooser.Text))
                    {
                        feedback.Text = "No Password Found";
                        return;
                    }
                }
                // An email-only fill sends an empty password.
                var requested = new SavedLogin(current.GetLeftPart(UriPartial.Authority), chooser.Text.Trim(), password ? saved!.Password : "");
                var filled = await CredentialFiller.FillAsync(view.CoreWebView2, account.Provider, requested, password ? "password" : "email", account);
                // An empty message means the fill succeeded. Otherwise it names the field that was
                // not found.
                feedback.Text = filled ? "" : password ? "No password field is ready yet." : "No email field is ready yet.";
            }
            catch { feedback.Text = "The sign-in page changed. Try again."; }
        }

        internal async void Email_Click(object _, RoutedEventArgs __) => await FillAsync(false);

        internal async void Password_Click(object _, RoutedEventArgs __) => await FillAsync(true);
    }
}
