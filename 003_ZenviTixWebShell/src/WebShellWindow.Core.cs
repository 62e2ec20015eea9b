using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Ellipse = System.Windows.Shapes.Ellipse;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;
using ZenviTix.Infrastructure;
using ZenviTix.Licensing;

namespace ZenviTix.WebShell;

/// <summary>
/// The window's start: it opens the encrypted store under the data folder, rolls back an interrupted
/// import, loads the mailboxes and preferences, builds the shell and wires the lifecycle handlers.
/// </summary>
public sealed partial class WebShellWindow : Window
{
    const string UpdateNoticeUrl = "https://updates.example/desktop/windows/release";

    public WebShellWindow(string dataRoot, SubscriptionClient? subscription)
    {
        root = dataRoot;
        store = new ProtectedStore(Path.Combine(root, "settings"));
        PortableSetupStore.Recover(store, root);
        catalog = new AccountCatalog(store);
        accountState = catalog.Load();
        accounts = accountState.Accounts;
        this.subscription = subscription;
        preferences = store.Read("preferences.v1") is { } saved ? JsonSerializer.Deserialize<ShellPreferences>(saved) ?? new ShellPreferences() : new ShellPreferences();
        views = []; popups = []; provisionalAccounts = [];
        rail = new StackPanel(); viewport = new Grid(); left = new DockPanel();
        status = new TextBlock(); brand = new TextBlock(); brandSubtitle = new TextBlock(); title = new TextBlock(); footerEmail = new TextBlock();
        footerImage = new Image { Width = 40, Height = 40, Margin = new Thickness(0, 0, 10, 0) };
        connectionDot = new Ellipse { Width = 10, Height = 10, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        add = new Button(); settingsButton = new Button(); entitlementButton = new Button();
        railBackdrop = new RailBackdrop(); railColumn = new ColumnDefinition(); footerRow = new RowDefinition();
        shellFooter = new Grid(); shellCaption = new Grid();
        sessionRecovery = new StackPanel { Visibility = Visibility.Collapsed }; sessionRecoveryProbe = new BrowserProbe();
        signInTools = new WrapPanel { Visibility = Visibility.Collapsed };
        identityTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        selectionSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        subscriptionTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
        cloudTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(20) };
        updateTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(12) };
        Icon = BrandArt.AppImage();
        Width = 1280; Height = 820; MinWidth = 900; MinHeight = 600;
        StartCloudAccount();
        BuildShell();
        ApplyPreferences();
        RefreshFooter();
        RefreshSignInTools();
        if (TransferFeatures.Enabled && accounts.Count == 0) AddTransferWelcome();
        var life = new WindowLifecycle { window = this, subscription = subscription };
        identityTimer.Tick += life.IdentityTimer_Tick;
        selectionSaveTimer.Tick += life.SelectionSaveTimer_Tick;
        subscriptionTimer.Tick += life.SubscriptionTimer_Tick;
        Closing += life.Window_Closing;
        PreviewKeyDown += life.Window_PreviewKeyDown;
        ContentRendered += life.OpenStartup;
        identityTimer.Start();
        if (subscription is not null) subscriptionTimer.Start();
    }

    /// <summary>Saves the mailbox list, the removals still pending and the selection.</summary>
    void Save() => catalog.CommitLists(accountState, accounts, accountState.PendingRemoval, selected?.Id);

    /// <summary>Reads each mailbox's unread count from its page title, e.g. "Inbox (3)", and badges the rail when one changes.</summary>
    Task RefreshUnreadAsync()
    {
        var changed = false;
        foreach (var (id, view) in views.ToArray())
        {
            if (closing || view.CoreWebView2 is not { } core || failedViews.Contains(id)) continue;
            try
            {
                if (!unreadProbes.TryGetValue(view, out var probe)) unreadProbes[view] = probe = new BrowserProbe();
                var title = probe.Read(core.Source, () => core.ExecuteScriptAsync("document.title"));
                if (title is null) continue;
                var match = Regex.Match(JsonSerializer.Deserialize<string>(title) ?? "", @"\((\d{1,6})\)");
                var count = match.Success && match.Groups[1].Value != "0" ? match.Groups[1].Value : null;
                if (websiteTitles.GetValueOrDefault(id) == count) continue;
                if (count is null) websiteTitles.Remove(id); else websiteTitles[id] = count;
                changed = true;
            }
            catch (Exception e) when (e is InvalidOperationException or System.Runtime.InteropServices.COMException or JsonException) { }
        }
        if (changed) RenderRail();
        return Task.CompletedTask;
    }

    /// <summary>The provider menu of the Add button.</summary>
    void ShowAddMenu(Button anchor)
    {
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Right };
        foreach (var (label, provider) in new[] { ("Gmail", "Google"), ("Microsoft 365 (work or school)", "MicrosoftWork"), ("Outlook.com / Hotmail", "MicrosoftPersonal"), ("Yahoo Mail", "Yahoo"), ("Other webmail…", "Other") })
        {
            var item = new MenuItem { Header = label };
            item.Click += async (_, _) => await AddMailboxAsync(provider);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    static Version InstalledVersion => typeof(WebShellWindow).Assembly.GetName().Version ?? new Version(0, 0, 0);

    void OpenUpdates() => OpenExternal("https://vendor.example/download/");

    void StartUpdateChecks()
    {
        updateTimer.Tick += async (_, _) => await CheckForUpdatesAsync(true);
        updateTimer.Start();
        _ = CheckForUpdatesAsync(true);
    }

    /// <summary>Fetches the signed release notice; a silent check only marks the button, a minimum version above this one locks the shell until updated.</summary>
    async Task CheckForUpdatesAsync(bool silent)
    {
        if (updateCheckRunning || closing) return;
        updateCheckRunning = true;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var signed = await http.GetFromJsonAsync<SignedLicense>(UpdateNoticeUrl);
            var notice = signed is null ? null : UpdateProtocol.Verify(signed, SubscriptionClient.VendorPublicKey, InstalledVersion, DateTimeOffset.UtcNow);
            updateAvailable = notice is not null;
            var result = new StateUpdate { startup = silent };
            var state = new UpdateState { installed = InstalledVersion };
            ApplyReleaseNotice(notice, ref result, ref state);
            ApplyShellTheme();
            if (notice is null) { if (!silent) MessageBox.Show(this, "InboxCabin " + InstalledVersion + " is up to date.", "Check for Updates"); return; }
            if (silent && notifiedVersion == notice.Version) return;
            notifiedVersion = notice.Version;
            if (MessageBox.Show(this, "InboxCabin " + notice.Version + " is available. Open the download page?", "Update available", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                OpenUpdates();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            if (!silent) MessageBox.Show(this, "Updates could not be checked. Check the internet connection, then try again.", "Check for Updates");
        }
        finally { updateCheckRunning = false; }
    }

    /// <summary>Activates the license key that came with a restored setup; true when there was none or it activated.</summary>
    async Task<bool> ImportBackupEntitlement(Window owner, string? productKey)
    {
        if (productKey is null || subscription is null) return true;
        if (await subscription.RefreshAsync(productKey, true)) { ApplyEntitlementState(); return true; }
        ApplyEntitlementState();
        MessageBox.Show(owner, subscription.Message + " Your mailboxes were restored; activate this computer from the license button.", "License not activated");
        return false;
    }
}
