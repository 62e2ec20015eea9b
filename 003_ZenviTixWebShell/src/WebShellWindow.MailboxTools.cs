/*
 * Checks restored cloud snapshots, manages the download folder of the WebView2 profiles, and shows
 * an activation or update gate over the mailbox views when access lapses. It also lets users drag
 * mailbox buttons to reorder them, add and edit mailboxes with custom addresses, and keeps a
 * provider directory and failure diagnostics up to date. The reorder, add and edit paths commit
 * the account list through catalog.CommitLists, and the reorder and add paths then redraw with
 * RenderRail, so the shared accounts, selected and views state stay in step. Problems are reported
 * through the status text or an error label in the dialog, and several file and network steps
 * swallow their errors so the open mailboxes stay usable.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZenviTix.Infrastructure;
using ZenviTix.Licensing;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
namespace ZenviTix.WebShell;

public sealed partial class WebShellWindow : Window
{
    /// <summary>
    /// Rejects the whole snapshot by throwing InvalidOperationException, so callers must run it
    /// before applying any part. The container check needs version exactly 1, at most 100
    /// mailboxes, preferences present, no null entries and no repeated Id. For example, three
    /// entries where two share an Id give 2 distinct Ids against a count of 3, and the snapshot is
    /// rejected.
    /// </summary>
    private static void ValidateCloudSnapshot(CloudSnapshot snapshot)
    {
        if (snapshot.Version != 1 || snapshot.Mailboxes is null || snapshot.Mailboxes.Count > 100 || snapshot.Preferences is null ||
            snapshot.Mailboxes.Any(a => a is null) || snapshot.Mailboxes.Select(a => a.Id).Distinct().Count() != snapshot.Mailboxes.Count)
        {
            throw new InvalidOperationException("Unsupported backup.");
        }
        // Checks each mailbox: a non-empty Id and a known provider. The name is required and
        // limited to 200 characters, the custom name to 200 and the email to 254. A saved login is
        // accepted only if its origin is allowed for that provider and it has a username of up to
        // 254 characters and a password of up to 4096.
        foreach (var account in snapshot.Mailboxes)
        {
            if (account is null || account.Id == Guid.Empty || !BrowserPolicy.IsProvider(account.Provider) || account.Name is null || account.Name.Length > 200 ||
                account.CustomName?.Length > 200 || (account.Email?.Length > 254) ||
                (account.Login is not null && (!LoginPolicy.IsAllowed(account.Provider, account.Login.Origin) ||
                 account.Login.Username is null || account.Login.Password is null || account.Login.Username.Length > 254 || account.Login.Password.Length > 4096)))
            {
                throw new InvalidOperationException("Invalid mailbox in backup.");
            }
        }
    }

    /// <summary>
    /// Picks the folder in this order: the preference, then the default download path of the
    /// selected mailbox's WebView2 profile, then AppPaths.Downloads.
    /// </summary>
    private void OpenDownloadFolder()
    {
        try
        {
            var configured = preferences.DownloadFolder;
            if (string.IsNullOrWhiteSpace(configured) && selected is not null && views.TryGetValue(selected.Id, out var selectedView) && selectedView.CoreWebView2 is not null)
            {
                configured = selectedView.CoreWebView2.Profile.DefaultDownloadFolderPath;
            }
            var folder = string.IsNullOrWhiteSpace(configured) ? AppPaths.Downloads : configured;
            // A relative or missing path stops here with a hint, so GetFullPath below only ever
            // normalizes an absolute path that exists.
            if (!Path.IsPathFullyQualified(folder) || !Directory.Exists(folder)) { status.Text = "Download folder is unavailable. Choose another folder in Settings."; return; }
            // With UseShellExecute off and the path passed through ArgumentList, Explorer is
            // started from the Windows folder and gets the folder as one argument, not as a shell
            // command line.
            Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe")) { UseShellExecute = false, ArgumentList = { Path.GetFullPath(folder) } });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception or ArgumentException or InvalidOperationException or COMException)
        {
            // Errors from starting the process or from the WebView2 COM profile become a status
            // message instead of escaping the UI handler.
            status.Text = "Windows could not open the download folder. Check the folder in Settings.";
        }
    }

    /// <summary>
    /// A blank preference leaves the profile's own default in place, and a folder that no longer
    /// exists is reported instead of applied.
    /// </summary>
    private void ApplyDownloadFolder(CoreWebView2 core)
    {
        if (string.IsNullOrWhiteSpace(preferences.DownloadFolder)) return;
        if (!Directory.Exists(preferences.DownloadFolder))
        {
            status.Text = "Download folder is unavailable. Choose another folder in Settings.";
            return;
        }
        try
        {
            core.Profile.DefaultDownloadFolderPath = preferences.DownloadFolder;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or COMException or InvalidOperationException)
        {
            status.Text = "The download folder could not be applied. Your mailbox is still available; choose another folder in Settings.";
        }
    }

    /// <summary>
    /// Setting isolatedNotice stops ApplyEntitlementState from replacing this warning with the
    /// subscription label. The gating logic itself still runs as usual.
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
    /// Does nothing until subscription is set. Access is active only with a current subscription
    /// and no required update, and the add button follows that flag.
    /// </summary>
    private void ApplyEntitlementState()
    {
        if (subscription is null) return;
        if (!isolatedNotice) entitlementButton.Content = subscription.StatusLabel;
        var active = subscription.Current is not null && requiredUpdateVersion is null;
        add.IsEnabled = active;
        if (!active)
        {
            // Hides every viewport child and records each visible popup, so that regaining access
            // shows exactly those popups again.
            foreach (UIElement child in viewport.Children) child.Visibility = Visibility.Hidden;
            foreach (var popup in popups.Where(p => p.IsVisible).ToArray()) { subscriptionHiddenPopups.Add(popup); popup.Hide(); }
            // Built again each time access is lost, so the title, text and button label follow requiredUpdateVersion.
            if (entitlementGate is not null) { viewport.Children.Remove(entitlementGate); entitlementGate = null; }
            if (entitlementGate is null)
            {
                // The action button must stay the third child of this panel, because the Click
                // wiring below reaches it through Children[2].
                entitlementGate = new Border
                {
                    Background = ShellVisuals.Brush("#F4F8FC"),
                    Padding = new Thickness(35),
                    Child = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 520, Children =
                    {
                        ShellVisuals.Text(requiredUpdateVersion is null ? "Activate to continue" : "Update required", 24, "#102345", true),
                        new TextBlock { Text = requiredUpdateVersion is null ? "Your trial or offline access has ended. Enter a subscription license key to resume. Inboxes, saved logins and open pages stay on this computer." : "Install ZendaZa " + requiredUpdateVersion + " or newer to continue. Your inboxes, saved logins and open pages are preserved.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,16,0,20) },
                        ShellVisuals.Action(requiredUpdateVersion is null ? "Trial / subscription" : "Download update", "key", false)
                    } }
                };
                ((Button)((StackPanel)entitlementGate.Child).Children[2]).Click += (_, _) =>
                {
                    // requiredUpdateVersion is read at click time, and it matches the text because
                    // the gate is rebuilt each time access is lost.
                    if (requiredUpdateVersion is not null) OpenUpdates();
                    else ShowSubscription();
                };
                viewport.Children.Add(entitlementGate);
            }
            entitlementGate.Visibility = Visibility.Visible;
        }
        else
        {
            // Only the selected mailbox's view is shown again. The other views keep the Hidden
            // state they got when access was lost.
            if (entitlementGate is not null) entitlementGate.Visibility = Visibility.Collapsed;
            if (selected is not null && views.TryGetValue(selected.Id, out var mailbox)) mailbox.Visibility = Visibility.Visible;
            // Iterates over a copy and re-shows a popup only if it is still in popups, so one
            // closed while access was lost is not brought back.
            foreach (var popup in subscriptionHiddenPopups.ToArray())
                if (popups.Contains(popup)) popup.Show();
            subscriptionHiddenPopups.Clear();
            // If startup mailboxes were due but nothing got selected and no opening run is in
            // progress, a run is queued on the dispatcher instead of being awaited inside this
            // synchronous method.
            if (startupOpened && selected is null && !openingStartupMailboxes)
                _ = Dispatcher.InvokeAsync(async () => await OpenStartupMailboxesAsync());
        }
    }

    /// <summary>
    /// Wraps the button content in a Grid with a 3-pixel marker line. A press-and-move starts a
    /// drag that carries the account Id as text, and a drop reorders accounts around this button.
    /// </summary>
    private void EnableMailboxDrag(Button button, WebAccount account)
    {
        var content = (UIElement?)button.Content;
        var grid = new Grid();
        button.Content = grid;
        grid.Children.Add(content!);
        var marker = new Border { Height = 3, Background = Brushes.DeepSkyBlue, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        grid.Children.Add(marker);
        button.AllowDrop = true;
        // Each button captures its own pressedAt. It is cleared on release and when a drag starts,
        // so one press cannot start two drags.
        Point? pressedAt = null;
        button.PreviewMouseLeftButtonDown += (_, e) => pressedAt = e.GetPosition(null);
        button.PreviewMouseLeftButtonUp += (_, _) => pressedAt = null;
        button.PreviewMouseMove += (_, e) =>
        {
            if (pressedAt is null || e.LeftButton != MouseButtonState.Pressed) return;
            var point = e.GetPosition(null);
            // A drag starts only once movement reaches the system minimum on at least one axis.
            // For example, with minimums of 4, a move of 3 right and 2 down is still treated as a
            // click.
            if (Math.Abs(point.X - pressedAt.Value.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(point.Y - pressedAt.Value.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            pressedAt = null;
            DragDrop.DoDragDrop(button, account.Id.ToString(), DragDropEffects.Move);
        };
        // The marker goes to the top edge (margin -2) when the pointer is in the upper half,
        // otherwise to the bottom edge (height minus 2). On a 40-pixel button a pointer at Y 25
        // puts it at 38.
        button.DragOver += (_, e) => { marker.Margin = new Thickness(0, e.GetPosition(grid).Y < button.ActualHeight / 2 ? -2 : button.ActualHeight - 2, 0, 0); marker.Visibility = Visibility.Visible; e.Effects = DragDropEffects.Move; e.Handled = true; };
        button.DragLeave += (_, _) => marker.Visibility = Visibility.Collapsed;
        button.Drop += (_, e) =>
        {
            marker.Visibility = Visibility.Collapsed;
            // Ignores data that is not a Guid string, and ignores a button dropped onto itself.
            if (e.Data.GetData(DataFormats.Text) is not string saved || !Guid.TryParse(saved, out var dragged) || dragged == account.Id) return;
            // Uses the same half-height rule as the marker: a Y at or past the middle inserts the
            // dragged mailbox after this one.
            var after = e.GetPosition(grid).Y >= button.ActualHeight / 2;
            var moved = accounts.FirstOrDefault(item => item.Id == dragged); if (moved is null) return;
            // Commits the new order with the pending removals and the selection unchanged, then
            // redraws the rail so the buttons match.
            var listed = MailboxOrdering.Insert(accounts, dragged, account.Id, after);
            catalog.CommitLists(accountState, listed, accountState.PendingRemoval, selected?.Id);
            RenderRail();
            status.Text = moved.Name + " moved. Launch order saved.";
        };
    }

    /// <summary>
    /// Opens a modal form for a mailbox with custom addresses. A routeId selects a preset with
    /// fixed mailbox and login addresses, and null shows the URL and origin fields. The Click
    /// handler validates the input and sets created; a mailbox is added only when the dialog
    /// returns true and created is set.
    /// </summary>
    private async Task AddOtherMailboxAsync(string? routeId = null)
    {
        var title = routeId == "Zoho" ? "Zoho (US)" : routeId == "GoDaddyTitan" ? "GoDaddy Titan" : "Other Webmail";
        var (dialog, panel) = PortableDialog(this, "Add " + title + " · Preview");
        TextBox Field(string label, string value = "")
        {
            panel.Children.Add(BackupTransferView.Label(label, 14, "#091C50", true));
            var box = new TextBox { Text = value, Margin = new Thickness(0,8,0,12), Padding = new Thickness(8) };
            panel.Children.Add(box);
            return box;
        }
        // Two mailboxes are duplicates when provider, webmail URL and lowercased email all match;
        // a null email leaves the key ending in the separator.
        static string Key(WebAccount item) => item.Provider + "|" + item.WebmailUrl + "|" + item.Email?.ToLowerInvariant();
        panel.Children.Add(BackupTransferView.Label("Your mailbox, in its own saved place", 22, "#091C50", true));
        panel.Children.Add(BackupTransferView.Label("Sessions are kept when the provider allows. If it asks you to sign in again, use Fill Email and Fill Password. MFA may still be required.", 14, "#637CAB", false));
        var email = Field("Email address", ""); var name = Field("Mailbox name (optional)", "");
        var defaultUrl = routeId == "Zoho" ? "https://mail.zoho.com/zm/" : routeId == "GoDaddyTitan" ? "https://email.godaddy.com/" : "";
        var defaultOrigin = routeId == "Zoho" ? "https://accounts.zoho.com" : routeId == "GoDaddyTitan" ? "https://email.godaddy.com" : "";
        // For a preset route these boxes are never shown; they only carry the preset addresses
        // into validation and the new account.
        var url = new TextBox { Text = defaultUrl }; var origin = new TextBox { Text = defaultOrigin };
        if (routeId is null)
        {
            url = Field("Mailbox website address (URL)", ""); origin = Field("Login website address — NOT your password", "");
            panel.Children.Add(BackupTransferView.Label("Enter website addresses here, never your password. Example: https://mail.example.com and https://login.example.com. Use the inbox address, not an account-registration link.", 13, "#637CAB", false));
        }
        panel.Children.Add(BackupTransferView.Label("Add the mailbox, then sign in on your provider's website. No password is needed in this form.", 13, "#637CAB", false));
        if (routeId == "Zoho") panel.Children.Add(BackupTransferView.Label("For Zoho accounts outside the US region, use Other with your regional mailbox and login addresses.", 13, "#637CAB", false));
        if (routeId == "GoDaddyTitan") panel.Children.Add(BackupTransferView.Label("For GoDaddy Microsoft 365 mailboxes, choose Microsoft 365 instead.", 13, "#637CAB", false));
        var error = BackupTransferView.Label("", 13, "#B42E49", false); panel.Children.Add(error);
        var save = ShellVisuals.Action("Add mailbox", "plus", true); panel.Children.Add(save);
        WebAccount? created = null;
        save.Click += (_, _) =>
        {
            // Null text becomes a space that Trim reduces to empty. Trailing slashes are removed
            // from the origin so it compares as a bare scheme and host.
            var mailbox = (url.Text ?? " ").Trim(); var domain = (origin.Text ?? " ").Trim().TrimEnd('/');
            var mail = (email.Text ?? " ").Trim(); var label = (name.Text ?? " ").Trim();
            // Limits the URL to 2048 characters, the origin to 255, the email to 254 and the name
            // to 200. Control characters are rejected in the email only.
            if (mailbox.Length > 2048 || domain.Length > 255 || mail.Length > 254 || mail.Any(char.IsControl) || label.Length > 200)
            { error.Text = "Please use shorter, single-line mailbox details."; return; }
            // The custom form and the first preset check the address pair here; the second
            // preset's fixed addresses skip this check.
            if ((routeId is null || routeId == "Zoho") && !ProviderDirectory.ValidOther(mailbox, domain))
            {
                if (string.IsNullOrWhiteSpace(email.Text)) error.Text = "Enter the email address first.";
                else if (!new System.ComponentModel.DataAnnotations.EmailAddressAttribute().IsValid(email.Text.Trim())) error.Text = "Enter a valid email address.";
                else error.Text = "Use public HTTPS addresses without query strings; the sign-in origin must contain only the host.";
                return;
            }
            // Needs either a name or an email. A given email must equal, in lowercase, what
            // AccountIdentity.EmailFromLabel returns for it.
            if (string.IsNullOrWhiteSpace(name.Text) && mail.Length == 0 || mail.Length > 0 && AccountIdentity.EmailFromLabel(mail) != mail.ToLowerInvariant())
            { error.Text = mail.Length == 0 ? "Enter the email address first." : "Enter a valid email address."; return; }
            // With no name, the display name is the address parsed by MailAddress, and a blank
            // email is stored as null. The provider is always "Other", and routeId is kept.
            var account = new WebAccount(Guid.NewGuid(), string.IsNullOrWhiteSpace(name.Text) ? new System.Net.Mail.MailAddress(email.Text!.Trim()).Address : name.Text!.Trim(), "Other", string.IsNullOrWhiteSpace(email.Text) ? null : email.Text.Trim(), null, null, null, null, null, null, PlaceholderPalette.Next(accounts), mailbox, domain, routeId);
            created = ProviderDirectory.ValidAccount(account) ? account : null;
            // If full account validation fails, the message is chosen by re-checking, in order, an
            // empty email, the email format and the address pair.
            if (created is null) { if (string.IsNullOrWhiteSpace(email.Text)) error.Text = "Enter the email address first."; else if (!new System.ComponentModel.DataAnnotations.EmailAddressAttribute().IsValid(email.Text.Trim())) error.Text = "Enter a valid email address."; else if (!ProviderDirectory.ValidOther(url.Text ?? "", origin.Text ?? "")) error.Text = "Use public HTTPS addresses without query strings; the sign-in origin must contain only the host."; else error.Text = "Check the mailbox details."; return; }
            // A duplicate clears created and returns without a dialog result, so the form stays
            // open and shows the error.
            if (accounts.Any(item => Key(item) == Key(created)))
            { error.Text = "This mailbox is already in your list."; created = null; return; }
            dialog.DialogResult = true;
        };
        if (dialog.ShowDialog() == true && created is not null)
        {
            // A match found here selects the existing mailbox instead of adding a second copy.
            var existing = accounts.FirstOrDefault(item => Key(item) == Key(created));
            if (existing is not null) await SelectAsync(existing);
            else
            {
                // The new mailbox is appended and committed as the selection before the rail
                // redraws and its view opens.
                catalog.CommitLists(accountState, accounts.Append(created), accountState.PendingRemoval, created.Id);
                RenderRail(); await SelectAsync(created);
            }
        }
    }

    /// <summary>
    /// Applies the cached directory first, and only if the file is at most 32 KB, then fetches the
    /// remote one. A fetch that Apply accepts is written to a .tmp file and moved over the cache,
    /// so a partial write never replaces it. Errors in either step are swallowed.
    /// </summary>
    private async Task RefreshProviderDirectoryAsync()
    {
        var cache = Path.Combine(root, "provider-directory.json");
        var now = DateTimeOffset.UtcNow; var client = InstalledVersion;
        try
        {
            if (File.Exists(cache) && new FileInfo(cache).Length <= 32 * 1024)
                providerDirectory.Apply(JsonSerializer.Deserialize<ProviderManifest>(File.ReadAllText(cache)), now, client);
        }
        catch { }
        try
        {
            var fetched = await ProviderDirectory.FetchAsync(new Uri("https://zendaza.example/preview/providers-v1.json"));
            if (fetched is not null && providerDirectory.Apply(fetched, now, client))
            {
                Directory.CreateDirectory(root);
                var next = cache + ".tmp"; File.WriteAllText(next, JsonSerializer.Serialize(fetched)); File.Move(next, cache, true);
            }
        }
        catch { }
        // The warning is skipped once the window is closing, so a late fetch does not touch the
        // status text.
        if (!closing && providerDirectory.UpdateRequired)
            status.Text = "A provider needs a newer Webmail Preview. Contact support for the preview update; your other mailboxes remain available.";
    }

    private async Task SendProviderHealthAsync(string provider, int statusCode)
    {
        try
        {
            // Redirects are not followed and the post gives up after 5 seconds. The response is
            // disposed without being read, and any error is swallowed.
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(5) };
            using var content = new StringContent(JsonSerializer.Serialize(new { provider, statusCode, providerRevision = providerDirectory.Revision, appVersion = "0.962.0" }), Encoding.UTF8, "application/json");
            using var ignored = await http.PostAsync("https://zendaza.example/api/preview/provider-health", content);
        }
        catch { }
    }

    private void RecordProviderFailure(WebAccount account, string source, int httpStatus)
    {
        // Only 404 and 410 responses from an absolute URL count. The URL must be on the provider's
        // home host or at exactly its login origin.
        if (httpStatus is not (404 or 410) || !Uri.TryCreate(source, UriKind.Absolute, out var uri)) return;
        var provider = new Uri(providerDirectory.Home(account));
        if (uri.Host != provider.Host && uri.GetLeftPart(UriPartial.Authority) != ProviderDirectory.LoginFor(account)) return;
        var key = account.Provider + ":" + httpStatus;
        // Keeps one entry per provider and status, throttled in memory to once per 6 hours. A
        // second 404 after 5 hours is dropped; one after 6 hours is recorded.
        if (providerFailures.TryGetValue(key, out var when) && DateTimeOffset.UtcNow - when < TimeSpan.FromHours(6)) return;
        providerFailures[key] = DateTimeOffset.UtcNow;
        try
        {
            var file = Path.Combine(root, "provider-health.jsonl");
            Directory.CreateDirectory(root);
            // Once the log passes 128 KB it is moved to a single .previous file, which the next
            // move overwrites.
            if (File.Exists(file) && new FileInfo(file).Length > 128 * 1024) File.Move(file, file + ".previous", true);
            File.AppendAllText(file, JsonSerializer.Serialize(new { at = DateTimeOffset.UtcNow, provider = account.RouteId ?? account.Provider, httpStatus, providerRevision = providerDirectory.Revision, appVersion = "0.962.0" }) + Environment.NewLine);
        }
        catch { }
        // Only the selected mailbox shows this message; failures of other mailboxes are still
        // logged and reported.
        if (selected?.Id == account.Id) status.Text = "This provider page is missing (" + httpStatus + "). The preview recorded a diagnostic. Try Inbox again after a provider-directory update, or contact support.";
        // Both follow-ups start without being awaited. SendProviderHealthAsync catches its own
        // errors.
        _ = SendProviderHealthAsync(account.RouteId ?? account.Provider, httpStatus);
        _ = RefreshProviderDirectoryAsync();
    }

    /// <summary>
    /// Edits the webmail URL and login origin of a custom mailbox. Saving clears RouteId and closes
    /// both this dialog and its owner window.
    /// </summary>
    private void EditOtherAddress(WebAccount account, Window owner)
    {
        var (dialog, panel) = PortableDialog(owner,"Edit webmail address");
        panel.Children.Add(BackupTransferView.Label("Webmail URL", 14, "#091C50", true)); var url = new TextBox { Text = account.WebmailUrl, Margin = new Thickness(0,8,0,12), Padding = new Thickness(8) }; panel.Children.Add(url);
        panel.Children.Add(BackupTransferView.Label("Approved sign-in origin", 14, "#091C50", true)); var origin = new TextBox { Text = account.LoginOrigin, Margin = new Thickness(0,8,0,12), Padding = new Thickness(8) }; panel.Children.Add(origin);
        panel.Children.Add(BackupTransferView.Label("Changes apply next time you select Inbox or restart. Editing the address turns off managed URL updates for this mailbox. Changing the sign-in origin removes the old saved password; save it again for the new origin after verifying the website.", 13, "#637CAB", false));
        var message = BackupTransferView.Label("", 13, "#B42E49", false); panel.Children.Add(message);
        var save = ShellVisuals.Action("Save addresses", "check-circle", true); panel.Children.Add(save);
        save.Click += (_, _) =>
        {
            var address = (url.Text ?? " ").Trim(); var trusted = (origin.Text ?? " ").Trim().TrimEnd('/');
            if (!ProviderDirectory.ValidOther(address, trusted))
            { message.Text = "Use public HTTPS addresses without query strings; the sign-in origin must contain only the host."; return; }
            // A changed origin needs confirmation. Declining leaves the dialog open and nothing is
            // saved.
            if (trusted != account.LoginOrigin && MessageBox.Show(dialog, "Trust " + trusted + " for manual password filling? The previous saved password will be removed.", "Confirm new sign-in origin", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            // Works from the current stored copy of the account, not the one passed in. The saved
            // manual login is deleted when the origin changes, because that password was kept for
            // the old origin.
            var old = accounts.First(c => c.Id == account.Id);
            var changed = old with { WebmailUrl = address, LoginOrigin = trusted, RouteId = null };
            if (trusted != old.LoginOrigin) store.Delete("manual-login:" + account.Id.ToString("N"));
            catalog.CommitLists(accountState, accounts.Select(m => m.Id == account.Id ? changed : m), accountState.PendingRemoval, selected?.Id);
            // selected is replaced as well, so later checks on the selected mailbox see the new
            // addresses.
            if (selected?.Id == account.Id) selected = changed;
            RefreshSignInTools();
            dialog.Close(); owner.Close();
        };
        dialog.ShowDialog();
    }

    private bool AccountProvider(WebAccount account, string value)
    {
        var latest = accounts.FirstOrDefault(a => a.Id == account.Id) ?? account;
        if (latest.Provider != "Other") return BrowserPolicy.IsProviderPage(value);
        if (!BrowserPolicy.IsHttps(value)) return false;
        var uri = new Uri(value);
        return uri.IsDefaultPort && (uri.GetLeftPart(UriPartial.Authority) == latest.LoginOrigin || uri.Host == new Uri(providerDirectory.Home(latest)).Host);
    }
    /// <summary>
    /// Custom mailboxes treat their provider pages as mail pages. AccountExternal then marks a web
    /// link from a mail page that leads outside those provider pages.
    /// </summary>
    private bool AccountMail(WebAccount account, string value) => account.Provider == "Other" ? AccountProvider(account, value) : BrowserPolicy.IsMail(value);
    private bool AccountExternal(WebAccount account, string source, string target) => AccountMail(account, source) && BrowserPolicy.IsWebLink(target) && !AccountProvider(account, target);
    /// <summary>
    /// Drops a captured password after 10 minutes unless a newer capture has replaced it; the
    /// CapturedAt match stops this timer from removing the newer one.
    /// </summary>
    private async Task ExpirePasswordCandidate(Guid id, DateTimeOffset at)
    {
        await Task.Delay(TimeSpan.FromMinutes(10));
        if (pendingPasswords.TryGetValue(id, out var candidate) && candidate.CapturedAt == at) pendingPasswords.Remove(id);
    }
    /// <summary>
    /// Builds the dialog without showing it, leaving that to the caller. A save error keeps it open
    /// with a reference from StorageDiagnostics.Record.
    /// </summary>
    private Window CreateSavePasswordDialog(WebAccount current, SavedLogin login, bool updating)
    {
        var (dialog, panel) = PortableDialog(this, updating ? "Update saved password?" : "Save password?");
        panel.Children.Add(BackupTransferView.Label("Save the password you just used for " + current.Email + "?", 20, "#091C50", true));
        var note = BackupTransferView.Label("It will be encrypted on this computer and included when you transfer this mailbox. Only save it if your sign-in succeeded.", 14, "#637CAB", false); note.Margin = new Thickness(0,12,0,24); panel.Children.Add(note);
        var save = ShellVisuals.Action(updating ? "Update password" : "Save password", "lock", true); panel.Children.Add(save);
        var no = ShellVisuals.Action("Not now", "x", false); no.Margin = new Thickness(0,12,0,0); panel.Children.Add(no);
        no.Click += (_, _) => dialog.Close();
        var failure = BackupTransferView.Label("", 14, "#B42318", false); failure.Margin = new Thickness(0,16,0,0); panel.Children.Add(failure);
        save.Click += (_, _) =>
        {
            try { SaveAppLogin(current, login); dialog.Close(); }
            catch (Exception exception) { failure.Text = "Password was not saved. Please retry. Reference: " + StorageDiagnostics.Record(exception); }
        };
        return dialog;
    }
    /// <summary>
    /// Returns null when no lock is stored, while stored data that deserializes to null throws, so
    /// a missing lock and an unreadable one are told apart.
    /// </summary>
    private PasswordManagerLock? ManagerState()
    {
        var data = store.Read(ManagerKey);
        return data is null ? null : JsonSerializer.Deserialize<PasswordManagerLock>(data) ?? throw new InvalidOperationException("Invalid password manager lock.");
    }
}
