using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using ZenviTix.Infrastructure;
using ZenviTix.Licensing;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Key = System.Windows.Input.Key;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;

namespace ZenviTix.WebShell;

public sealed partial class WebShellWindow : Window
{
    Task<CoreWebView2Environment>? environment;
    readonly HashSet<Guid> failedViews = [];
    bool browserExited;
    bool openingStartupMailboxes;

    async Task<CoreWebView2Environment> CreateEnvironmentAsync()
    {
        var env = await CoreWebView2Environment.CreateAsync(userDataFolder: AppPaths.BrowserData(root),
            options: new CoreWebView2EnvironmentOptions { AllowSingleSignOnUsingOSPrimaryAccount = false });
        env.NewBrowserVersionAvailable += (_, _) =>
        {
            if (!closing) status.Text = "A browser security update is ready. Finish drafts and downloads, then close and reopen InboxCabin.";
        };
        env.BrowserProcessExited += (_, _) =>
        {
            if (closing || this.environment?.IsCompletedSuccessfully != true ||
                !ReferenceEquals(this.environment.Result, env)) return;
            this.environment = null;
            if (views.Count == 0) return;
            browserExited = true;
            foreach (var id in views.Keys) failedViews.Add(id);
            status.Text = "The browser stopped. Select Reload to reopen your saved sessions. Unsaved page content may be lost.";
        };
        return env;
    }

    WebView2 CreateView(WebAccount account) => new()
    {
        CreationProperties = new CoreWebView2CreationProperties
        {
            UserDataFolder = AppPaths.BrowserData(root),
            ProfileName = BrowserPolicy.ProfileName(account.Id),
            IsInPrivateModeEnabled = false
        },
        Visibility = Visibility.Collapsed
    };

    async Task SelectAsync(WebAccount account)
    {
        if (closing || accounts.All(a => a.Id != account.Id)) return;
        if (requiredUpdateVersion is not null ||
            subscription is not null && subscription.Current is null) { ApplyEntitlementState(); return; }
        account = accounts.First(a => a.Id == account.Id);
        sessionRecovery.Visibility = Visibility.Collapsed;
        selected = account; title.Text = DisplayName(account);
        selectionSaveTimer.Stop(); selectionSaveTimer.Start(); RenderRail();
        foreach (var child in viewport.Children) ((UIElement)child).Visibility = Visibility.Collapsed;
        if (views.TryGetValue(account.Id, out var existing))
        {
            existing.Visibility = Visibility.Visible; RefreshSignInTools();
            status.Text = failedViews.Contains(account.Id) ? "This mailbox needs recovery. Choose Reload when ready." :
                "Website session retained for this mailbox."; return;
        }
        if (browserExited) { status.Text = "The browser stopped. Choose Reload to restore your saved sessions."; return; }
        var view = CreateView(account); views.Add(account.Id, view); viewport.Children.Add(view); view.Visibility = Visibility.Visible;
        status.Text = "Opening the provider website…";
        try
        {
            await view.EnsureCoreWebView2Async(await GetEnvironmentAsync());
            if (closing || !views.TryGetValue(account.Id, out var current) || !ReferenceEquals(current, view)) return;
            await Configure(view, account); view.CoreWebView2.Navigate(Home(account));
        }
        catch
        {
            if (closing) return;
            if (views.TryGetValue(account.Id, out var failed) && ReferenceEquals(failed, view)) views.Remove(account.Id);
            viewport.Children.Remove(view);
            ((IDisposable)view).Dispose();
            if (environment?.IsFaulted == true) environment = null;
            if (selected?.Id == account.Id)
                status.Text = "The web view could not start. Check the Edge WebView2 Runtime, then select this mailbox to retry. Saved data is unchanged.";
        }
    }

    async Task OpenStartupMailboxesAsync()
    {
        if (closing || openingStartupMailboxes || accounts.Count == 0 ||
            requiredUpdateVersion is not null ||
            subscription is not null && subscription.Current is null) return;
        openingStartupMailboxes = true;
        try
        {
            if (selected is null) await SelectAsync(accounts[0]);
            foreach (var account in accounts.ToArray())
            {
                if (closing || browserExited || requiredUpdateVersion is not null ||
                    subscription is not null && subscription.Current is null) break;
                if (views.ContainsKey(account.Id) || accounts.All(a => a.Id != account.Id)) continue;
                var view = CreateView(account);
                views.Add(account.Id, view);
                viewport.Children.Add(view);
                try
                {
                    await view.EnsureCoreWebView2Async(await GetEnvironmentAsync());
                    if (closing || !views.TryGetValue(account.Id, out var current) ||
                        !ReferenceEquals(current, view)) continue;
                    await Configure(view, account);
                    view.CoreWebView2.Navigate(Home(account));
                }
                catch
                {
                    if (closing) return;
                    if (views.TryGetValue(account.Id, out var failed) &&
                        ReferenceEquals(failed, view)) views.Remove(account.Id);
                    viewport.Children.Remove(view);
                    ((IDisposable)view).Dispose();
                    if (environment?.IsFaulted == true) environment = null;
                    if (selected?.Id == account.Id)
                        status.Text = "This mailbox could not start. Select it again to retry. Saved data is unchanged.";
                }
            }
        }
        finally { openingStartupMailboxes = false; }
    }

