/*
 * Provides the main window's cloud backup and restore flows, drag-to-reorder for sidebar
 * mailboxes, the manual "Add mailbox" form, and password capture from WebView2 sign-in pages.
 * Restore downloads the remote envelope, decrypts it with a recovery key, merges missing mailboxes
 * into the account list and commits them through the catalog, then replaces the preferences. The
 * backup dialog helpers read and write the same shared state: cloudBusy, cloud, store, accounts
 * and accountState. Drag handlers on every sidebar button share draggingMailbox and
 * mailboxDragToken, and only one mailbox drag can run at a time.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
namespace ZenviTix.WebShell;
public sealed partial class WebShellWindow : Window
{
    /// <summary>
    /// Restores cloud
    /// </summary>
    private async Task RestoreCloudAsync(PasswordBox keyBox, Window dialog, TextBlock message, Button restore, Button copyRecovery)
    {
        // The flag is set before the first await, so a second click returns here. Because this
        // return happens outside the try, the finally never clears a flag that this call did not
        // set.
        if (this.cloudBusy)
        {
            message.Text = "Wait for the current backup to finish."; return;
        }
        this.cloudBusy = true;
        restore.IsEnabled = false;
        // Declared outside the try so the finally can zero the decrypted bytes on every path,
        // including a declined confirmation and any exception.
        byte[]? plaintext = null;
        try
        {
            await this.RefreshCloudIdentity();
            CloudRemote remote = await this.CloudApi<CloudRemote>("/api/desktop/vault", null, true);
            if (remote.Envelope == null)
                throw new InvalidOperationException("No cloud backup exists yet.");
            // A blank key box falls back to the recovery key already stored on this PC. If neither
            // exists, the restore stops with a prompt.
            var key = string.IsNullOrWhiteSpace(keyBox.Password) ? this.cloud.RecoveryKey : keyBox.Password;
            if (key == null) throw new InvalidOperationException("Enter the recovery key from your first computer.");
            // The signed-in user id is passed along with the key. A CryptographicException from
            // here is caught below and reported as a wrong key or an altered backup.
            plaintext = CloudVaultCrypto.Open(remote.Envelope, key, this.cloud.UserId);
            var snap = JsonSerializer.Deserialize<CloudSnapshot>(plaintext) ?? throw new InvalidOperationException("Invalid backup.");
            // The snapshot is validated before the user is asked anything and before any local
            // data is written.
            ValidateCloudSnapshot(snap);
            if (MessageBox.Show(dialog, "Add missing mailboxes and restore appearance from this backup? Existing mailboxes, saved logins and sessions will be kept. Provider sign-in/MFA may still be needed.", "Restore backup", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            // The current local data, produced by CloudPlaintext, is stored under its own key
            // before anything is merged.
            this.store.Write("cloud-before-restore.v1", this.CloudPlaintext());
            var merged = this.accounts.ToList();
            foreach (CloudMailbox remoteMailbox in snap.Mailboxes)
            {
                // A remote mailbox matches a local one by id or by the same email. A match is
                // never overwritten. Its saved login is filled in only when the providers are
                // equal and no login is stored yet, so a Gmail backup entry matching a local
                // "Other" mailbox adds nothing.
                var existing = merged.FirstOrDefault(x => x.Id == remoteMailbox.Id || SignInPolicy.SameEmail(x.Email, remoteMailbox.Email));
                if (existing != null)
                {
                    if (remoteMailbox.Login != null && existing.Provider == remoteMailbox.Provider &&
                        this.store.Read($"manual-login:{existing.Id:N}") == null)
                        this.store.Write($"manual-login:{existing.Id:N}", JsonSerializer.SerializeToUtf8Bytes(remoteMailbox.Login));
                    continue;
                }
                // Only the listed remote fields are carried over; the remaining constructor
                // arguments are left null.
                var imported = new WebAccount(remoteMailbox.Id, remoteMailbox.Name, remoteMailbox.Provider, remoteMailbox.Email,
                    remoteMailbox.CustomName, null, remoteMailbox.SavePasswords,
                    null, null, null, remoteMailbox.PlaceholderColor,
                    null, null, null);
                // An id still held by a mailbox pending removal gets a fresh Guid, so the import
                // cannot collide with that entry.
                if (this.accountState.PendingRemoval.Any(x => x.Id == imported.Id)) imported = imported with { Id = Guid.NewGuid() };
                merged.Add(imported);
                // The saved login is written under the final id, after any re-id above.
                if (remoteMailbox.Login != null)
                    this.store.Write($"manual-login:{imported.Id:N}", JsonSerializer.SerializeToUtf8Bytes(remoteMailbox.Login));
            }
            // Pending removals and the current selection are passed through unchanged with the
            // merged list.
            this.catalog.CommitLists(this.accountState, merged, this.accountState.PendingRemoval, this.selected?.Id);
            // All preferences come from the backup except DownloadFolder, which stays as this PC's
            // path.
            this.preferences = snap.Preferences with { DownloadFolder = this.preferences.DownloadFolder };
            this.store.Write("preferences.v1", JsonSerializer.SerializeToUtf8Bytes(this.preferences));
            this.ApplyPreferences();
            // Records the key that worked and the server revision, and clears LastHash.
            this.SaveCloud(this.cloud with { RecoveryKey = key, Revision = remote.Revision, LastHash = null });
            keyBox.Clear(); copyRecovery.IsEnabled = true; this.RenderRail(); this.RefreshSignInTools();
            message.Text = "Your mailboxes are restored in the sidebar. Select each mailbox and use InboxCabin saved emails → Use saved login on its sign-in screen. Complete Microsoft/Google sign-in and MFA where requested. Existing sessions were preserved.";
        }
        catch (CryptographicException)
        { message.Text = "This recovery key cannot unlock the backup, or the backup was changed. Nothing was imported."; }
        catch (Exception ex) { message.Text = ex.Message; }
        finally
        {
            if (plaintext != null) CryptographicOperations.ZeroMemory(plaintext);
            this.cloudBusy = false; restore.IsEnabled = true;
        }
    }
    /// <summary>
    /// The button stays disabled until BackupCloudAsync finishes, whether it succeeds or throws.
    /// Afterwards the dialog shows whatever cloudStatus then holds.
    /// </summary>
    private async Task BackupCloudFromDialogAsync(TextBlock message, Button backup, Func<Task>? refreshReadiness = null)
    {
        backup.IsEnabled = false;
        try
        {
            await this.BackupCloudAsync();
            message.Text = this.cloudStatus;
            if (refreshReadiness != null) await refreshReadiness();
        }
        finally { backup.IsEnabled = true; }
    }
    /// <summary>
    /// Refreshes the backup dialog's summary, saved-login buttons and cloud state.
    /// </summary>
    private async Task RefreshCloudBackupReadinessAsync(TextBlock readiness, StackPanel loginList, Button create, Button restore, PasswordBox recovery, TextBlock message, Window dialog, Func<Task>? refreshReadiness)
    {
        // A mailbox counts as having a saved login when the store holds a manual-login entry for
        // its id.
        int savedLogins = this.accounts.Count(a => this.store.Read($"manual-login:{a.Id:N}") != null);
        // The "g" format gives the short local date and time. When no upload is recorded, fallback
        // text is shown instead.
        readiness.Text = $"{this.accounts.Count} local mailboxes; {savedLogins} InboxCabin saved logins. Last successful upload: {this.cloud.LastBackupAt?.ToLocalTime().ToString("g") ?? "Not recorded on this PC"}.";
        loginList.Children.Clear();
        // The buttons are built from a copy of the account list taken at this point.
        foreach (var mailbox in this.accounts.ToArray())
        {
            bool saved = this.store.Read($"manual-login:{mailbox.Id:N}") != null;
            var identityButton = new Button
            {
                Content = $"{(saved ? "Saved: " : "Save login: ")}{mailbox.Email ?? mailbox.Name}",
                Margin = new Thickness(0, 3, 0, 3)
            };
            // Each button opens the saved-login view for its mailbox, then reruns the refresh so
            // labels and counts update.
            identityButton.Click += async (_, _) =>
            {
                this.ShowSavedLogin(mailbox, dialog, null);
                if (refreshReadiness != null) await refreshReadiness();
            };
            loginList.Children.Add(identityButton);
        }
        // Without a cloud token, only the local summary is shown and no server call is made.
        if (this.cloud.Token == null) return;
        try
        {
            var remote = await this.CloudApi<CloudRemote>("/api/desktop/vault", null, true);
            // Creating is allowed only while the server reports revision 0. Restoring is allowed
            // only when an envelope exists.
            create.IsEnabled = remote.Revision == 0; restore.IsEnabled = remote.Envelope != null;
            // When a backup exists but this PC has no recovery key, focus moves to the key box.
            if (remote.Envelope != null && this.cloud.RecoveryKey == null)
            {
                message.Text = "An encrypted backup is ready. Enter the recovery key from your original PC, then choose Restore using recovery key.";
                recovery.Focus();
            }
            else if (remote.Revision == 0)
                message.Text = "No cloud backup exists yet. On your original PC, choose Set up a new encrypted backup and save its recovery key.";
            readiness.Text += $" Cloud backup: {(remote.Envelope == null ? "not created yet." : $"available (revision {remote.Revision}).")}";
        }
        catch (Exception ex) { message.Text = ex.Message; }
    }
    /// <summary>
    /// Lets the user reorder a sidebar mailbox by dragging it onto another one.
    /// </summary>
    private void AttachMailboxDrag(WebAccount account, Button button, Border marker)
    {
        // Each button keeps its own press point, which is cleared on release or when a drag
        // starts.
        Point? pressedAt = null;
        button.PreviewMouseLeftButtonDown += (_, e) => pressedAt = e.GetPosition(button);
        button.PreviewMouseLeftButtonUp += (_, _) => pressedAt = null;
        button.PreviewMouseMove += (_, e) =>
        {
            // A drag starts only after a press on this button, with the left button still down and
            // no other mailbox drag running.
            if (pressedAt is not Point start || e.LeftButton != MouseButtonState.Pressed || this.draggingMailbox.HasValue) return;
            var position = e.GetPosition(button);
            // Movement under the system drag threshold on both axes is still treated as a click.
            if (Math.Abs(position.X - start.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(position.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            pressedAt = null;
            this.draggingMailbox = account.Id;
            e.Handled = true;
            // Mouse capture is released before DoDragDrop, which runs until the drop ends. The
            // finally then clears the drag state and rebuilds the rail whatever the outcome.
            button.ReleaseMouseCapture();
            try { DragDrop.DoDragDrop(button, new DataObject(MailboxDragFormat, this.mailboxDragToken), DragDropEffects.Move); }
            finally
            {
                this.draggingMailbox = null;
                this.RenderRail();
            }
        };
        // The data must be the very token object this window created, so data from elsewhere in
        // the same format is rejected.
        bool IsMailboxDrag(DragEventArgs e) =>
            this.draggingMailbox.HasValue && e.Data.GetDataPresent(MailboxDragFormat, false) &&
            ReferenceEquals(e.Data.GetData(MailboxDragFormat, false), this.mailboxDragToken);
        button.DragOver += (_, e) =>
        {
            e.Handled = true;
            bool valid = IsMailboxDrag(e) && this.draggingMailbox != account.Id;
            e.Effects = valid ? DragDropEffects.Move : DragDropEffects.None;
            marker.Visibility = valid ? Visibility.Visible : Visibility.Collapsed;
            // The marker shows which half is targeted. For a 40-pixel button, Y = 25 is at least
            // 20, so the marker goes to the bottom.
            marker.VerticalAlignment = e.GetPosition(button).Y >= button.ActualHeight / 2 ? VerticalAlignment.Bottom : VerticalAlignment.Top;
        };
        button.DragLeave += (_, _) => marker.Visibility = Visibility.Collapsed;
        button.Drop += (_, e) =>
        {
            e.Handled = true;
            marker.Visibility = Visibility.Collapsed;
            e.Effects = DragDropEffects.None;
            if (!IsMailboxDrag(e) || this.draggingMailbox == account.Id) return;
            // The lower-half test is the same one used for the marker, so the drop matches what
            // was shown.
            var reordered = MailboxOrdering.Insert(this.accounts, this.draggingMailbox!.Value, account.Id, e.GetPosition(button).Y >= button.ActualHeight / 2);
            try
            {
                // If no mailbox is selected, the stored SelectedId is kept. On an IO or access
                // failure, the effect stays None and the user is told the order did not change.
                this.catalog.CommitLists(this.accountState, reordered, this.accountState.PendingRemoval, this.selected?.Id ?? this.accountState.SelectedId);
                e.Effects = DragDropEffects.Move;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { MessageBox.Show(this, "The mailbox order could not be saved. Your previous order is unchanged. Please try again.", "Mailbox order"); }
        };
    }
    /// <summary>
    /// Returns null if the dialog is cancelled. When routeId is given, the confirmation prompt is
    /// skipped and the route id is stored on the new account.
    /// </summary>
    private WebAccount? ShowManualAccountForm(string? routeId = null)
    {
        WebAccount? created = null;
        var dialog = new Window { Owner = this, Title = "Add mailbox", Width = 500, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var panel = new StackPanel { Margin = new Thickness(24) };
        // Fields are added in call order, which puts the error text between the sign-in field and
        // the name field.
        TextBox Field(string label, string text = "")
        {
            panel.Children.Add(BackupTransferView.Label(label, 14, "#091C50", true));
            var box = new TextBox { Text = text, Padding = new Thickness(8), Margin = new Thickness(0, 4, 0, 10) };
            panel.Children.Add(box); return box;
        }
        var email = Field("Email address");
        var url = Field("Public inbox website, for example https://mail.yahoo.com");
        var login = Field("Sign-in website only if your provider uses a separate login address. Leave blank for ordinary providers.");
        var error = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
        panel.Children.Add(error);
        var name = Field("Optional sidebar name");
        var save = new Button { Content = "Add mailbox", Padding = new Thickness(18, 9, 18, 9), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        save.Click += (_, _) =>
        {
            // The lowercased email must come back unchanged from EmailFromLabel, which rejects
            // anything that is not a bare address.
            var normalized = email.Text.Trim().ToLowerInvariant();
            var inbox = url.Text.Trim();
            // Trailing slashes are removed so the login address is compared in a consistent form.
            var loginUrl = login.Text.Trim().TrimEnd('/');
            if (AccountIdentity.EmailFromLabel(normalized) != normalized) { error.Text = "Enter a valid email address."; return; }
            if (!ProviderDirectory.PublicHttps(inbox)) { error.Text = "Enter the HTTPS inbox website address, not a signup link."; return; }
            // A blank sign-in website means the provider signs in on the inbox website itself.
            if (loginUrl.Length == 0) loginUrl = new Uri(inbox).GetLeftPart(UriPartial.Authority);
            if (!ProviderDirectory.ValidOther(inbox, loginUrl)) { error.Text = "The login website must look like https://accounts.example.com. Do not enter a password here."; return; }
            if (routeId == null && MessageBox.Show(dialog, "Allow manual password filling only on " + loginUrl + " for this mailbox? Check this matches your provider's official sign-in page.", "Confirm sign-in website", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            // A blank name falls back to CompanyName for the email. The placeholder colour is
            // chosen from the existing accounts.
            created = new WebAccount(Guid.NewGuid(), string.IsNullOrWhiteSpace(name.Text) ? AccountIdentity.CompanyName(normalized) : name.Text.Trim(), "Other", normalized, null, null, null, null, null, null, PlaceholderPalette.Next(this.accounts), inbox, loginUrl, routeId);
            dialog.DialogResult = true;
        };
        panel.Children.Add(save);
        dialog.Content = panel;
        if (dialog.ShowDialog() != true || created == null) return null;
        var result = created;
        // An existing "Other" mailbox with the same email and the same webmail URL (or route id)
        // is returned instead of the new one, so callers may receive an account that already
        // exists.
        return this.accounts.FirstOrDefault(a => a.Provider == "Other" &&
            (a.WebmailUrl == result.WebmailUrl || routeId != null && a.RouteId == routeId) &&
            SignInPolicy.SameEmail(a.Email, result.Email)) ?? result;
    }
    /// <summary>
    /// Offers to remember a password only from the mailbox's trusted sign-in pages.
    /// </summary>
    private void AttachPasswordCapture(WebAccount account, CoreWebView2 core)
    {
        core.WebMessageReceived += (_, e) =>
        {
            // The account is looked up again for each message, so a changed or removed mailbox is
            // honoured. A per-mailbox SavePasswords value overrides the global preference.
            var current = this.accounts.FirstOrDefault(a => a.Id == account.Id);
            if (current == null || !(current.SavePasswords ?? this.preferences.SavePasswords)) return;
            var candidate = PasswordCapturePolicy.Candidate(current, e.Source, e.WebMessageAsJson);
            if (candidate != null)
            {
                var capturedAt = DateTimeOffset.UtcNow;
                // A newer candidate replaces any pending one for the same mailbox. Expiry is
                // started without awaiting and is given the capture time.
                this.pendingPasswords[account.Id] = (candidate, capturedAt);
                _ = this.ExpirePasswordCandidate(account.Id, capturedAt);
            }
        };
        // Web messages are re-enabled at each navigation only when the target's origin is allowed
        // for this mailbox. An unparsable URI disables them.
        core.NavigationStarting += (_, e) =>
            core.Settings.IsWebMessageEnabled = Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) &&
                PasswordCapturePolicy.Allowed(account, uri.GetLeftPart(UriPartial.Authority));
    }
}
