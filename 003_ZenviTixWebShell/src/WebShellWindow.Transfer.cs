/*
 * Builds the backup and transfer screens of the shell window and the modal dialogs behind them.
 * Creating a backup asks for a passphrase, captures the local setup, encrypts it on a worker
 * thread, and writes it through a temporary file that replaces the chosen file only once fully
 * written. Restores end in ImportPortableSetup, which imports mailboxes, reloads preferences,
 * re-resolves the selected account and redraws the rail. A legacy restore first needs a cloud
 * sign-in: ConnectPrimaryForRestore either reuses a stored token or runs a device-code flow that
 * polls the server until the website approves this computer. The portableBusy flag is held during
 * the encrypting and decrypting steps.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace ZenviTix.WebShell;

public sealed partial class WebShellWindow
{
    /// <summary>
    /// Adds the view to the given parent and runs the shared WireTransferView setup before
    /// attaching its own button handlers; status text from backup and restore goes to the view's
    /// own Message block.
    /// </summary>
    private void ShowTransferPane(Panel parent, Window owner)
    {
        var view = new BackupTransferView();
        parent.Children.Add(view);
        WireTransferView(view, owner);
        view.RestoreCode.Click += (_, _) => ShowTransferCodeEntry(owner);
        view.CreateBackup.Click += async (_, _) => await CreatePortableBackup(owner, view.Message);
        view.RestoreBackup.Click += async (_, _) => await ChoosePortableRestore(owner, view.Message);
    }

    /// <summary>
    /// Puts the welcome view straight into the main viewport with this window as owner, and reads
    /// the transfer code from the view's text box rather than opening a separate entry dialog.
    /// </summary>
    private void AddTransferWelcome()
    {
        var welcome = new TransferWelcomeView();
        viewport.Children.Add(welcome);
        welcome.RestoreCode.Click += async (_, _) => await RestoreTransferCode(this, welcome.TransferCode.Text, welcome.Message);
        welcome.RestoreBackup.Click += async (_, _) => await ChoosePortableRestore(this, welcome.Message);
    }

    /// <summary>
    /// Shows a modal code-entry dialog; codes longer than 32 characters cannot be typed.
    /// </summary>
    private void ShowTransferCodeEntry(Window owner)
    {
        var (dialog, content) = PortableDialog(owner, "Restore from Transfer Code");
        content.Children.Add(BackupTransferView.Label("Enter your transfer code", 18, "#091C50", true));
        var code = new TextBox { MaxLength = 32, FontSize = 20, Padding = new(12), Margin = new(0, 14, 0, 8) };
        AutomationProperties.SetName(code, "Transfer code");
        content.Children.Add(code); var message = BackupTransferView.Label("", 14, "#B42E49");
        content.Children.Add(message);
        var restore = BackupTransferView.Action("Restore from Transfer Code", "upload");
        // The dialog, not the main window, is passed as owner, so restore feedback is tied to this
        // dialog.
        restore.Click += async (_, _) => await RestoreTransferCode(dialog, code.Text, message); content.Children.Add(restore);
        dialog.ShowDialog();
    }

    /// <summary>
    /// Builds a themed, non-resizable modal dialog centred on its owner and returns it together
    /// with the empty panel that callers fill. Height follows the content but is capped at the
    /// work-area height minus 50, and that cap never falls below 420: a 1040-pixel work area gives
    /// 990, and a 400-pixel one gives 420. Content taller than the cap scrolls.
    /// </summary>
    private static (Window Dialog, StackPanel Content) PortableDialog(Window owner, string title)
    {
        var dialog = new Window
        {
            Owner = owner, Title = title, Width = 540, SizeToContent = SizeToContent.Height,
            MaxHeight = Math.Max(420, SystemParameters.WorkArea.Height - 50),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize, Icon = BrandArt.AppImage()
        };
        ShellVisuals.Theme(dialog);
        var content = new StackPanel { Margin = new Thickness(24) };
        // The vertical scrollbar appears only when the content exceeds MaxHeight.
        dialog.Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        return (dialog, content);
    }

    /// <summary>
    /// Returns the typed passphrase, or null if the dialog is dismissed. In creating mode it also
    /// shows a confirmation box and an include-logins checkbox. In unlock mode both controls are
    /// built but never added, so includeLogins always comes back false.
    /// </summary>
    private static string? AskBackupPassphrase(Window owner, bool creating, out bool includeLogins)
    {
        var (dialog, content) = PortableDialog(owner, creating ? "Protect your backup" : "Unlock your backup");
        content.Children.Add(BackupTransferView.Label(creating ? "Choose a recovery passphrase" : "Enter your recovery passphrase", 22, "#091C50", true));
        content.Children.Add(BackupTransferView.Label(
            creating ? "Use at least 20 characters, ideally five unrelated words. Save it somewhere safe. ZendaZa cannot reset it or recover a lost passphrase."
            : "This is the passphrase you chose when creating the backup, not your ZendaZa license key or email password.", 14, "#637CAB"));
        var first = new PasswordBox { Padding = new(10), Margin = new(0, 14, 0, 8), MaxLength = 1024 };
        AutomationProperties.SetName(first, "Recovery passphrase");
        content.Children.Add(first);
        var repeat = new PasswordBox { Padding = new(10), Margin = new(0, 4, 0, 8), MaxLength = 1024 };
        AutomationProperties.SetName(repeat, "Confirm recovery passphrase");
        if (creating) { content.Children.Add(BackupTransferView.Label("Confirm recovery passphrase", 14, "#091C50")); content.Children.Add(repeat); }
        var saved = new CheckBox
        {
            Content = new TextBlock { Text = "Include logins I intentionally saved in ZendaZa's password panel", TextWrapping = TextWrapping.Wrap },
            Margin = new(0, 10, 0, 10), IsChecked = false
        };
        if (creating) content.Children.Add(saved);
        var message = BackupTransferView.Label("", 14, "#B42E49");
        content.Children.Add(message);
        var ok = BackupTransferView.Action(creating ? "Create encrypted backup" : "Unlock backup", "lock");
        content.Children.Add(ok);
        ok.Click += (_, _) =>
        {
            // The strength check runs first in creating mode, so an empty passphrase there gets
            // the strength message; the empty check matters mainly in unlock mode, and the match
            // check runs last.
            if (creating && !OfflineBackupCrypto.StrongPassphrase(first.Password))
            {
                message.Text = "Use at least 20 characters with a mix of words.";
                return;
            }
            if (first.Password.Length == 0) { message.Text = "Enter your recovery passphrase."; return; }
            if (creating && first.Password != repeat.Password) { message.Text = "The passphrases do not match."; return; }
            // Setting DialogResult closes the dialog and makes ShowDialog return true; a failed
            // check leaves it open with the message shown.
            dialog.DialogResult = true;
        };
        // IsCancel lets Esc close the dialog, so ShowDialog returns false and the result is null.
        var cancel = BackupTransferView.Action("Cancel", "x", false); cancel.IsCancel = true; content.Children.Add(cancel);
        var confirmed = dialog.ShowDialog() == true;
        var result = confirmed ? first.Password : null;
        includeLogins = confirmed && saved.IsChecked == true;
        // Both boxes are cleared once the password has been read; the returned string still holds
        // the passphrase for the caller.
        first.Clear(); repeat.Clear();
        return result;
    }

    /// <summary>
    /// Runs the checks and dialogs in order (busy flag, at least one account, passphrase, optional
    /// password-manager unlock, save location); each one can stop the backup before anything is
    /// written.
    /// </summary>
    private async Task CreatePortableBackup(Window owner, TextBlock message)
    {
        if (portableBusy)
        {
            message.Text = "A backup operation is already in progress.";
            return;
        }
        if (accounts.Count == 0)
        {
            message.Text = "Add an inbox before creating a backup.";
            return;
        }
        var backupLogins = AskBackupPassphrase(owner, true, out var includeLogins);
        if (backupLogins is null) return;
        // Including saved logins requires the password manager to unlock; a failed unlock ends the
        // backup.
        if (includeLogins && !UnlockPasswordManager(owner)) return;
        var picker = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save encrypted ZendaZa backup",
            Filter = "ZendaZa encrypted backup (*.icbackup)|*.icbackup",
            FileName = "ZendaZa-" + DateTime.Now.ToString("yyyy-MM-dd") + ".icbackup",
            DefaultExt = ".icbackup", AddExtension = true, OverwritePrompt = true
        };
        if (picker.ShowDialog(owner) != true) return;
        // The busy flag is set only after every prompt has passed, so cancelling a prompt never
        // leaves it stuck.
        portableBusy = true;
        byte[]? plain = null; string? temp = null;
        try
        {
            message.Text = "Creating your encrypted backup...";
            // When there is no subscription, a null product key is passed.
            plain = OfflineSetupPayload.Serialize(PortableSetupStore.Capture(accounts, preferences, store, root, includeLogins), subscription?.BackupProductKey);
            // Encryption runs on the thread pool so the UI thread stays responsive during sealing.
            var encrypted = await Task.Run(() => OfflineBackupCrypto.Seal(plain, backupLogins));
            var destination = picker.FileName;
            // The temp file sits beside the destination with a random GUID suffix. CreateNew fails
            // rather than overwrite an existing file, and Flush(true) pushes the bytes to disk
            // before the move.
            temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await stream.WriteAsync(encrypted);
                stream.Flush(true);
            }
            // Clearing temp after the move keeps the finally block from deleting the file that now
            // holds the backup.
            File.Move(temp, picker.FileName, true); temp = null;
            message.Text = "Encrypted backup saved. Restore using ZendaZa 0.6.38 or newer to include license activation. Keep its passphrase safe; it cannot be reset.";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException
            or System.Text.Json.JsonException or ArgumentException or NotSupportedException)
        {
            message.Text = "The backup could not be saved. Check the file location and available space; your inboxes are unchanged.";
        }
        finally
        {
            // The serialized plaintext is wiped whether sealing succeeded or not, and the busy
            // flag is always reset.
            if (plain is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain);
            // Removes a temp file left behind if writing or moving failed; a failure to delete is
            // ignored.
            if (temp is not null) try { File.Delete(temp); } catch { }
            portableBusy = false;
        }
    }

    /// <summary>
    /// Returns false only if the user declines the confirmation; passing confirm as false skips the
    /// prompt entirely.
    /// </summary>
    private async Task<bool> ImportPortableSetup(Window owner, PortableSetup setup, TextBlock message, bool confirm = true)
    {
        if (confirm && MessageBox.Show(owner,
            $"Restore {setup.Mailboxes.Count} saved mailboxes?\n\nAll saved mailboxes are imported. You can remove unwanted mailboxes later. " +
            "Matching mailboxes are updated with the source names, pictures, settings, and included passwords. Mailboxes only on this computer remain. Gmail or Microsoft may ask you to sign in again.",
            "Restore ZendaZa setup", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
        {
            message.Text = "Restore canceled. Nothing was changed.";
            return false;
        }
        message.Text = "Bringing your mailboxes into ZendaZa...";
        var result = PortableSetupStore.Import(setup, catalog, accountState, store, root, preferences);
        // Reloads preferences written by the import; if the key is missing or deserializes to
        // null, the current preferences are kept.
        preferences = store.Read("preferences.v1") is { } raw ? System.Text.Json.JsonSerializer.Deserialize<ShellPreferences>(raw) ?? preferences : preferences;
        // Looks up the selected account again by Id in the refreshed list; selected becomes null
        // if that Id is no longer present.
        if (selected is not null) selected = accounts.FirstOrDefault(a => a.Id == selected.Id);
        ApplyPreferences();
        RenderRail();
        RefreshSignInTools();
        message.Text = $"{result.Added} mailboxes restored; {result.Existing} existing mailboxes updated. Sign into Gmail or Microsoft if requested.";
        // An owner other than the main window is one of the transfer dialogs, so it is closed once
        // the import finishes.
        if (!ReferenceEquals(owner, this)) owner.Close();
        // If no account is selected after the import, the first account is selected.
        if (selected is null && accounts.Count > 0) await SelectAsync(accounts[0]);
        status.Text = $"{result.Added} mailboxes added; {result.Existing} mailboxes updated. Sign into Gmail or Microsoft if requested.";
        return true;
    }

    /// <summary>
    /// Requires a working cloud connection, asks for the legacy recovery key, downloads the vault
    /// envelope, and decrypts it with that key and the cloud user id. It then converts the snapshot
    /// into a version-1 PortableSetup and hands it to ImportPortableSetup with confirmation
    /// enabled.
    /// </summary>
    private async Task RestoreLegacyBackup(Window owner, TextBlock message)
    {
        if (!await ConnectPrimaryForRestore(owner)) return;
        var (dialog, content) = PortableDialog(owner, "Restore legacy encrypted backup");
        content.Children.Add(BackupTransferView.Label("Legacy recovery key", 21, "#091C50", true));
        content.Children.Add(BackupTransferView.Label("Use the recovery key saved with your older encrypted cloud backup. It stays on this computer and is never sent to our server.", 14, "#637CAB"));
        var key = new PasswordBox { Padding = new(10), Margin = new(0, 14, 0, 12), MaxLength = 150 };
        content.Children.Add(key);
        var ok = BackupTransferView.Action("Restore legacy backup", "upload");
        content.Children.Add(ok);
        // OK closes the dialog only when the key is not blank; closing the window any other way
        // counts as a cancel.
        ok.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(key.Password)) dialog.DialogResult = true; };
        if (dialog.ShowDialog() != true) { key.Clear(); return; }
        // The key is copied out and the box cleared before any network work starts.
        var recovery = key.Password; key.Clear(); byte[]? plain = null; portableBusy = true;
        try
        {
            await RefreshCloudIdentity();
            var remote = await CloudApi<CloudRemote>("/api/desktop/vault");
            // Returning here still runs the finally block, which resets the busy flag.
            if (remote.Envelope is null) { message.Text = "No legacy cloud backup is available for this account."; return; }
            plain = CloudVaultCrypto.Open(remote.Envelope, recovery, cloud.UserId);
            var snapshot = System.Text.Json.JsonSerializer.Deserialize<CloudSnapshot>(plain) ?? throw new InvalidDataException();
            ValidateCloudSnapshot(snapshot);
            // Every mailbox field the snapshot does not carry is set to null, and DownloadFolder
            // is cleared in the restored preferences.
            var setup = new PortableSetup(1, snapshot.Mailboxes.Select(a => new PortableMailbox(a.Id, a.Provider, a.Name, a.Email,
                a.CustomName, a.SavePasswords, a.PlaceholderColor, null, a.Login, null, null, null)).ToList(),
                snapshot.Preferences with { DownloadFolder = null });
            PortableSetupStore.Validate(setup);
            await ImportPortableSetup(owner, setup, message);
        }
        catch (Exception error) when (error is System.Security.Cryptography.CryptographicException or FormatException or System.Text.Json.JsonException or IOException or InvalidOperationException or HttpRequestException or TaskCanceledException)
        {
            message.Text = "The legacy backup could not be restored. Check your account and original recovery key. Your inboxes are unchanged.";
        }
        finally { if (plain is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain); portableBusy = false; }
    }

    /// <summary>
    /// Returns true once this computer has a usable identity. Outside transfer mode, an existing
    /// token is tried first through RefreshCloudIdentity, and any error from that falls back to the
    /// sign-in dialog. In transfer mode the dialog always appears and the result is stored as a
    /// separate transfer identity.
    /// </summary>
    private async Task<bool> ConnectPrimaryForRestore(Window owner, bool forTransfer = false)
    {
        if (!forTransfer && cloud.Token is not null)
        {
            try { await RefreshCloudIdentity(); return true; } catch { }
        }
        var (dialog, content) = PortableDialog(owner, "Sign in to ZendaZa");
        content.Children.Add(BackupTransferView.Label("Connect your primary account", 22, "#091C50", true));
        content.Children.Add(BackupTransferView.Label("Sign in on the ZendaZa website and approve this computer. Your email-provider sign-in is separate.", 14, "#637CAB"));
        var message = BackupTransferView.Label("", 14, "#637CAB"); content.Children.Add(message);
        var codeBox = new TextBox { IsReadOnly = true, FontSize = 22, Margin = new(0, 12, 0, 12) };
        content.Children.Add(codeBox);
        var copy = BackupTransferView.Action("Copy connection code", "copy", false);
        // Clipboard.SetText can throw when another process holds the clipboard; in that case the
        // user is told to copy the code by hand.
        copy.Click += (_, _) => { try { if (codeBox.Text.Length > 0) Clipboard.SetText(codeBox.Text); } catch { message.Text = "Select the code and press Ctrl+C."; } };
        content.Children.Add(copy);
        var connect = BackupTransferView.Action("Sign in on website", "user");
        content.Children.Add(connect);
        // Closing the dialog, including through DialogResult, cancels the token so any pending
        // delay or poll stops.
        using var cancel = new CancellationTokenSource();
        dialog.Closed += (_, _) => cancel.Cancel();
        var connected = false;
        connect.Click += async (_, _) =>
        {
            connect.IsEnabled = false;
            try
            {
                // The verifier is 32 random bytes written as 64 lowercase hex characters. The
                // challenge is the SHA-256 of that hex text, also as lowercase hex, and only the
                // challenge is sent at start.
                var verifier = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
                var challenge = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(verifier))).ToLowerInvariant();
                var start = await CloudApi<System.Text.Json.JsonElement>("/api/desktop/connect", new
                { challenge, name = Environment.MachineName[..Math.Min(60, Environment.MachineName.Length)] }, false);
                codeBox.Text = start.GetProperty("userCode").GetString() ?? "";
                var url = "https://account-portal.example/account/connect/#code=" + Uri.EscapeDataString(codeBox.Text);
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                message.Text = "Approve this computer on the website, then return here.";
                // Up to 115 polls five seconds apart give the website about 575 seconds to approve
                // this computer.
                for (var i = 0; i < 115; i++)
                {
                    await Task.Delay(5000, cancel.Token);
                    var poll = await CloudApi<System.Text.Json.JsonElement>("/api/desktop/connect/poll",
                        new { device = start.GetProperty("deviceCode").GetString(), verifier }, false);
                    // Checked again after the request, so a dialog closed while a poll was in
                    // flight never saves credentials.
                    cancel.Token.ThrowIfCancellationRequested();
                    // A poll without a token means approval is still pending.
                    if (!poll.TryGetProperty("token", out var token)) continue;
                    var user = System.Text.Json.JsonSerializer.Deserialize<CloudUser>(poll.GetProperty("user"), CloudJson)!;
                    // Guid.Empty means no account was connected before; a different user from the
                    // one already stored is refused, and polling stops.
                    if (!forTransfer && cloud.UserId != Guid.Empty && cloud.UserId != user.Id)
                    { message.Text = "Use this computer's previously connected primary account."; return; }
                    if (forTransfer) SaveTransferIdentity(new TransferIdentity(user.Id, token.GetString()!, user.Email));
                    else SaveCloud(cloud with { Token = token.GetString()!, UserId = user.Id, Email = user.Email });
                    // Setting connected before DialogResult closes the dialog lets the method
                    // return true once ShowDialog returns.
                    connected = true; dialog.DialogResult = true; return;
                }
                message.Text = "Connection expired. Try again.";
            }
            catch (OperationCanceledException) { return; }
            catch { message.Text = "Could not connect. Try again; your local inboxes are unchanged."; }
            finally { connect.IsEnabled = true; }
        };
        dialog.ShowDialog();
        // Stays false unless a token was received and saved while the dialog was open.
        return connected;
    }
}