    async Task ReloadSelectedAsync()
    {
        if (requiredUpdateVersion is not null ||
            subscription is not null && subscription.Current is null)
        {
            ApplyEntitlementState(); ShowSubscription(); return;
        }
        if (selected is null) return;
        if (MessageBox.Show(this, "Reload this mailbox? Finish any unsaved draft first.", "Reload mailbox",
            MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        try
        {
            if (browserExited)
            {
                foreach (var popup in popups.ToArray()) popup.Close();
                foreach (var view in views.Values)
                {
                    viewport.Children.Remove(view);
                    ((IDisposable)view).Dispose();
                }
                views.Clear();
                failedViews.Clear();
                browserExited = false;
            }
            if (views.TryGetValue(selected.Id, out var existing) && existing.CoreWebView2 is not null)
            {
                existing.Reload();
                failedViews.Remove(selected.Id);
                return;
            }
            await SelectAsync(selected);
        }
        catch
        {
            status.Text = "Recovery could not finish. Close and reopen InboxCabin after finishing any other drafts. Profiles have not been reset.";
        }
    }

    void OpenExternal(string value)
    {
        // Accept only absolute web URLs; documents/folders stay outside browser actions.
        if (!BrowserPolicy.IsWebLink(value)) return;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(value) { UseShellExecute = true }); }
        catch { status.Text = "Windows could not open that link in your default browser."; }
    }

