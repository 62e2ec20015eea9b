/*
 * Other versions of WebShellWindow members, kept out of the build (see README). The program's
 * copies: Configure and ShowCloudAccount in WebShellWindow.Browser.cs, password capture through
 * AttachPasswordCapture in WebShellWindow.CloudAndCapture.cs. BackupPanelState (a password-only transfer panel) has
 * no place in this version: its transfer is WireTransferView in WebShellWindow.SignInAndTransfer.cs.
 */
namespace ZenviTix.WebShell;

public sealed partial class WebShellWindow
{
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

    private async Task ConfigurePasswordCapture(CoreWebView2 core, WebAccount account)
    {
        core.WebMessageReceived += (_, e) =>
        {
            try
            {
                if (BrowserPolicy.LoginCommand(e.Source) is null) return;

                var message = JsonSerializer.Deserialize<JsonElement>(e.TryGetWebMessageAsString() ?? "{}");
                if (message.ValueKind != JsonValueKind.Object) return;
                if (message.TryGetProperty("warning", out var warning) && warning.ValueKind == JsonValueKind.String) status.Text = warning.GetString() == "password" ? "This site filled its own password field. ZendaZa does not read or save it. Use the provider website for protected password updates; Fill Password still works for manual sign-in." : "ZendaZa warning: " + warning.GetString();
                if (!message.TryGetProperty("username", out var username) || username.ValueKind != JsonValueKind.String || !message.TryGetProperty("password", out var password) || password.ValueKind != JsonValueKind.String) return;
                var locked = ManagerState();
                if (locked is null && closing) return;
                var origin = LoginPolicy.NormalizeOrigin(new Uri(core.Source).GetLeftPart(UriPartial.Authority));
                if (origin is null || !LoginPolicy.IsAllowed(account.Provider, origin)) return;
                var candidate = new SavedLogin(origin, username.GetString()!.Trim(), password.GetString()!);
                if (candidate.Username is not { Length: > 0 and <= 254 } || candidate.Password is not { Length: > 0 and <= 4096 } || !LoginPolicy.AllowedUsernameField(message.TryGetProperty("field", out var field) && field.ValueKind == JsonValueKind.String ? field.GetString()! : "unknown")) return;
                var loadedAccount = accounts.FirstOrDefault(item => item.Id == account.Id)?.LoginOrigin;
                if (loadedAccount != origin) return;
                pendingPasswords[account.Id] = (candidate, DateTimeOffset.UtcNow);
                _ = ExpirePasswordCandidate(account.Id, pendingPasswords[account.Id].CapturedAt);
                var existing = AppLogin(account);
                var prompt = existing is null || existing.Origin == origin ? CreateSavePasswordDialog(account, candidate, existing is not null && existing.Origin == origin) : null;
                if (prompt is not null)
                {
                    prompt.Closed += (_, _) =>
                    {
                        if (selected?.Id == account.Id)
                        {
                            RefreshSignInTools();
                        }
                    };
                    prompt.Show();
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
            }
        };
        core.NavigationStarting += (_, _) => { };
        await core.AddScriptToExecuteOnDocumentCreatedAsync(PasswordCapturePolicy.ScriptFor(account));
        core.NavigationCompleted += (_, e) =>
        {
            RefreshSignInTools();
        };
    }

    private sealed partial class BackupPanelState
    {
        /// <summary>
        /// Holds a source only while a send is running, and the current transfer code so Copy can
        /// put it on the clipboard.
        /// </summary>
        internal CancellationTokenSource? active;
        internal string? currentCode;
        internal BackupTransferView view = null!;
        internal WebShellWindow shell = null!;
        internal Window owner = null!;

        internal void Cancel_Click(object _, RoutedEventArgs __) => active?.Cancel();

        internal void Copy_Click(object _, RoutedEventArgs __)
        {
            try { if (currentCode != null) Clipboard.SetText(currentCode); }
            catch { view.Message.Text = "Could not copy. Select and copy the code manually."; }
        }

        internal async void Send_Click(object _, RoutedEventArgs __)
        {
            // Returns without changing the panel unless the password store unlocks and both its
            // state and key are present.
            if (!shell.UnlockShellPasswords(owner) || shell.passwordState == null || shell.passwordKey == null) return;
            // All three buttons stay disabled until the finally block turns them back on.
            view.Send.IsEnabled = view.Receive.IsEnabled = view.Cancel.IsEnabled = false;
            view.Waiting.Visibility = Visibility.Visible; view.ResultPanel.Visibility = Visibility.Collapsed;
            active = new CancellationTokenSource();
            try
            {
                if (shell.passwordState == null) throw new InvalidOperationException("Unlock ZenviTix before transferring passwords.");
                var package = shell.passwordExchangeOps.CreateSenderPackage(shell.passwordState, shell.accounts.ToArray());
                var share = Cryptography.CreateTransferCode();
                // The display code appears before the upload starts, so it can be read while the
                // send is waiting.
                currentCode = share.DisplayCode; view.Code.Text = share.DisplayCode; view.ResultPanel.Visibility = Visibility.Visible;
                await shell.passwordExchangeOps.SendAsync(share.TransferKey, package, PasswordSyncOptions.Password, CloudEndpoints.ApiBase ?? throw new CloudRelayException("Secure cloud URL is missing."), shell.cloudToken, active.Token);
                // Under an English culture, 1 gives "Sent 1 secure password." and 1200 gives "Sent
                // 1,200 secure passwords."
                view.Message.Text = $"Sent {package.LoginCount:N0} secure {(package.LoginCount == 1 ? "password" : "passwords")}.";
            }
            catch (Exception ex) { view.Waiting.Visibility = Visibility.Collapsed; view.Message.Text = shell.FriendlyWebSafetyError(ex); }
            finally { active.Dispose(); active = null; view.Send.IsEnabled = view.Receive.IsEnabled = view.Cancel.IsEnabled = true; }
        }
    }
}
