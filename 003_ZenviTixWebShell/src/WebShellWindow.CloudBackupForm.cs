/*
 * Handles the buttons of the cloud backup settings dialog: linking the computer to an online
 * account, creating the first encrypted backup, restoring from one, uploading a backup on demand
 * and copying the recovery key. All the handlers share the connection state in window.cloud, which is
 * replaced whole through window.SaveCloud, and the window.cloudBusy flag, which stops create and restore
 * from overlapping. Connecting must happen before the other actions, because it is what stores the
 * token and user id. After a change, most handlers call refreshReadiness, if it is set, so the
 * dialog can update.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Shell;
using ZenviTix.Infrastructure;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace ZenviTix.WebShell;

public sealed partial class WebShellWindow : Window
{
    private sealed partial class CloudBackupForm
    {
        internal void CopyRecoveryClicked(object sender, RoutedEventArgs e)
        {
            try {
                // A missing key returns silently and leaves the message as it was.
                if (window.cloud.RecoveryKey == null) {
                    return;
                }

                // Clipboard.SetText can throw while another process holds the clipboard, so the
                // catch below turns that into a retry prompt.
                System.Windows.Clipboard.SetText(window.cloud.RecoveryKey);

                message.Text = "Recovery key copied. Save it in your password manager and keep it private.";
            }
            catch {
                message.Text =
                  "Could not copy the recovery key. Try again.";
            }
        }

        internal async void ConnectClicked(object sender, RoutedEventArgs e)
        {
            // The verifier is 32 random bytes written as 64 lowercase hex characters. Only its
            // SHA-256 hash is sent first, and the raw verifier goes out only in the poll requests,
            // so the server can check that the poller is the same client that started the request.
            string code = Convert.ToHexString(
              RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            string challenge = Convert.ToHexString(
              SHA256.HashData(Encoding.UTF8.GetBytes(code))).ToLowerInvariant();

            connect.IsEnabled = false;

            // This is read before any await, so the setting saved on success is the one that held
            // when the button was pressed.
            bool cloudWasEnabled = window.cloud.Enabled;

            using CancellationTokenSource stop = new();
            // Closing the dialog cancels the pending Task.Delay. That throws an
            // OperationCanceledException, which the catch reports as a cancellation.
            System.EventHandler closed =
              (_, _) => stop.Cancel();
            dialog.Closed += closed;

            try {
                JsonElement pending =
                  await window.CloudApi<JsonElement>(
                    "/api/desktop/connect",
                    new {
                        codeChallenge = challenge,
                        deviceName =
                        Environment.MachineName.Length > 60
                          ? Environment.MachineName.Substring(0, 60)
                          : Environment.MachineName
                    },
                    false);

                string? userCode = pending.GetProperty("userCode")
                  .GetString();
                connectionCode.Text = userCode;
                connectionCode.Visibility = copyCode.Visibility =
                  Visibility.Visible;
                copyCode.Content = "Copy connection code";
                message.Text =
                  "On the website, enter this connection code: " +
                  userCode + ". Approve only this computer.";
                Process.Start(
                  new ProcessStartInfo(
                    "https://account.example/account/connect/#code=" +
                    Uri.EscapeDataString(userCode ?? ""))
                  { UseShellExecute = true });

                // This polls up to 115 times with a 5-second wait before each poll, which is about
                // 575 seconds in all, before reporting that the connection has expired.
                for (int attempt = 0; attempt < 115; attempt++) {
                    await Task.Delay(5000, stop.Token);

                    JsonElement result =
                      await window.CloudApi<JsonElement>(
                        "/api/desktop/connect/poll",
                        new {
                            deviceCode =
                            pending.GetProperty("deviceCode")
                              .GetString(),
                            verifier = code
                        },
                        false);

                    // A poll result without a token means approval is still pending, and the loop
                    // simply waits again.
                    if (result.TryGetProperty(
                          "token",
                          out JsonElement token)) {

                        CloudUser user =
                          JsonSerializer.Deserialize<CloudUser>(
                            result.GetProperty("user"),
                            CloudJson)!;

                        // Guid.Empty means this computer has never been linked. A different
                        // non-empty id is refused, so one computer's backups are never mixed
                        // across two accounts.
                        if (window.cloud.UserId != Guid.Empty &&
                            window.cloud.UserId != user.Id) {
                            throw new InvalidOperationException(
                              "This computer is connected to another account. Use that account to avoid mixing backups.");
                        }

                        // Only the connection fields change, and the recovery key, revision and
                        // other fields are kept from the current window.cloud.
                        window.SaveCloud(
                          window.cloud with {
                              Enabled = cloudWasEnabled,
                              Token = token.GetString(),
                              UserId = user.Id,
                              Email = user.Email
                          });
                        identity.Text =
                          "Primary email: " + user.Email;
                        message.Text =
                          "Connected. Checking your encrypted backup…";

                        if (refreshReadiness != null)
                            await refreshReadiness();

                        return;
                    }
                }

                message.Text = "Connection expired. Try again.";
            } catch (Exception ex) {
                message.Text = ex is OperationCanceledException
                  ? "Connection canceled."
                  : ex.Message;
            } finally {
                // The handler is detached before the using disposes stop, because a later dialog
                // close would otherwise call Cancel on a disposed source, and that throws.
                dialog.Closed -= closed;
                connect.IsEnabled = true;
                connectionCode.Clear();
                connectionCode.Visibility = copyCode.Visibility =
                  Visibility.Collapsed;
            }
        }

        internal async void CreateBackupClicked(object sender, RoutedEventArgs e)
        {
            // The same flag guards restore, so the two vault operations never run at the same
            // time.
            if (window.cloudBusy) {
                message.Text = "Wait for the current backup to finish.";
                return;
            }

            window.cloudBusy = true;
            create.IsEnabled = false;

            bool created = false;

            try {
                // The identity is refreshed before the vault is read, so the check below uses the
                // current account.
                await window.RefreshCloudIdentity();

                CloudRemote remote =
                  await window.CloudApi<CloudRemote>("/api/desktop/vault", null, true);

                // A revision of zero is taken to mean that no backup exists yet. Any other value
                // stops the flow and points the user to Restore, so no new key can replace an
                // existing backup.
                if (remote.Revision != 0)
                    throw new InvalidOperationException(
                      "A backup already exists. Enter its recovery key and choose Restore.");

                string key = CloudVaultCrypto.NewRecoveryKey();

                Window keyDialog = new Window {
                    Owner = dialog,
                    Title = "Save your recovery key",
                    Width = 580,
                    Height = 290,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };

                StackPanel content = new StackPanel { Margin = new Thickness(20) };
                keyDialog.Content = content;

                content.Children.Add(new TextBlock {
                    Text = "Save this key in your password manager before continuing. Anyone with the key and account access can decrypt your backup.",
                    TextWrapping = TextWrapping.Wrap
                });
                content.Children.Add(new TextBox {
                    Text = key,
                    IsReadOnly = true,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 15, 0, 15)
                });

                Button saved = new Button { Content = "I saved the recovery key" };
                content.Children.Add(saved);
                saved.Click += (_, _) => keyDialog.DialogResult = true;

                // Closing the key window without pressing the button returns null or false. The
                // key is then dropped without being saved, and the finally still clears the busy
                // state.
                if (!keyDialog.ShowDialog().GetValueOrDefault())
                    return;

                // Revision is reset to 0 and LastHash to null, so the first upload starts from a
                // clean state for the new key.
                window.SaveCloud(window.cloud with { RecoveryKey = key, Revision = 0, LastHash = null });
                created = true;
                copyRecovery.IsEnabled = true;
                message.Text = "Recovery key saved locally. Uploading your first encrypted backup…";
            } catch (Exception ex) {
                message.Text = ex.Message;
            } finally {
                window.cloudBusy = false;
                create.IsEnabled = true;
            }

            // The upload runs only after the finally has cleared cloudBusy and re-enabled the
            // button, outside the guarded section.
            if (!created)
                return;

            await window.BackupCloudAsync();
            message.Text = window.cloudStatus;

            if (refreshReadiness != null)
                await refreshReadiness();
        }

        internal async void RestoreClicked(object sender, RoutedEventArgs e)
        {
            if (window.cloudBusy) {
                message.Text = "Wait for the current backup to finish.";
                return;
            }

            window.cloudBusy = true;
            restore.IsEnabled = false;

            byte[]? plaintext = null;

            try {
                await window.RefreshCloudIdentity();

                CloudRemote remote =
                  await window.CloudApi<CloudRemote>("/api/desktop/vault", null, true);

                if (remote.Envelope == null)
                    throw new InvalidOperationException("No cloud backup exists yet.");

                // A key typed into the password box takes priority, and the key stored locally is
                // the fallback.
                string? key = string.IsNullOrWhiteSpace(recovery.Password)
                  ? window.cloud.RecoveryKey
                  : recovery.Password;

                if (key == null)
                    throw new InvalidOperationException("Enter the recovery key from your first computer.");

                // The account's user id is passed along with the key. A wrong key or a changed
                // envelope surfaces as a CryptographicException, which the catch below reports as
                // "nothing was imported".
                plaintext = CloudVaultCrypto.Open(remote.Envelope, key, window.cloud.UserId);

                CloudSnapshot snapshot =
                  JsonSerializer.Deserialize<CloudSnapshot>(plaintext)
                  ?? throw new InvalidOperationException("Invalid backup.");

                ValidateCloudSnapshot(snapshot);

                // Declining here returns through the finally, so the decrypted bytes are still
                // wiped and the busy state is cleared.
                if (MessageBox.Show(
                      dialog,
                      "Add missing mailboxes and restore appearance from this backup? Existing mailboxes, saved logins and sessions will be kept. Provider sign-in/MFA may still be needed.",
                      "Restore backup",
                      MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                    return;

                // Whatever window.CloudPlaintext returns is stored before any local list or
                // preference is changed.
                window.store.Write("cloud-before-restore.v1", window.CloudPlaintext());

                List<WebAccount> mailboxes = window.accounts.ToList();

                foreach (CloudMailbox mailbox in snapshot.Mailboxes) {
                    // A backup mailbox matches a local one by id or by the same email, so the same
                    // address saved under a different id is not added twice.
                    WebAccount? existing = mailboxes.FirstOrDefault(
                      x => x.Id == mailbox.Id || SignInPolicy.SameEmail(x.Email, mailbox.Email));

                    if (existing != null) {
                        // A saved login is added to an existing mailbox only when the providers
                        // match and the mailbox has no saved login yet. A local login is never
                        // overwritten.
                        if (mailbox.Login != null &&
                            existing.Provider == mailbox.Provider &&
                            window.store.Read("manual-login:" + existing.Id.ToString("N")) == null)
                            window.store.Write(
                              "manual-login:" + existing.Id.ToString("N"),
                              JsonSerializer.SerializeToUtf8Bytes<SavedLogin>(mailbox.Login));
                    } else {
                        WebAccount imported = new WebAccount(
                          mailbox.Id, mailbox.Name, mailbox.Provider, mailbox.Email,
                          mailbox.CustomName, null, mailbox.SavePasswords, null, null,
                          null, mailbox.PlaceholderColor, null, null, null);

                        // If the id is still waiting in PendingRemoval, the import gets a fresh
                        // id, so it cannot be confused with the entry being removed.
                        if (window.accountState.PendingRemoval.Any(x => x.Id == imported.Id))
                            imported = imported with { Id = Guid.NewGuid() };

                        mailboxes.Add(imported);

                        if (mailbox.Login != null)
                            window.store.Write(
                              "manual-login:" + imported.Id.ToString("N"),
                              JsonSerializer.SerializeToUtf8Bytes<SavedLogin>(mailbox.Login));
                    }
                }

                // Adding mailboxes is the only change made to the lists. The pending removals and
                // the current selection are passed back as they were.
                window.catalog.CommitLists(
                  window.accountState, mailboxes, window.accountState.PendingRemoval, window.selected?.Id);
                // Preferences come from the backup, except for the download folder, which stays
                // local.
                window.preferences = snapshot.Preferences with {
                    DownloadFolder = window.preferences.DownloadFolder
                };
                window.store.Write(
                  "preferences.v1",
                  JsonSerializer.SerializeToUtf8Bytes<ShellPreferences>(window.preferences));
                window.ApplyPreferences();
                // The revision is taken from the server and LastHash is cleared, so later uploads
                // continue from the restored revision.
                window.SaveCloud(window.cloud with {
                    RecoveryKey = key,
                    Revision = remote.Revision,
                    LastHash = null
                });
                recovery.Clear();
                copyRecovery.IsEnabled = true;
                window.RenderRail();
                window.RefreshSignInTools();
                message.Text = "Your mailboxes are restored in the sidebar. Select each mailbox and use ZendaZa saved emails → Use saved login on its sign-in screen. Complete Microsoft/Google sign-in and MFA where requested. Existing sessions were preserved.";
            } catch (CryptographicException) {
                message.Text = "This recovery key cannot unlock the backup, or the backup was changed. Nothing was imported.";
            } catch (Exception ex) {
                message.Text = ex.Message;
            } finally {
                // Runs on every path, including the user's No and any failure, so the decrypted
                // snapshot bytes never stay in memory after the handler ends.
                if (plaintext != null)
                    CryptographicOperations.ZeroMemory(plaintext);
                window.cloudBusy = false;
                restore.IsEnabled = true;
            }
        }

        internal async void BackupClicked(object sender, RoutedEventArgs e)
        {
            // The button stays disabled until the upload and the refresh finish, and the finally
            // re-enables it even if either one throws.
            backup.IsEnabled = false;

            try {
                await window.BackupCloudAsync();
                message.Text = window.cloudStatus;

                if (refreshReadiness != null)
                    await refreshReadiness();
            } finally {
                backup.IsEnabled = true;
            }
        }

        internal bool HasSavedLogin(WebAccount account)
        {
            // This key has the same shape that restore writes: the id in "N" format, which is 32
            // hex digits without hyphens.
            return window.store.Read(
              "manual-login:" + account.Id.ToString("N")) != null;
        }

        internal async void RefreshClicked(object sender, RoutedEventArgs e)
        {
            if (refreshReadiness != null) await refreshReadiness();
        }

        internal void OpenAccountClicked(object sender, RoutedEventArgs e)
        {
            window.OpenExternal("https://account.example/account/");
        }

        internal void DialogClosed(object? sender, EventArgs e)
        {
            // Clearing the password box when the dialog closes keeps a typed recovery key from
            // remaining there for the next time the dialog opens.
            recovery.Clear();
        }
    }
}
