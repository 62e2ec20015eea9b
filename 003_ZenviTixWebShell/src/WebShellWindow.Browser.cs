using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace ZenviTix.WebShell;

public sealed partial class WebShellWindow : Window
{
    /// <summary>
    /// Sets up one mailbox view (or a sign-in popup of it): the page gets no developer tools or host objects,
    /// sign-in pages report a password to save, links that leave the provider open in the default browser,
    /// provider popups stay in an owned window on the same profile, and downloads get a free name in the
    /// chosen folder.
    /// </summary>
    async Task Configure(WebView2 view, WebAccount account, Window? popup = null,
        string? initialBlob = null, string? opener = null)
    {
        var core = view.CoreWebView2;
        ApplyDownloadFolder(core);
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreHostObjectsAllowed = false;
        core.Settings.IsReputationCheckingRequired = true;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.Profile.IsPasswordAutosaveEnabled = false;
        // Mail sites may not register themselves as protocol handlers.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(
            """
            (()=>{if(!['outlook.office.com','outlook.office365.com','outlook.cloud.microsoft','outlook.live.com','mail.google.com'].includes(location.hostname)||location.protocol!=='https:')return;
            try{Object.defineProperty(navigator,'registerProtocolHandler',{value:()=>undefined,configurable:false});}catch{}})();
            """);
        await core.AddScriptToExecuteOnDocumentCreatedAsync(PasswordCapturePolicy.ScriptFor(account));
        AttachPasswordCapture(account, core);
        core.LaunchingExternalUriScheme += (_, e) => e.Cancel = true;
        core.NavigationStarting += (_, e) =>
        {
            if (e.IsUserInitiated && !e.IsRedirected && AccountExternal(account, core.Source, e.Uri))
            {
                e.Cancel = true;
                OpenExternal(e.Uri);
            }
        };
        core.NavigationCompleted += (_, e) =>
        {
            if (popup is null && e.IsSuccess) failedViews.Remove(account.Id);
            RecordProviderFailure(account, core.Source, e.HttpStatusCode);
            // A password captured on the sign-in page is offered once the mailbox itself has loaded.
            if (pendingPasswords.TryGetValue(account.Id, out var pending) && PasswordCapturePolicy.IsMailbox(account, core.Source))
            {
                pendingPasswords.Remove(account.Id);
                var existing = ReadSavedLogin(account);
                if (existing?.Password != pending.Login.Password)
                    CreateSavePasswordDialog(account, pending.Login, existing is not null).Show();
            }
            if (selected?.Id == account.Id) { RefreshSignInTools(); RefreshFooter(); }
        };
        core.ProcessFailed += (_, _) =>
        {
            if (popup is not null) { popup.Close(); return; }
            failedViews.Add(account.Id);
            if (selected?.Id == account.Id) status.Text = "This mailbox stopped. Choose Reload to reopen it.";
        };
        core.PermissionRequested += (_, e) => e.State =
            e.PermissionKind == CoreWebView2PermissionKind.ClipboardRead && BrowserPolicy.AllowMailPaste(core.Source, e.Uri)
                ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
        core.DownloadStarting += (_, e) =>
        {
            try
            {
                // ApplyDownloadFolder has already pointed the profile at the chosen folder.
                var path = DownloadFileNames.Available(Path.GetDirectoryName(e.ResultFilePath)!, Path.GetFileName(e.ResultFilePath), pendingDownloadPaths);
                pendingDownloadPaths.Add(path);
                e.ResultFilePath = path;
                e.DownloadOperation.StateChanged += (_, _) =>
                {
                    if (e.DownloadOperation.State != CoreWebView2DownloadState.InProgress) pendingDownloadPaths.Remove(path);
                };
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or COMException)
            {
                e.Cancel = true;
                status.Text = "Download folder is unavailable. Choose another folder in Settings.";
            }
        };
        core.WindowCloseRequested += (_, _) => popup?.Close();
        core.NewWindowRequested += (_, e) =>
        {
            if (BrowserPolicy.KeepYahooPopupInMailbox(account.Provider, e.Uri)) { e.Handled = true; core.Navigate(e.Uri); return; }
            if (!AccountProvider(account, e.Uri) && !BrowserPolicy.IsAccountBlob(core.Source, e.Uri))
            {
                // Everything that is not this mailbox's own provider leaves the app.
                e.Handled = true;
                if (BrowserPolicy.IsWebLink(e.Uri)) OpenExternal(e.Uri);
                return;
            }
            var deferral = e.GetDeferral();
            _ = OpenPopupAsync(view, account, e, deferral, core.Source);
        };
    }

    /// <summary>A provider page (sign-in, account picker, mail blob) opened by the mailbox, in an owned window on the same profile.</summary>
    async Task OpenPopupAsync(WebView2 opener, WebAccount account, CoreWebView2NewWindowRequestedEventArgs request, CoreWebView2Deferral deferral, string openerSource)
    {
        var window = new Window { Owner = this, Title = DisplayName(account), Width = 900, Height = 720, Icon = BrandArt.AppImage(), WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var view = new WebView2 { CreationProperties = opener.CreationProperties };
        window.Content = view;
        popups.Add(window);
        popupAccounts[window] = account.Id;
        window.Closed += (_, _) => { popups.Remove(window); popupAccounts.Remove(window); view.Dispose(); };
        try
        {
            // The view starts once its window is shown.
            window.Show();
            await view.EnsureCoreWebView2Async(await GetEnvironmentAsync());
            if (closing) throw new OperationCanceledException();
            await Configure(view, account, window, request.Uri.StartsWith("blob:", StringComparison.Ordinal) ? request.Uri : null, openerSource);
            request.NewWindow = view.CoreWebView2;
            request.Handled = true;
        }
        catch (Exception error) when (error is OperationCanceledException or COMException or InvalidOperationException or WebView2RuntimeNotFoundException)
        {
            request.Handled = true;
            window.Close();
        }
        finally { CompleteBrowserDeferral(deferral); }
    }

    /// <summary>The legacy cloud account and encrypted cloud backup dialog.</summary>
    void ShowCloudAccount(Window owner)
    {
        var (dialog, panel) = PortableDialog(owner, "Primary account & encrypted backup");
        dialog.Width = 610;
        var form = new CloudBackupForm { window = this, dialog = dialog, panel = panel };
        form.AddParagraph("Bring your InboxCabin to another computer").FontWeight = FontWeights.SemiBold;
        form.AddParagraph("1. On your original PC, connect your account, save a recovery key, and back up. 2. On the new PC, connect the same verified account and restore with that key. Your license activates the software; it does not unlock private passwords.");
        form.identity = form.AddParagraph("Primary email: " + (cloud.Email ?? "Not connected"));
        form.enabled = new CheckBox { Content = "Enable encrypted cloud backup", IsChecked = cloud.Enabled, Margin = new Thickness(0, 8, 0, 8) };
        form.enabled.Click += form.EnabledChanged;
        panel.Children.Add(form.enabled);
        form.message = form.AddParagraph(cloudStatus ?? "");
        form.readiness = form.AddParagraph("");
        form.connectionCode = new TextBox { IsReadOnly = true, Visibility = Visibility.Collapsed, FontSize = 22, Margin = new Thickness(0, 8, 0, 8) };
        panel.Children.Add(form.connectionCode);
        Button Add(string label, RoutedEventHandler click)
        {
            var button = new Button { Content = label, Margin = new Thickness(0, 4, 0, 4), Padding = new Thickness(12, 8, 12, 8) };
            button.Click += click;
            panel.Children.Add(button);
            return button;
        }
        form.copyCode = Add("Copy connection code", form.CopyConnectionCode);
        form.copyCode.Visibility = Visibility.Collapsed;
        form.connect = Add("Connect primary account", form.ConnectClicked);
        form.AddParagraph("Recovery key from your original computer (needed only to restore)");
        form.recovery = new PasswordBox { Margin = new Thickness(0, 5, 0, 8) };
        panel.Children.Add(form.recovery);
        form.copyRecovery = Add("Copy this computer's recovery key", form.CopyRecoveryClicked);
        form.copyRecovery.IsEnabled = cloud.RecoveryKey is not null;
        form.create = Add("Set up a new encrypted backup", form.CreateBackupClicked);
        form.restore = Add("Restore using recovery key", form.RestoreClicked);
        form.backup = Add("Back up now", form.BackupClicked);
        form.AddParagraph("Passwords included in backup");
        form.loginList = new StackPanel();
        panel.Children.Add(form.loginList);
        form.refreshReadiness = () => RefreshCloudBackupReadinessAsync(form.readiness, form.loginList, form.create, form.restore, form.recovery, form.message, dialog, form.refreshReadiness);
        Add("Refresh", form.RefreshClicked);
        Add("Manage primary email and connected computers", form.OpenAccountClicked);
        dialog.Loaded += form.RefreshClicked;
        dialog.Closed += form.DialogClosed;
        dialog.ShowDialog();
    }
}