    async Task Configure(WebView2 view, WebAccount account, Window? popup = null,
        string? initialBlob = null, string? opener = null)
    {
        var core = view.CoreWebView2;
        ApplyDownloadFolder(core);
        var mailPopup = AccountMail(account, opener);
        var authenticationPopup = false;
        var signingOut = false;
        var resumingPersonal = false;
        core.SourceChanged += (_, _) =>
        {
            if (BrowserPolicy.IsGoogleAccessDenied(core.Source))
                resumingPersonal = false;
            if (BrowserPolicy.IsOfficeAuthenticationFlow(core.Source))
                RecordOfficeFlow(core, account.Id);
            if (BrowserPolicy.IsOfficeSignedOutHome(core.Source))
                ForgetOfficeFlow(account.Id);
            if (!BrowserPolicy.IsHome(core.Source) &&
                BrowserPolicy.IsSignedOut(core.Source))
                ForgetOfficeFlow(account.Id);
            if (popup is not null)
                popup.Title = BrowserPolicy.PopupTitle(core.Source);
            if (mailPopup && popup is PopupShell currentPopup && core.Source != "about:blank")
            { authenticationPopup = true; currentPopup.ShowAccessibleBackButton(); }
            else if (popup is PopupShell ordinaryPopup && core.Source != "about:blank")
            { ordinaryPopup.ShowAccessibleBackButton(); }
            else if (mailPopup && popup is not null &&
                BrowserPolicy.IsHome(core.Source) && core.CanGoBack)
                core.GoBack();
            else if (signingOut && (BrowserPolicy.IsSignedOut(core.Source) || BrowserPolicy.IsHome(core.Source)))
            {
                signingOut = false;
                if (!TryAutomaticLogin(view, account))
                    Announce("Signed out. Choose Back to account, then Manual login to sign in again.");
            }
            RefreshSignInTools();
        };
        core.HistoryChanged += (_, _) => RefreshSignInTools();
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsWebMessageEnabled = false;
        core.Settings.AreHostObjectsAllowed = false;
        core.Settings.IsReputationCheckingRequired = true;
        // Mail sites may not register themselves as protocol handlers.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(
            """
            (()=>{if(!['outlook.office.com','outlook.office365.com','outlook.cloud.microsoft','outlook.live.com','mail.google.com'].includes(location.hostname)||location.protocol!=='https:')return;
            try{Object.defineProperty(navigator,'registerProtocolHandler',{value:()=>undefined,configurable:false});}catch{}})();
            """);
        core.Profile.IsPasswordAutosaveEnabled = false; await ConfigurePasswordCapture(core, account); core.Settings.IsGeneralAutofillEnabled = false;
        core.NavigationStarting += (_, e) =>
        {
            if (BrowserPolicy.IsPasswordSetup(e.Uri)) e.Cancel = true;
            else if (BrowserPolicy.MailsToPersonal(e.Uri, account.Email, mailPopup, signingOut || resumingPersonal, authenticationPopup))
            {
                e.Cancel = true;
                _ = OpenPersonalMailAsync(account, e.Uri);
            }
            else if (BrowserPolicy.MailsToProvider(e.Uri, account.Launch, account.Email, !mailPopup))
            {
                e.Cancel = true;
                _ = DispatchAsync(() =>
                {
                    var off = offices.SingleOrDefault(o => ReferenceEquals(o.CoreWebView2, core));
                    if (off != null)
                    {
                        ForgetOfficeFlow(account.Id);
                        resumingPersonal = false;
                        signingOut = true;
                        off.Source = new Uri(account.Launch);
                        return Task.CompletedTask;
                    }
                    return OpenAsync(account.Id, authenticationPopup);
                });
            }
        };
        core.LaunchingExternalUriScheme += (_, e) => e.Cancel = true;
        core.NavigationCompleted += async (_, e) =>
        {
            if (BrowserPolicy.IsImplicitAppRedirect(core.Source))
            {
                dataHistoryEnabled.Remove(account.Id);
                forwardHistoryEnabled.Remove(account.Id);
                if (core.CanGoBack) core.GoBack();
                else if (core.CanGoForward) core.GoForward();
                return;
            }
            var states = await Task.WhenAll(
                core.CanGoBack ? Task.FromResult<string>(null!) :
                    core.ExecuteScriptAsync("history.length > 1"),
                core.CanGoForward ? Task.FromResult<string>(null!) :
                    core.ExecuteScriptAsync("history.length <= 1"));
            dataHistoryEnabled.Remove(account.Id);
            forwardHistoryEnabled.Remove(account.Id);
            if (states[0] is { } backValue && BrowserPolicy.HasHistory(backValue))
                dataHistoryEnabled.Add(account.Id);
            if (states[1] is { } forwardValue && !BrowserPolicy.HasHistory(forwardValue))
                forwardHistoryEnabled.Add(account.Id);
        };
        core.ProcessFailed += (_, _) => DispatchAsync(async () =>
        {
            if (view.CoreWebView2?.Environment is not null) view.Reload();
            else await OpenAsync(account.Id, authenticationPopup, initialBlob, opener);
        });
        core.DocumentTitleChanged += (_, _) =>
        {
            if (popup is null) { account.LastTitle = core.DocumentTitle; preferences.SaveCachedLabels(accounts); RenderRail(); }
        };
        foreach (var origin in BrowserPolicy.MailOrigins)
            try { await core.Profile.SetPermissionStateAsync(CoreWebView2PermissionKind.ClipboardRead,
                origin, CoreWebView2PermissionState.Default); }
            catch (COMException) { } catch (NotImplementedException) { }
        core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
        core.DownloadStarting += (_, e) =>
        {
            // Do not include account names in saved paths. The picker/default
            // Downloads folder remains the user's boundary.
            try
            {
                var file = BrowserPolicy.SafeFileName(Path.GetFileName(Uri.UnescapeDataString(e.DownloadOperation.Uri)));
                e.ResultFilePath = Path.Combine(preferences.DownloadFolder is { } folder && Directory.Exists(folder) ? folder
                    : AppPaths.Downloads(root), file);
                e.Handled = false;
            }
            catch { e.Cancel = true; }
        };
        core.WindowCloseRequested += (_, _) => DispatchAsync(() =>
        {
            if (popup != null) popup.Close(); else
            {
                terminatingAccounts.Add(account.Id);
                dataHistoryEnabled.Remove(account.Id);
                forwardHistoryEnabled.Remove(account.Id);
                account.LastTitle = account.Name; account.HasSession = false; preferences.SaveCachedLabels(accounts);
                if (LoginProfile(account) is LoginProfile profile) profile.AutoTried = true;
                SaveSessions(); DestroyAccountView(account.Id);
                if (selected?.Id == account.Id) status.Text = $"Signed out of {DisplayName(account)}. Saved logins and settings are unchanged.";
            }
            return Task.CompletedTask;
        });
        core.NewWindowRequested += (_, e) =>
        {
            if (!BrowserPolicy.IsWebLink(e.Uri))
            {
                e.Handled = true;
                return;
            }
            var deferral = e.GetDeferral();
            Window? popupWindow = null;
            if (BrowserPolicy.OpensInPopup(e.Uri)) popupWindow = new PopupShell();
            Task<CoreWebView2Environment> popupEnvironment;
            if (popupWindow is null)
            {
                popupEnvironment = GetEnvironmentAsync();
                var wait = popupEnvironment
                    .ContinueWith(_ => Task.Delay(1200), TaskScheduler.Default).Unwrap();
                TimeoutDeferral(wait, deferral);
            }
            else popupEnvironment = GetEnvironmentAsync();
            _ = DispatchAsync(async () =>
            {
                WebView2? popupView = null;
                try
                {
                    var environment = await popupEnvironment;
                    popupView = new WebView2 { Visibility = Visibility.Collapsed };
                    await popupView.EnsureCoreWebView2Async(environment);
                    if (closing ||
                        view.CoreWebView2 is null ||
                        popupView.CoreWebView2 is not { } popupCore)
                        throw new InvalidOperationException("Popup not authorized.");
                    e.NewWindow = popupCore;
                    await Configure(popupView, account, popupWindow, e.Uri, core.Source);
                    if (popupWindow is null)
                    {
                        popupView.Visibility = Visibility.Visible;
                        await Task.Delay(1200);
                        return;
                    }
                    popupWindow.Owner = this; popupWindow.Content = popupView;
                    popupWindow.Show();
                    popupCore.WindowCloseRequested += (_, _) => DispatchAsync(() =>
                    {
                        popupWindow.Close(); return Task.CompletedTask;
                    });
                    Task<bool?>? closed = PopupCompletion.IsCertain(e.Uri) ? null : ClosedAsync(popupWindow);
                    try
                    {
                        if (Browser.IsMatch(account, account.EmailProvider) &&
                            Uri.TryCreate(account.Email, UriKind.Absolute, out var providerUri))
                        {
                            account.LastTitle = providerUri.GetLeftPart(UriPartial.Path);
                            preferences.SaveCachedLabels(accounts); RenderRail();
                        }
                        if (closed is not null && await closed is null)
                            throw new OperationCanceledException();
                    }
                    finally { popupWindow.Close(); }
                }
                catch (OperationCanceledException) { CloseFailedPopup(e.NewWindow, e.Handled); }
                catch (Exception) { CloseFailedPopup(e.NewWindow, e.Handled); }
                finally
                {
                    CompleteBrowserDeferral(deferral);
                    ((IDisposable?)popupView)?.Dispose();
                }
            });
        };
    }

    // Completing a deferral during or after WebView2 teardown, or a second
    // time, can throw. A late completion must never take down the application.
    static void CompleteBrowserDeferral(CoreWebView2Deferral deferral)
    {
        try { deferral.Complete(); }
        catch (InvalidOperationException) { }
        catch (COMException) { }
    }

    void MoveAccount(Guid id, int delta)
    {
        var old = accounts.FindIndex(a => a.Id == id);
        var next = old + delta;
        if (old < 0 || next < 0 || next >= accounts.Count) return;
        var list = accounts.ToList(); (list[old], list[next]) = (list[next], list[old]);
        catalog.CommitLists(accountState, list, accountState.PendingRemoval, selected?.Id); RenderRail();
    }

    void ShowBugReport() => CreateBugReportDialog().ShowDialog();

    Window CreateBugReportDialog()
    {
        var (dialog, panel) = PortableDialog(this, "Report Bug");
        dialog.Width = 580; panel.Margin = new Thickness(28);
        var email = Field("Your email", 254);
        email.Text = selected?.Email ?? "";
        var subject = Field("Subject", 150);
        var body = Field("What happened?", 4000);
        body.AcceptsReturn = true; body.TextWrapping = TextWrapping.Wrap; body.Height = 170;
        body.VerticalContentAlignment = VerticalAlignment.Top;
        body.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        var warning = BackupTransferView.Label("You can email bugs with screenshots directly to support@helpdesk.example.",
            14, "#506784", false);
        warning.Margin = new Thickness(0, 0, 0, 8);
        panel.Children.Add(warning);
        warning = BackupTransferView.Label("Please do not include passwords or private email contents.",
            12, "#637CAB", false);
        warning.Margin = new Thickness(0, 0, 0, 20);
        panel.Children.Add(warning);
        var send = ShellVisuals.Action("Send", "mail", true);
        send.Height = 44; panel.Children.Add(send);
        var result = BackupTransferView.Label("", 14, "#21633B", false);
        var notice = new Border { Child = result, CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14), Margin = new Thickness(0, 16, 0, 0),
            BorderThickness = new Thickness(1), Visibility = Visibility.Collapsed };
        panel.Children.Add(notice);
        send.Click += (_, _) => _ = SendBugReportAsync(email.Text, subject.Text, body.Text,
            selected, new BrowserDiagnostics(
                exited: browserExited, failed: failedViews.Count,
                openTabs: popups.Count + (2 * offices.Count)), send, result, notice);
        return dialog;
    }

    void StartCloudAccount()
    {
        try
        {
            cloud = store.Read("cloud-account.v1") is { } raw
                ? JsonSerializer.Deserialize<CloudConnection>(raw) ?? new CloudConnection(true, null, default, null, null, 0, null, null)
                : new CloudConnection(true, null, default, null, null, 0, null, null);
        }
        catch
        {
            cloud = new CloudConnection(false, null, default, null, null, 0, null, null);
            cloudStatus = "Cloud settings could not be loaded. Reconnect without changing your local mailboxes.";
        }
        if (TransferFeatures.Enabled) return;
        cloudTimer.Tick += async (_, _) => await BackupCloudAsync();
        cloudTimer.Start();
    }

    void SaveCloud(CloudConnection next)
    {
        store.Write("cloud-account.v1", JsonSerializer.SerializeToUtf8Bytes(next));
        cloud = next;
    }

    async Task RefreshCloudIdentity()
    {
        var result = await CloudApi<JsonElement>("/api/desktop/account");
        var user = result.GetProperty("user").Deserialize<CloudUser>(CloudJson)!;
        if (cloud.UserId != user.Id) throw new InvalidOperationException("Account mismatch. Reconnect your account.");
        SaveCloud(cloud with { Email = user.Email });
    }

    byte[] CloudPlaintext() => JsonSerializer.SerializeToUtf8Bytes(new CloudSnapshot(1,
        accounts.Select(a => new CloudMailbox(a.Id, a.Name, a.Provider, a.Email, a.CustomName, a.SavePasswords, a.PlaceholderColor,
            store.Read("manual-login:" + a.Id.ToString("N")) is { } login
                ? JsonSerializer.Deserialize<SavedLogin>(login)
                : null)).ToList(),
        preferences with { DownloadFolder = null }));

    void ShowCloudAccount(Window owner)
    {
        var dialog = new Window { Owner = owner, Title = "Primary account & encrypted backup", Width = 610,
            Height = 690, WindowStartupLocation = WindowStartupLocation.CenterOwner, Icon = BrandArt.AppImage() };
        var panel = new StackPanel { Margin = new Thickness(24) };
        dialog.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Text("Bring your InboxCabin to another computer");
        Text("1. On your original PC, connect your account, save a recovery key, and back up. 2. On the new PC, connect the same verified account and restore with that key. Your license activates the software; it does not unlock private passwords.");
        var identity = Text("Primary email: " + (cloud.Email ?? "Not connected"));
        Func<Task>? refreshReadiness = null;
        Text("Your primary email is verified by the InboxCabin website. Change it in My account on the website. Mailbox labels do not change it.");
        var enabled = new CheckBox { Content = "Enable encrypted cloud backup", IsChecked = cloud.Enabled,
            Margin = new Thickness(0, 8, 0, 8) };
        panel.Children.Add(enabled);
        Text("Backs up mailbox names, order, appearance and logins saved using View saved logins. Provider sessions, browser-managed passwords, images, messages and download files do not sync. On another PC you still complete provider sign-in/MFA. With backup off, add your mailboxes and passwords again on that PC.");
        var message = Text(cloudStatus);
        var readiness = Text("");
        enabled.Click += async (_, _) =>
        {
            try
            {
                SaveCloud(enabled.IsChecked == true ? cloud with
                { Enabled = true, Email = null, FailureCount = 0, CooldownUntil = null } :
                    cloud with { Enabled = false, FailureCount = 0, CooldownUntil = null });
                if (enabled.IsChecked == true) await RefreshCloudIdentity();
                await BackupCloudAsync();
                // Show only an actual uploaded result; never advertise a pending,
                // disabled, signed-out, or offline operation as encrypted backup.
                message.Text = cloud.Enabled && cloud.AccessToken is not null &&
                    cloud.UploadedSnapshot is not null ?
                    "Cloud backup successfully updated." : cloudStatus;
                if (cloud.Enabled) cloudTimer.Start(); else cloudTimer.Stop();
                if (refreshReadiness is not null) await refreshReadiness();
            }
            catch (OperationCanceledException) { enabled.IsChecked = cloud.Enabled; message.Text = "Cloud setup timed out. Try again."; }
            catch { enabled.IsChecked = cloud.Enabled; message.Text = "Cloud backup could not be enabled. Try again shortly."; }
            identity.Text = "Primary email: " + (cloud.Email ?? "Not connected");
        };
        var connectionCode = new TextBox { IsReadOnly = true, Visibility = Visibility.Collapsed,
            FontSize = 22, Margin = new Thickness(0, 8, 0, 8) };
        panel.Children.Add(connectionCode);
        var copyCode = new Button { Content = "Copy connection code", Visibility = Visibility.Collapsed };
        panel.Children.Add(copyCode);
        copyCode.Click += (_, _) => Clipboard.SetText(connectionCode.Text);
        var connect = new Button { Content = "Connect primary account", Margin = new Thickness(0, 5, 0, 5) };
        panel.Children.Add(connect);
        connect.Click += async (_, _) => await RunBusyAsync(connect, async cancellation =>
        {
            var challenge = PkceChallenge();
            var result = await CloudApi<JsonElement>("/api/desktop/connect/start", new
            {
                nonce = challenge[0], codeChallenge = challenge[1], codeChallengeMethod = "S256"
            }, false);
            var secret = RandomNumberGenerator.GetBytes(32);
            var code = result.GetProperty("code").GetString();
            if (!Regex.IsMatch(code ?? "", "^[A-Z2-9]{4}-?[A-Z2-9]{4}$"))
                throw new InvalidOperationException("Account setup returned an invalid response.");
            connectionCode.Text = code!; connectionCode.Visibility = Visibility.Visible;
            copyCode.Visibility = Visibility.Visible;
            message.Text = "Copy this code and paste it into the signed-in InboxCabin account page. It expires in 30 seconds.";
            var deadline = DateTimeOffset.UtcNow.AddSeconds(30);
            while (DateTimeOffset.UtcNow < deadline)
            {
                await Task.Delay(TimeSpan.FromSeconds(2), cancellation.Token);
                try
                {
                    var exchanged = await CloudApi<JsonElement>("/api/desktop/connect/exchange",
                        new { code, state = result.GetProperty("state").GetString(),
                            codeVerifier = challenge[0], waitMs = 1800 }, false);
                    SaveCloud(new CloudConnection(cloud.Enabled, null, default, null, null, 0, null, null) with { AccessToken = exchanged.GetProperty("accessToken").GetString(),
                        RefreshToken = exchanged.GetProperty("refreshToken").GetString(),
                        UserId = Guid.Parse(exchanged.GetProperty("user").GetProperty("id").GetString()!),
                        GrantId = Guid.Parse(exchanged.GetProperty("desktopGrantId").GetString()!),
                        Email = exchanged.GetProperty("user").GetProperty("email").GetString(),
                        RecoveryKey = Convert.ToBase64String(secret) });
                    connectionCode.Visibility = Visibility.Collapsed;
                    copyCode.Visibility = Visibility.Collapsed;
                    var canBackupImmediately = accounts.All(account =>
                        account.LoginSetup is null || account.LoginSetup.SupportsSharedRestore ||
                        (account.LoginSetup is { Source: LoginSetupSource.SharedIdentity,
                            StorageDescriptor: null } && accounts.Count(other =>
                                other.LoginSetup?.StorageDescriptor ==
                                    account.LoginSetup.StorageDescriptor) == 1));
                    message.Text = "Connected. " + (canBackupImmediately ?
                        "Saving a check-free recovery key copied to the clipboard, then creating its passwordless encrypted backup…" :
                        "Choose Set up a new encrypted backup to create the first verifier-backed recovery setup.");
                    string? setupNotice = null;
                    if (canBackupImmediately)
                    {
                        await EnsureLoginSetupKeyAsync(recoverOwner: false);
                        setupNotice = message.Text;
                        SaveCloud(cloud with { FailureCount = 0, CooldownUntil = null });
                        await backupLock.WaitAsync();
                        try { await UploadCloudCheckpointAsync(); } finally { backupLock.Release(); }
                    }
                    await refreshReadiness();
                    if (setupNotice is not null) message.Text = setupNotice;
                    return;
                }
                catch (OperationCanceledException) { throw; }
                catch (HttpRequestException) { continue; }
            }
            throw new TimeoutException("The account login expired. Press Connect primary account again. Local mailboxes were not changed.");
        });
        Text("Recovery key: save it in your password manager. It never goes to our server. Email access alone cannot decrypt your saved passwords, and we cannot recover a lost key.");
        Text("Recovery key from your original computer (needed only to restore)");
        var recovery = new PasswordBox { Margin = new Thickness(0, 5, 0, 8) }; panel.Children.Add(recovery);
        var copyRecovery = new Button { Content = "Copy this computer's recovery key", Margin = new Thickness(0, 4, 0, 8),
            IsEnabled = cloud.RecoveryKey is not null };
        panel.Children.Add(copyRecovery);
        copyRecovery.Click += (_, _) => Clipboard.SetText(cloud.RecoveryKey!);
        var create = new Button { Content = "Set up a new encrypted backup" };
        panel.Children.Add(create);
        create.Click += async (_, _) => await RunBusyAsync(create, async cancellation =>
        {
            var disposition = await EnsureLoginSetupKeyAsync(
                recoverOwner: false, userRequested: true);
            SaveCloud(cloud with { FailureCount = 0, CooldownUntil = null });
            await backupLock.WaitAsync();
            try { await UploadCloudCheckpointAsync(); }
            finally { backupLock.Release(); }
            message.Text = disposition switch
            {
                LoginSetupBackupDisposition.LocalOnly =>
                    "Login-data backup completed, but InboxCabin did not find editable saved logins. Use Set up backup logins here, then choose Back up now.",
                var value when value != LoginSetupBackupDisposition.Preserved =>
                    "Login-data backup completed; settings, labels, and arrangement were backed up.",
                _ => "Settings, labels, and arrangement were backed up without changing the remote login-data backup."
            };
            await refreshReadiness();
        });
        var restore = new Button { Content = "Restore using recovery key", Margin = new Thickness(0, 8, 0, 8) };
        panel.Children.Add(restore);
        restore.Click += async (_, _) => await RunBusyAsync(restore, async cancellation =>
        {
            async Task<bool> Ready()
            {
                try
                {
                    var state = await CloudApi<JsonElement>("/api/desktop/account/readiness");
                    return state.GetProperty("restoreBackup").GetBoolean();
                }
                catch { return false; }
            }
            if (!await Ready() &&
                MessageBox.Show(dialog, "Opening account restore in your browser. Verify the newest email, complete provider sign-in/MFA if asked, then return here and press Restore using recovery key again.", "Verification needed",
                    MessageBoxButton.OKCancel) is MessageBoxResult.OK)
                OpenExternal(Cloud.Origin + "/account");
            while (!await Ready())
            {
                await Task.Delay(TimeSpan.FromSeconds(2), cancellation.Token);
            }
            var restored = await CloudApi<JsonElement>("/api/desktop/restore", new { approvalToken = await FreshApprovalAsync("account-backup-restore") });
            // Decode every mailbox before changing accounts, arrangement, or
            // profiles. A bad recovery key or ciphertext must never half-apply.
            var recoveryKey = Convert.FromBase64String(recovery.Password);
            var plaintext = CloudCipher.Decrypt(restored.GetProperty("token").GetString()!, recoveryKey);
            var snapshotRoot = JsonSerializer.Deserialize<JsonElement>(plaintext);
            if (snapshotRoot.GetProperty("version").GetInt32() != 1)
                throw new InvalidDataException("The backup version is not supported by this InboxCabin.");
            var restoreMailboxes = DecodeRestoredMailboxes(
                    snapshotRoot.GetProperty("mailboxes"));
            TimeSpan? snapshotAge = restored.TryGetProperty("snapshotUpdatedAt", out var age)
                ? DateTimeOffset.UtcNow - age.GetDateTimeOffset() : null;
            void ApplyRestore()
            {
                var restoredAccounts = new List<(WebAccount Account, SavedLogin? Login, bool Existing)>();
                var pendingDataIds = new HashSet<Guid>();
                foreach (var item in restoreMailboxes)
                {
                    var mailbox = item.Mailbox;
                    var login = item.Login;
                    var local = accounts.FirstOrDefault(a => a.Id == mailbox.Id && IsSameProviderAccount(a.Email, mailbox.Email));
                    if (local is not null)
                    {
                        restoredAccounts.Add((local, login, true));
                        continue;
                    }
                    var provider = mailbox.Provider;
                    var colors = new[] { 1, 2, 3, 4 };
                    var recovered = new WebAccount(provider,
                        mailbox.Id, mailbox.Name,
                        customName: mailbox.CustomName, defaultName: mailbox.Name, email: mailbox.Email,
                        launch: Browser.DefaultLaunch(provider, mailbox.Email), password: login?.Password,
                        userNames: login?.UserNames ?? [], savePasswords: mailbox.SavePasswords, placeholderColor: mailbox.PlaceholderColor ?? colors[accounts.Count % colors.Length], hasSession: false, autoTried: login is null);
                    catalog.Add(accountState, recovered);
                    restoredAccounts.Add((recovered, login, false));
                    pendingDataIds.Add(recovered.Id);
                    accountState.PendingDataIds.Add(recovered.Id);
                }
                catalog.CommitLists(accountState, accounts, accountState.PendingRemoval, selected?.Id);
                try
                {
                    foreach (var item in restoredAccounts)
                    {
                        if (item.Login is null) continue;
                        // A mailbox still in Recently Deleted keeps its local login.
                        if (item.Existing && accountState.PendingRemoval.Any(p => p.Id == item.Account.Id)) continue;
                        store.Write("manual-login:" + item.Account.Id.ToString("N"),
                            JsonSerializer.SerializeToUtf8Bytes(item.Login));
                    }
                    pendingDataIds.Clear(); accountState.PendingDataIds.Clear();
                    var updated = snapshotAge.HasValue && snapshotAge.Value > TimeSpan.FromDays(14);
                    preferences.ApplyRestore(JsonSerializer.Deserialize<ShellPreferences>(
                            snapshotRoot.GetProperty("preferences").GetRawText())!,
                        new(updated, snapshotAge));
                    catalog.CommitLists(accountState, accounts, accountState.PendingRemoval, selected?.Id);
                    RenderRail();
                    message.Text = "Backup restored. Complete provider sign-in/MFA where requested.";
                }
                catch
                {
                    foreach (var item in restoredAccounts)
                        if (!item.Existing)
                        {
                            store.Remove("manual-login:" + item.Account.Id.ToString("N"));
                            accounts.Remove(item.Account);
                        }
                    foreach (var pendingId in pendingDataIds) accountState.PendingDataIds.Remove(pendingId);
                    preferences.Load(accounts.Select(a => a.Id));
                    catalog.CommitLists(accountState, accounts, accountState.PendingRemoval, selected?.Id);
                    RenderRail();
                    throw;
                }
            }
            ApplyRestore();
            message.Text = $"Restored {restoreMailboxes.Count} mailboxes. Complete provider sign-in/MFA where requested.";
            await refreshReadiness();
        });
        var backup = new Button { Content = "Back up now" };
        panel.Children.Add(backup);
        backup.Click += async (_, _) => await RunBusyAsync(backup, async cancellation =>
        {
            SaveCloud(cloud with { FailureCount = 0, CooldownUntil = null });
            await BackupCloudAsync();
            message.Text = cloud.Enabled && cloud.AccessToken is not null &&
                cloud.UploadedSnapshot is not null ?
                "Cloud backup successfully updated." : cloudStatus;
        });
        Text("Passwords included in backup");
        Text("Only logins saved in InboxCabin's password panel transfer. Passwords saved by the embedded browser stay on this PC. Save any missing logins below before you leave.");
        var loginList = new StackPanel();
        panel.Children.Add(loginList);
        refreshReadiness = async () =>
        {
            var next = await CloudApi<JsonElement>("/api/desktop/account/readiness");
            bool Ready(string name) => next.TryGetProperty(name, out var value) &&
                value.ValueKind == JsonValueKind.True;
            readiness.Text = "Copy code: " + (Ready("recentProof") ? "ready" : "needs recent verification") +
                "\nCreate backup: " + (Ready("createBackup") ? "ready" : "needs verification") +
                "\nRestore: " + (Ready("restoreBackup") ? "ready" : "needs recent verification") +
                "\nEmail/password: " + (Ready("accountChanges") ? "ready" : "needs recent verification") +
                "\nRemove device/primary provider: " + (Ready("revokeDevice") ? "ready" : "needs recent verification");
        };
        dialog.Loaded += async (_, _) =>
        {
            try { await refreshReadiness(); }
            catch { }
        };
        var manage = new Button { Content = "Manage primary email and connected computers",
            Margin = new Thickness(0, 8, 0, 8) };
        panel.Children.Add(manage);
        manage.Click += (_, _) => OpenExternal(Cloud.Origin + "/account");
        dialog.Closed += (_, _) => owner.Activate();

        dialog.ShowDialog();
    }
}
