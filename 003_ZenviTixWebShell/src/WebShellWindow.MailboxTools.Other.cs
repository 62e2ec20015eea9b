/*
 * Runs part of the main shell window: checking restored backups, opening and applying download
 * folders, and gating the mailbox area behind access and required-update state. It also handles
 * drag reordering of the mailbox rail, adding and editing custom webmail, and recording provider
 * page failures, with a provider-directory refresh after each one. The shell also watches each
 * mailbox's browser view for sign-in messages and offers to save the password it captured. Most
 * changes go through `catalog.CommitLists` and then `RenderRail` or `SelectAsync`, so the stored
 * list and the rail stay in step. Failures are reported through `status.Text` or inline dialog
 * labels, not by throwing to the caller.
 */
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZenviTix.Infrastructure;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace ZenviTix.WebShell;

public sealed partial class WebShellWindow : Window
{
    /// <summary>
    /// Throws `InvalidOperationException` on the first violation, so a caller gets either a fully
    /// checked snapshot or an exception. Nothing is repaired or partly accepted.
    /// </summary>
    static void ValidateCloudSnapshot(CloudSnapshot snapshot)
    {
        // Checks the whole snapshot before any single mailbox: only version 1, at most 100
        // mailboxes, no null entries, and no repeated ids. For example, two entries sharing one
        // Guid give 1 distinct id against a count of 2, and the backup is rejected.
        if (snapshot.Version != 1 ||
            snapshot.Mailboxes is null ||
            snapshot.Mailboxes.Count > 100 ||
            snapshot.Preferences is null ||
            snapshot.Mailboxes.Any(a => a is null) ||
            snapshot.Mailboxes.Select(a => a!.Id).Distinct().Count() != snapshot.Mailboxes.Count)
            throw new InvalidOperationException("Unsupported backup.");
        // Checks each mailbox: a non-empty id, a known provider, length limits (names 200, email
        // 254, username 254, password 4096), and a login origin allowed for that provider. A
        // mailbox with no saved login skips every login check.
        foreach (var mailbox in snapshot.Mailboxes)
            if (mailbox is null || mailbox.Id == Guid.Empty || !BrowserPolicy.IsProvider(mailbox.Provider) ||
                mailbox.Name is null || mailbox.Name.Length > 200 || mailbox.CustomName?.Length > 200 ||
                mailbox.Email?.Length > 254 ||
                (mailbox.Login is not null && (!LoginPolicy.IsAllowed(mailbox.Provider, mailbox.Login.Origin) ||
                    mailbox.Login.Username is null || mailbox.Login.Password is null ||
                    mailbox.Login.Username.Length > 254 || mailbox.Login.Password.Length > 4096)))
                throw new InvalidOperationException("Invalid mailbox in backup.");
    }
    /// <summary>
    /// Exceptions from bad paths, access rights or process launch end up as a status message, so a
    /// failed open never reaches the caller.
    /// </summary>
    void OpenDownloadFolder()
    {
        try
        {
            // Picks the folder in order: the user's setting, then the selected mailbox's profile
            // default, then `AppPaths.Downloads`. Each step runs only if the one before is blank.
            var folder = preferences.DownloadFolder;
            if (string.IsNullOrWhiteSpace(folder) && selected is not null && views.TryGetValue(selected.Id, out var view) && view.CoreWebView2 is not null)
                folder = view.CoreWebView2.Profile.DefaultDownloadFolderPath;
            if (string.IsNullOrWhiteSpace(folder)) folder = AppPaths.Downloads;
            // Relative or missing folders stop here, so Explorer is never launched with a path it
            // would resolve on its own terms.
            if (!Path.IsPathFullyQualified(folder) || !Directory.Exists(folder))
            {
                status.Text = "Download folder is unavailable. Choose another folder in Settings.";
                return;
            }
            // Starts Explorer from the Windows directory by full path, without shell execute. The
            // folder goes in as one list argument, so spaces in the path need no quoting.
            Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"))
            {
                UseShellExecute = false,
                ArgumentList = { Path.GetFullPath(folder) }
            });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or ArgumentException or InvalidOperationException or COMException)
        {
            status.Text = "Windows could not open the download folder. Check the folder in Settings.";
        }
    }
    /// <summary>
    /// Called per browser core. A blank setting leaves the profile's existing download folder
    /// untouched, and a missing folder only sets a status message.
    /// </summary>
    void ApplyDownloadFolder(CoreWebView2 core)
    {
        if (string.IsNullOrWhiteSpace(preferences.DownloadFolder))
            return;
        if (!Directory.Exists(preferences.DownloadFolder))
        {
            status.Text = "Download folder is unavailable. Choose another folder in Settings.";
            return;
        }
        try
        {
            core.Profile.DefaultDownloadFolderPath = preferences.DownloadFolder;
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException or COMException or InvalidOperationException)
        {
            status.Text = "The download folder could not be applied. Your mailbox is still available; choose another folder in Settings.";
        }
    }
    /// <summary>
    /// Sets `isolatedNotice` so that `ApplyEntitlementState` keeps this warning label instead of
    /// replacing it with the subscription status.
    /// </summary>
    public void ShowIsolatedNotice()
    {
        isolatedNotice = true;
        entitlementButton.Content = "ISOLATED TEST — your real accounts and passwords are not loaded";
        entitlementButton.Background = ShellVisuals.Brush("#FFE5A3");
        entitlementButton.Foreground = Brushes.Black;
        entitlementButton.ToolTip = "Close this test window. Launch ZenviTix.Web.exe normally to use your existing accounts.";
    }
    /// <summary>
    /// Does nothing until `subscription` is set. Use needs both access and no pending required
    /// update, and either failure locks the whole viewport.
    /// </summary>
    void ApplyEntitlementState()
    {
        if (subscription is null) return;
        if (!isolatedNotice) entitlementButton.Content = subscription.StatusLabel;
        var canUse = subscription.HasAccess && requiredUpdateVersion is null;
        @add.IsEnabled = canUse;
        if (!canUse)
        {
            // Hides every view and every visible popup, and remembers the popups in
            // `subscriptionHiddenPopups` so the unlocked branch can show the same ones again.
            foreach (UIElement child in viewport.Children) child.Visibility = Visibility.Hidden;
            foreach (Window popup in popups.Where(p => p.IsVisible).ToArray()) { subscriptionHiddenPopups.Add(popup); popup.Hide(); }
            // The gate is built again each time access is lost, so its title, text and button
            // label follow `requiredUpdateVersion` at that moment.
            if (entitlementGate is not null) { viewport.Children.Remove(entitlementGate); entitlementGate = null; }
            if (entitlementGate is null)
            {
                var activate = ShellVisuals.Action(requiredUpdateVersion is null ? "Trial / subscription" : "Download update", "key", false);
                // Reads `requiredUpdateVersion` again at click time, so the button follows the
                // current state even if it changed after the gate was built.
                activate.Click += (_, _) => { if (requiredUpdateVersion is null) ShowSubscription(); else OpenUpdates(); };
                entitlementGate = new Border
                {
                    Background = ShellVisuals.Brush("#F4F8FC"),
                    Child = new StackPanel
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        MaxWidth = 520,
                        Children =
                        {
                            ShellVisuals.Text(requiredUpdateVersion is null ? "Activate to continue" : "Update required", 24, "#102345", true),
                            new TextBlock { Text = requiredUpdateVersion is null
                                ? "Your trial or offline access has ended. Enter a subscription license key to resume. Inboxes, saved logins and open pages stay on this computer."
                                : $"Install ZendaZa {requiredUpdateVersion} or newer to continue. Your inboxes, saved logins and open pages are preserved.",
                                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,16,0,20) },
                            activate
                        }
                    },
                    Padding = new Thickness(35)
                };
                viewport.Children.Add(entitlementGate);
            }
            entitlementGate.Visibility = Visibility.Visible;
            return;
        }
        // With no mailboxes, every non-gate child is shown again, presumably the empty-state
        // content. Otherwise only the selected view is shown, on the next line.
        if (entitlementGate is not null)
        {
            entitlementGate.Visibility = Visibility.Collapsed;
            if (accounts.Count == 0)
                foreach (UIElement child in viewport.Children) if (!ReferenceEquals(child, entitlementGate)) child.Visibility = Visibility.Visible;
        }
        if (selected is not null && views.TryGetValue(selected.Id, out var activeView)) activeView.Visibility = Visibility.Visible;
        // Shows only popups still in `popups`, so windows closed while the gate was up are not
        // shown again.
        foreach (var popup in subscriptionHiddenPopups.ToArray()) if (popups.Contains(popup)) popup.Show();
        subscriptionHiddenPopups.Clear();
        // Once startup has already run and nothing is selected, regaining access opens the startup
        // mailboxes. `openingStartupMailboxes` stops a second run from starting.
        if (startupOpened && selected is null && !openingStartupMailboxes)
            _ = Dispatcher.InvokeAsync(async () => await OpenStartupMailboxesAsync());
    }
    void EnableMailboxDrag(Button button, WebAccount account)
    {
        // Wraps the button's existing content in a grid, so a thin drop marker can sit over it
        // without replacing it.
        var original = (UIElement)button.Content;
        var grid = new Grid(); button.Content = grid; grid.Children.Add(original);
        var marker = new Border { Height = 3, Background = Brushes.DeepSkyBlue, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        grid.Children.Add(marker);
        button.AllowDrop = true; Point? pressedAt = null;
        button.PreviewMouseLeftButtonDown += (_, e) => pressedAt = e.GetPosition(button);
        button.PreviewMouseLeftButtonUp += (_, _) => pressedAt = null;
        button.PreviewMouseMove += (_, e) =>
        {
            if (pressedAt is null || e.LeftButton != MouseButtonState.Pressed) return;
            var now = e.GetPosition(button);
            // A drag starts only after the pointer moves at least 12 units, measured as the sum of
            // X and Y distance, so ordinary clicks still select the mailbox.
            if (Math.Abs(now.X - pressedAt.Value.X) + Math.Abs(now.Y - pressedAt.Value.Y) < 12) return;
            pressedAt = null;
            // The payload is the mailbox id as 32 hex digits with no dashes. `DragOver` and `Drop`
            // parse it back with `Guid.TryParse`.
            DragDrop.DoDragDrop(button, account.Id.ToString("N"), DragDropEffects.Move);
        };
        button.DragOver += (_, e) =>
        {
            // Data that is not a Guid string, such as text dragged from outside, is refused, and
            // the marker is hidden.
            if (e.Data.GetData(DataFormats.StringFormat) is not string source || !Guid.TryParse(source, out var sourceId))
            { e.Effects = DragDropEffects.None; marker.Visibility = Visibility.Hidden; return; }
            e.Effects = DragDropEffects.Move; e.Handled = true; var p = e.GetPosition(button);
            marker.HorizontalAlignment = p.Y < button.ActualHeight / 2 ? HorizontalAlignment.Stretch : HorizontalAlignment.Stretch;
            // The marker goes on the top edge when the pointer is over the upper half of the
            // button and on the bottom edge otherwise. It stays hidden when a mailbox is over
            // itself.
            marker.Height = 3; marker.VerticalAlignment = p.Y < button.ActualHeight / 2 ? VerticalAlignment.Top : VerticalAlignment.Bottom;
            marker.Visibility = sourceId == account.Id ? Visibility.Hidden : Visibility.Visible;
        };
        button.DragLeave += (_, _) => marker.Visibility = Visibility.Hidden;
        button.Drop += (_, e) =>
        {
            marker.Visibility = Visibility.Hidden;
            if (e.Data.GetData(DataFormats.StringFormat) is not string source || !Guid.TryParse(source, out var sourceId)) return;
            var ids = accounts.Select(a => a.Id).ToList();
            // Both ids must still be in `accounts`. A stale drag or a drop on itself changes
            // nothing.
            var from = ids.IndexOf(sourceId); var to = ids.IndexOf(account.Id);
            if (from < 0 || to < 0 || from == to) return;
            var moved = accounts[from]; accounts.RemoveAt(from);
            // Removing the source shifts later indexes down by one. For example, ids [A,B,C,D],
            // dropping A on the lower half of C: from 0, to 2, position (2+1)-1 = 2, and the
            // result is [B,C,A,D]. On the upper half it is 2-1 = 1, giving [B,A,C,D].
            var position = (e.GetPosition(button).Y < button.ActualHeight / 2 ? to : to + 1) - (from < to ? 1 : 0);
            accounts.Insert(Math.Clamp(position, 0, accounts.Count), moved);
            // Saves the new order before redrawing, keeping pending removals and the current
            // selection.
            catalog.CommitLists(accountState, accounts, accountState.PendingRemoval, selected?.Id);
            RenderRail();
        };
    }
    /// <summary>
    /// A null route gives the free-form form with its own address fields. The two preset route ids
    /// get fixed mailbox and login addresses that the user never edits.
    /// </summary>
    async Task AddOtherMailboxAsync(string? routeId = null)
    {
        var routeName = routeId == "Zoho" ? "Zoho (US)" : routeId == "GoDaddyTitan" ? "GoDaddy Titan" : "Other Webmail";
        var (dialog, panel) = PortableDialog(this, $"Add {routeName} · Preview");
        TextBox Field(string label, string value = "")
        {
            panel.Children.Add(BackupTransferView.Label(label, 14, "#091C50", true));
            var box = new TextBox { Text = value, Margin = new Thickness(0,8,0,12), Padding = new Thickness(8) };
            panel.Children.Add(box);
            return box;
        }
        panel.Children.Add(BackupTransferView.Label("Your mailbox, in its own saved place", 22, "#091C50", true));
        panel.Children.Add(BackupTransferView.Label("Sessions are kept when the provider allows. If it asks you to sign in again, use Fill Email and Fill Password. MFA may still be required.", 14, "#637CAB", false));
        var email = Field("Email address", ""); var name = Field("Mailbox name (optional)", "");
        var presetUrl = routeId == "Zoho" ? "https://mail.zoho.com/zm/" : routeId == "GoDaddyTitan" ? "https://email.godaddy.com/" : "";
        var presetOrigin = routeId == "Zoho" ? "https://accounts.zoho.com" : routeId == "GoDaddyTitan" ? "https://email.godaddy.com" : "";
        // These boxes are never added to the panel for preset routes. They only carry the preset
        // addresses to `provider.Create`.
        var url = new TextBox { Text = presetUrl }; var login = new TextBox { Text = presetOrigin };
        if (routeId is null)
        {
            url = Field("Mailbox website address (URL)", "");
            login = Field("Login website address — NOT your password", "");
            panel.Children.Add(BackupTransferView.Label("Enter website addresses here, never your password. Example: https://mail.example.com and https://login.example.com. Use the inbox address, not an account-registration link.", 13, "#637CAB", false));
        }
        panel.Children.Add(BackupTransferView.Label("Add the mailbox, then sign in on your provider's website. No password is needed in this form.", 13, "#637CAB", false));
        if (routeId == "Zoho") panel.Children.Add(BackupTransferView.Label("For Zoho accounts outside the US region, use Other with your regional mailbox and login addresses.", 13, "#637CAB", false));
        if (routeId == "GoDaddyTitan") panel.Children.Add(BackupTransferView.Label("For GoDaddy Microsoft 365 mailboxes, choose Microsoft 365 instead.", 13, "#637CAB", false));
        var error = BackupTransferView.Label("", 13, "#B42E49", false);
        panel.Children.Add(error);
        var button = ShellVisuals.Action("Add mailbox", "plus", true);
        panel.Children.Add(button);
        WebAccount? created = null;
        // Any validation or creation error stays in the dialog as inline text. Only success sets
        // `created` and closes the dialog with a true result.
        button.Click += (_, _) =>
        {
            try
            {
                if (!AccountFactory.ValidEmail(email.Text)) throw new ArgumentException("Enter a valid sign-in email address.");
                // Only the free-form route checks the typed addresses, because preset routes use
                // fixed ones.
                if (routeId is null && !ProviderDirectory.ValidOther(url.Text, login.Text)) throw new ArgumentException("Check the mailbox and login addresses.");
                var profile = provider.Create(routeId ?? "Other", email.Text, name.Text, url.Text, login.Text);
                if (profile.RouteId is not null && providerDirectory.Find(profile.RouteId) is null) throw new InvalidOperationException("This provider route is unavailable. Your existing mailboxes are unchanged.");
                // When no provider state is stored, `provider.LegacyResolved` is set and the
                // directory has a Gmail route, the new profile takes that route's id. Otherwise
                // the profile is kept as created.
                created = store.Read(ProviderStateKey) is null && provider.LegacyResolved && providerDirectory.Find("Gmail") is { } gmail ? profile with { RouteId = gmail.Id } : profile;
                dialog.DialogResult = true;
            }
            catch (Exception exception) { error.Text = exception.Message; }
        };
        if (dialog.ShowDialog() != true || created is null) return;
        // An address already present, compared without regard to case, selects the existing
        // mailbox and adds nothing.
        var sameAddress = accounts.FirstOrDefault(account => account.Email is not null && account.Email.Equals(created.Email, StringComparison.OrdinalIgnoreCase));
        if (sameAddress is not null) { await SelectAsync(sameAddress); return; }
        catalog.CommitLists(accountState, [.. accounts, created], accountState.PendingRemoval, created.Id);
        RenderRail(); await SelectAsync(created);
    }
    async Task RefreshProviderDirectoryAsync()
    {
        // Loads the local cache first so a directory is in place even offline, then tries the
        // network. Every failure is ignored on purpose, leaving the last good directory in use.
        var cache = Path.Combine(root, "provider-directory.json"); var now = DateTimeOffset.UtcNow;
        var appVersion = InstalledVersion;
        // Cache files over 32 KB are skipped without being read.
        try { if (File.Exists(cache) && new FileInfo(cache).Length <= 32 * 1024) providerDirectory.Apply(JsonSerializer.Deserialize<ProviderManifest>(File.ReadAllText(cache))!, now, appVersion); }
        catch { }
        try
        {
            if (await ProviderDirectory.FetchAsync(new Uri("https://zendaza.example/preview/providers-v1.json")) is { } manifest && providerDirectory.Apply(manifest, now, appVersion))
            {
                // The cache is rewritten only when the fetched manifest was applied. Writing to a
                // temporary file and then moving it over the cache means a failed write never
                // leaves a half-written cache.
                Directory.CreateDirectory(root); var staging = cache + ".tmp";
                File.WriteAllText(staging, JsonSerializer.Serialize(manifest));
                File.Move(staging, cache, true);
            }
        }
        catch { }
        // `closing` stops the window from writing status text while it shuts down.
        if (!closing && providerDirectory.UpdateRequired)
            status.Text = "A provider needs a newer Webmail Preview. Contact support for the preview update; your other mailboxes remain available.";
    }
    async Task SendProviderHealthAsync(string provider, int statusCode)
    {
        try
        {
            // Redirects are turned off and the timeout is 5 seconds. The response is not read, and
            // any failure is ignored, so reporting never affects the mailbox.
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(5) };
            using var content = new StringContent(JsonSerializer.Serialize(new { provider, statusCode, revision = providerDirectory.Revision, app = "0.962.0" }), System.Text.Encoding.UTF8, "application/json");
            using var response = await http.PostAsync("https://zendaza.example/api/preview/provider-health", content);
        }
        catch { }
    }
    void RecordProviderFailure(WebAccount account, string source, int httpStatus)
    {
        // Records only 404 and 410, and only for absolute URLs.
        if (httpStatus is not (404 or 410) || !Uri.TryCreate(source, UriKind.Absolute, out var failed)) return;
        var expected = new Uri(Home(account));
        // Skips failures whose host is not the mailbox home page's host and whose authority is not
        // the provider's login origin, so third-party pages are not counted.
        if (failed.Host != expected.Host && failed.GetLeftPart(UriPartial.Authority) != ProviderDirectory.LoginFor(account)) return;
        var key = $"{account.Provider}:{httpStatus}";
        // Throttles each provider and status pair to one record every 6 hours. A 404 and a 410 for
        // the same provider are counted apart.
        if (providerFailures.TryGetValue(key, out var at) && DateTimeOffset.UtcNow - at < TimeSpan.FromHours(6)) return;
        providerFailures[key] = DateTimeOffset.UtcNow;
        // When the log passes 128 KB it is moved to `.previous`, replacing any older copy, so at
        // most two files are kept.
        try { var file = Path.Combine(root, "provider-health.jsonl"); Directory.CreateDirectory(root); if (File.Exists(file) && new FileInfo(file).Length > 128 * 1024) File.Move(file, file + ".previous", true);
            File.AppendAllText(file, JsonSerializer.Serialize(new { at = DateTimeOffset.UtcNow, provider = account.RouteId ?? account.Provider, httpStatus, revision = providerDirectory.Revision, app = "0.962.0" }) + Environment.NewLine); }
        catch { }
        // Shows the message only if the failing mailbox is the one on screen. The report and the
        // directory refresh run for any mailbox, without waiting.
        if (selected?.Id == account.Id) status.Text = $"This provider page is missing ({httpStatus}). The preview recorded a diagnostic. Try Inbox again after a provider-directory update, or contact support.";
        _ = SendProviderHealthAsync(account.RouteId ?? account.Provider, httpStatus);
        _ = RefreshProviderDirectoryAsync();
    }
    /// <summary>
    /// Edits a custom mailbox's addresses. On save it closes both this dialog and the owner window.
    /// </summary>
    void EditOtherAddress(WebAccount account, Window owner)
    {
        var (dialog, panel) = PortableDialog(owner, "Edit webmail address");
        panel.Children.Add(BackupTransferView.Label("Webmail URL", 14, "#091C50", true));
        var url = new TextBox { Text = account.WebmailUrl, Margin = new Thickness(0,8,0,12), Padding = new Thickness(8) };
        panel.Children.Add(url);
        panel.Children.Add(BackupTransferView.Label("Approved sign-in origin", 14, "#091C50", true));
        var origin = new TextBox { Text = account.LoginOrigin, Margin = new Thickness(0,8,0,12), Padding = new Thickness(8) };
        panel.Children.Add(origin);
        panel.Children.Add(BackupTransferView.Label("Changes apply next time you select Inbox or restart. Editing the address turns off managed URL updates for this mailbox. Changing the sign-in origin removes the old saved password; save it again for the new origin after verifying the website.", 13, "#637CAB", false));
        var message = BackupTransferView.Label("", 13, "#B42E49", false); panel.Children.Add(message);
        var save = ShellVisuals.Action("Save addresses", "check-circle", true); panel.Children.Add(save);
        save.Click += (_, _) =>
        {
            var webmail = (url.Text ?? "").Trim(); var nextOrigin = (origin.Text ?? "").Trim().TrimEnd('/');
            if (!ProviderDirectory.ValidOther(webmail, nextOrigin)) { message.Text = "Use public HTTPS addresses without query strings; the sign-in origin must contain only the host."; return; }
            // Asks for confirmation only when the origin changes. Saying No leaves the dialog open
            // with nothing saved.
            if (nextOrigin != account.LoginOrigin && MessageBox.Show(dialog, $"Trust {nextOrigin} for manual password filling? The previous saved password will be removed.", "Confirm new sign-in origin", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            // Starts from the current list entry, not the passed-in copy. Clearing `RouteId`
            // detaches the mailbox from directory-managed addresses.
            var current = accounts.First(c => c.Id == account.Id); var changed = current with { WebmailUrl = webmail, LoginOrigin = nextOrigin, RouteId = null };
            // A new origin deletes the stored manual-login password, so a password saved for one
            // site is never filled into another.
            if (nextOrigin != current.LoginOrigin) store.Delete("manual-login:" + account.Id.ToString("N"));
            catalog.CommitLists(accountState, accounts.Select(m => m.Id == account.Id ? changed : m), accountState.PendingRemoval, selected?.Id);
            if (selected?.Id == account.Id) selected = changed; RefreshSignInTools(); dialog.Close(); owner.Close();
        };
        dialog.ShowDialog();
    }
    /// <summary>
    /// Decides whether a URL belongs to the mailbox's provider. Built-in providers use
    /// `BrowserPolicy`. Custom mailboxes use their own addresses, taken from the latest list entry
    /// when there is one.
    /// </summary>
    bool AccountProvider(WebAccount account, string? value)
    {
        var current = accounts.FirstOrDefault(a => a.Id == account.Id) ?? account;
        if (current.Provider != "Other") return BrowserPolicy.IsProviderPage(value);
        if (!BrowserPolicy.IsHttps(value)) return false;
        var uri = new Uri(value!);
        return uri.IsDefaultPort && (uri.GetLeftPart(UriPartial.Authority) == current.LoginOrigin || uri.Host == new Uri(Home(current)).Host);
    }
    bool AccountMail(WebAccount account, string? value) =>
        account.Provider == "Other" ? AccountProvider(account, value) : BrowserPolicy.IsMail(value);
    /// <summary>
    /// True for a web link clicked from a mail page that points outside the provider. These links
    /// open in a separate external tab.
    /// </summary>
    bool AccountExternal(WebAccount account, string source, string target) =>
        AccountMail(account, source) && BrowserPolicy.IsWebLink(target) && !AccountProvider(account, target);
    /// <summary>
    /// Drops a captured password 10 minutes after capture. The timestamp check ensures an old timer
    /// never removes a newer candidate captured later for the same mailbox.
    /// </summary>
    async Task ExpirePasswordCandidate(Guid id, DateTimeOffset at)
    {
        await Task.Delay(TimeSpan.FromMinutes(10));
        if (pendingPasswords.TryGetValue(id, out var candidate) && candidate.At == at) pendingPasswords.Remove(id);
    }
    /// <summary>
    /// The handlers are attached before the capture script is added, so no message from the first
    /// document is missed.
    /// </summary>
    async Task ConfigurePasswordCapture(CoreWebView2 core, WebAccount account)
    {
        core.WebMessageReceived += (_, args) =>
        {
            JsonElement m;
            // Messages that are not strings or not valid JSON are ignored. The root is cloned so
            // it stays usable after the document is disposed.
            try { using var document = JsonDocument.Parse(args.TryGetWebMessageAsString() ?? ""); m = document.RootElement.Clone(); } catch { return; }
            var welcome = m.TryGetProperty("welcome", out var invitedProperty) && invitedProperty.ValueKind == JsonValueKind.True;
            var source = m.TryGetProperty("source", out var sourceProperty) && sourceProperty.ValueKind == JsonValueKind.String ? sourceProperty.GetString() : null;
            // Each message is exactly one kind: nav, ended, proxyOpen, or otherwise a credential.
            // Each of the first three returns after handling.
            if (m.TryGetProperty("nav", out var navProperty))
            {
                // The clicked link is the message's nav value; args.Uri is the page that sent it.
                var target = navProperty.ValueKind == JsonValueKind.String ? navProperty.GetString() : null;
                if (target is null || !AccountExternal(account, source ?? core.Source, target)) return;
                AddTrustedExternalTab(target, account);
                return;
            }
            if (m.TryGetProperty("ended", out _))
            {
                // A sign-in that ended without capture clears the pending candidate, unless the
                // message came from outside the mail pages or is marked welcome.
                if (!AccountMail(account, source) || welcome) return;
                pendingPasswords.Remove(account.Id); status.Text = "Sign-in was not captured. Check security prompts and retry.";
                return;
            }
            if (m.TryGetProperty("proxyOpen", out _))
            {
                if (!AccountMail(account, source)) return;
                if (welcome) status.Text = $"Sign in to your {account.Email} mailbox. Your query stays in your browser; no account session has started.";
                return;
            }
            // A credential is accepted only when its reported origin normalizes to the mailbox's
            // login origin and the page it came from is a trusted login site.
            if (!LoginPolicy.TryNormalize(m.TryGetProperty("origin", out var origin) ? origin.GetString() : null, out var siteOrigin)
                || siteOrigin != new Uri(account.LoginOrigin).GetLeftPart(UriPartial.Authority)
                || !account.IsTrustedLoginSite(source)) return;
            var username = m.TryGetProperty("username", out var user) ? user.GetString() : null;
            var password = m.TryGetProperty("password", out var pass) ? pass.GetString() : null;
            // A rejected credential clears the candidate. An empty form fails quietly, and other
            // reasons appear in the status bar.
            if (!LoginPolicy.TryCreate(siteOrigin, username, password, out var login, out var reason))
            { pendingPasswords.Remove(account.Id); if (reason != "empty") status.Text = reason!; return; }
            // Keeps the candidate for 10 minutes, keyed by mailbox, so a newer capture replaces an
            // older one.
            var at = DateTimeOffset.UtcNow; pendingPasswords[account.Id] = (login, at); _ = ExpirePasswordCandidate(account.Id, at);
            var current = store.Read(StateKey) is not null && account.LoginOrigin == siteOrigin;
            // If the same username and password are already saved for this origin, no prompt
            // appears and the candidate is dropped.
            if (current && account.Login?.PasswordEquals(password) == true && (account.Login.Username ?? "") == (username ?? "")) { pendingPasswords.Remove(account.Id); return; }
            // Shows the dialog without blocking, and only in the taskbar when the shell window is
            // active.
            var prompt = CreateSavePasswordDialog(account, login, current); prompt.ShowInTaskbar = IsActive; prompt.Show();
        };
        core.NavigationStarting += (_, args) =>
        {
            var target = Uri.TryCreate(args.Uri, UriKind.Absolute, out var u) ? u.GetLeftPart(UriPartial.Authority) : args.Uri;
            // `hold` is true for blob download URLs of the Mailfence route when earlier download
            // sources are recorded for this browser process. `samePage` also requires the current
            // page to equal the last recorded source.
            var hold = account.RouteId == "Mailfence" && args.Uri.StartsWith("blob:https://b.mailfence.com/", StringComparison.OrdinalIgnoreCase) && pendingDownloads.TryGetValue(core.ProcessId, out var previous) && previous.Length > 0;
            var samePage = hold && pendingDownloads.TryGetValue(core.ProcessId, out var last) && core.Source.Equals(last[^1], StringComparison.OrdinalIgnoreCase);
            // Leaving the trusted login site discards the captured password, except during a held
            // download.
            if (!hold && !account.IsTrustedLoginSite(target)) pendingPasswords.Remove(account.Id);
            // When the login origin is the webmail authority itself, non-HTTPS web links are
            // cancelled and opened as external tabs, unless this is a held download from the same
            // page.
            if (account.LoginOrigin == new Uri(account.WebmailUrl).GetLeftPart(UriPartial.Authority)
                && !BrowserPolicy.IsHttps(args.Uri) && BrowserPolicy.IsWebLink(args.Uri) && !samePage)
            { args.Cancel = true; AddTrustedExternalTab(args.Uri, account); return; }
            // For built-in providers, any web link outside the provider's pages is cancelled here
            // and opened as an external tab.
            if (!(account.Provider == "Other") && BrowserPolicy.IsWebLink(args.Uri) && !AccountProvider(account, args.Uri))
            { args.Cancel = true; AddTrustedExternalTab(args.Uri, account); return; }
            // Going to another service host clears the process's recorded download sources, ending
            // any hold.
            if (Uri.TryCreate(args.Uri, UriKind.Absolute, out var next) && !LoginPolicy.SameServiceHost(account.Provider, next.Host))
                pendingDownloads.Remove(core.ProcessId);
        };
        // The script is added for each new document and run again after each navigation completes,
        // so pages that were already loaded also get the capture hooks.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(PasswordCapturePolicy.ScriptFor(account));
        core.NavigationCompleted += (_, _) => _ = core.ExecuteScriptAsync(PasswordCapturePolicy.ScriptFor(account));
    }
    /// <summary>
    /// Returns the dialog without showing it. The caller decides how it is shown.
    /// </summary>
    Window CreateSavePasswordDialog(WebAccount current, SavedLogin login, bool updating)
    {
        var (dialog, panel) = PortableDialog(this, updating ? "Update saved password?" : "Save password?");
        panel.Children.Add(BackupTransferView.Label("Save the password you just used for " + current.Email + "?", 20, "#091C50", true));
        var detail = BackupTransferView.Label("It will be encrypted on this computer and included when you transfer this mailbox. Only save it if your sign-in succeeded.", 14, "#637CAB", false); detail.Margin = new Thickness(0,12,0,24); panel.Children.Add(detail);
        var save = ShellVisuals.Action(updating ? "Update password" : "Save password", "lock", true); panel.Children.Add(save);
        var skip = ShellVisuals.Action("Not now", "x", false); skip.Margin = new Thickness(0,12,0,0); panel.Children.Add(skip);
        skip.Click += (_, _) => dialog.Close();
        var failure = BackupTransferView.Label("", 14, "#B42318", false); failure.Margin = new Thickness(0,16,0,0); panel.Children.Add(failure);
        // A failed save keeps the dialog open and shows a diagnostic reference returned by
        // `StorageDiagnostics.Record`, so the user can retry.
        save.Click += (_, _) =>
        {
            try
            {
                SaveAppLogin(current, login); dialog.Close();
            }
            catch (Exception exception) { failure.Text = "Password was not saved. Please retry. Reference: " + StorageDiagnostics.Record(exception); }
        };
        return dialog;
    }
    /// <summary>
    /// Returns null when nothing is stored under `ManagerKey`. A stored record that deserializes to
    /// null throws instead of being treated as absent.
    /// </summary>
    PasswordManagerLock? ManagerState()
    {
        var bytes = store.Read(ManagerKey);
        return bytes is null ? null : JsonSerializer.Deserialize<PasswordManagerLock>(bytes) ?? throw new InvalidOperationException("Invalid password manager lock.");
    }
}
