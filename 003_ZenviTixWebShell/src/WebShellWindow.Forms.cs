/*
 * Drives two dialogs of the shell window: a bug report form that posts its fields as JSON and
 * reports the outcome in a coloured notice, and a cloud backup form. The backup form toggles
 * backup, links this computer to an account by showing a connection code and polling until the
 * site approves it, then creates the first recovery key and uploads. The backup handlers read and
 * replace the window's `cloud` record through `SaveCloud`. They coordinate through the window's
 * `cloudBusy` flag and call the optional `refreshReadiness` callback after state changes.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZenviTix.Licensing;

namespace ZenviTix.WebShell;

public sealed partial class WebShellWindow : Window
{
    private sealed partial class BugReportForm
    {
        public TextBox email, subject, body;
        public Button send;
        public TextBlock result;
        public Border notice;

        internal void ShowNotice(string text, string kind = "error")
        {
            result.Text = text;
            notice.Visibility = Visibility.Visible;
            // Any kind other than "success" or "sending" falls through to the red error palette,
            // so a misspelled kind still renders as an error.
            result.Foreground = ShellVisuals.Brush(kind == "success" ? "#21633B" : kind == "sending" ? "#24527B" : "#9B293D");
            notice.Background = ShellVisuals.Brush(kind == "success" ? "#EDF8F0" : kind == "sending" ? "#EDF5FC" : "#FFF1F2");
            notice.BorderBrush = ShellVisuals.Brush(kind == "success" ? "#B9DEC4" : kind == "sending" ? "#C1D9ED" : "#EDC3CA");
        }

        internal async void SendReport(object sender, RoutedEventArgs e)
        {
            var address = email.Text.Trim();
            // The address passes only if `EmailFromLabel` returns exactly its lowercased, trimmed
            // form, so any normalisation or extraction by that method counts as invalid; subject
            // and body must also contain non-whitespace text.
            if (AccountIdentity.EmailFromLabel(address) != address.ToLowerInvariant() || string.IsNullOrWhiteSpace(subject.Text) || string.IsNullOrWhiteSpace(body.Text))
            {
                ShowNotice("Enter a valid email, subject, and description.", "error");
                return;
            }
            // Send stays disabled while the request is in flight, which prevents duplicate
            // submissions from repeated clicks.
            send.IsEnabled = false;
            ShowNotice("Sending your report…", "sending");
            try
            {
                using HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };
                using StringContent content = new(JsonSerializer.Serialize(new { kind = "BugReport", email = address, subject = subject.Text.Trim(), body = body.Text.Trim() }), Encoding.UTF8, "application/json");
                // The client does not follow redirects and gives up after 20 seconds; a timeout
                // surfaces as an exception and lands in the catch below.
                using var response = await http.PostAsync("https://mailhub.example/api/preview/provider-health", content);
                if (!response.IsSuccessStatusCode)
                {
                    // A 429 status gets its own rate-limit message; every other non-success status
                    // gets the generic retry message, and the typed text is left in place.
                    ShowNotice(response.StatusCode == HttpStatusCode.TooManyRequests ? "Too many reports. Please try later or email support@mailhub.example." : "Could not send. Your text is still here; retry or email support@mailhub.example.", "error");
                    send.IsEnabled = true;
                    return;
                }
                ShowNotice("Report sent. Thank you!\nYour message has been sent to support@mailhub.example.", "success");
                // On success the fields become read-only and Send stays disabled, so the same
                // report cannot be sent twice from this form.
                email.IsReadOnly = subject.IsReadOnly = body.IsReadOnly = true;
            }
            catch
            {
                // Network failures and timeouts end here; the button is re-enabled so the user can
                // retry with the same text.
                ShowNotice("Could not confirm delivery. Your text is still here; check your connection or email support@mailhub.example.", "error");
                send.IsEnabled = true;
            }
        }
    }

    private sealed partial class CloudBackupForm
    {
        public StackPanel panel;
        public WebShellWindow window;
        public CheckBox enabled;
        public TextBlock message;
        public TextBox connectionCode;
        public Button copyCode;
        public Button connect;
        public Window dialog;
        public TextBlock identity;
        public Func<Task> refreshReadiness;
        public Button create;
        public Button copyRecovery;
        public Button restore;
        public PasswordBox recovery;
        public Button backup;
        public TextBlock readiness;
        public StackPanel loginList;

        internal TextBlock AddParagraph(string text)
        {
            // The returned block lets callers keep a handle and update its text later.
            TextBlock paragraph = new() { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new(0, 6, 0, 8) };
            panel.Children.Add(paragraph);
            return paragraph;
        }

        internal void EnabledChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                // The message below is chosen from `window.cloud` after the save call rather than
                // from the checkbox.
                window.SaveCloud(window.cloud with { Enabled = enabled.IsChecked == true });
                message.Text = window.cloud.Enabled ? "Backup enabled after connection and recovery-key setup." : "Backup is off on this computer. Your existing encrypted cloud copy remains available.";
            }
            catch
            {
                // A failed save leaves the checkbox as the user set it; only the message reports
                // the problem.
                message.Text = "Could not save this preference.";
            }
        }

        internal void CopyConnectionCode(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard access can throw when another process holds it, hence the manual-copy
                // fallback.
                Clipboard.SetText(connectionCode.Text);
                copyCode.Content = "Copied!";
            }
            catch
            {
                message.Text = "Could not copy. Select the code and press Ctrl+C.";
            }
        }

        internal async void Connect(object sender, RoutedEventArgs e)
        {
            connect.IsEnabled = false;
            // Captured before connecting so that linking an account restores the user's earlier
            // on/off choice instead of changing it.
            var wasEnabled = window.cloud.Enabled;
            var stop = new CancellationTokenSource();
            try
            {
                // Closing the dialog cancels the token, which aborts the pending delay and ends
                // polling with "Connection canceled."
                EventHandler closed = (_, _) => stop.Cancel();
                dialog.Closed += closed;
                try
                {
                    // The verifier is 32 random bytes as 64 lowercase hex characters; only its
                    // SHA-256 hash (also 64 hex characters) is sent now, and the verifier itself
                    // goes with each poll so the server can match the two requests.
                    var verifier = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
                    var challenge = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(verifier))).ToLowerInvariant();
                    // Machine names longer than 60 characters are truncated to their first 60.
                    var deviceName = Environment.MachineName.Length > 60 ? Environment.MachineName.Substring(0, 60) : Environment.MachineName;
                    var started = await window.CloudApi<JsonElement>("/api/desktop/connect", new { codeChallenge = challenge, deviceName }, false);
                    var code = started.GetProperty("userCode").GetString();
                    connectionCode.Text = code;
                    connectionCode.Visibility = copyCode.Visibility = Visibility.Visible;
                    copyCode.Content = "Copy connection code";
                    message.Text = "On the website, enter this connection code: " + code + ". Approve only this computer.";
                    // The code is URI-escaped and passed in the fragment of the opened page.
                    Process.Start(new ProcessStartInfo("https://mailhub.example/account/connect/#code=" + Uri.EscapeDataString(code ?? "")) { UseShellExecute = true });
                    // 115 polls five seconds apart give the user about 575 seconds, just under ten
                    // minutes, to approve before the attempt expires.
                    for (var attempt = 0; attempt < 115; attempt++)
                    {
                        await Task.Delay(5000, stop.Token);
                        var poll = await window.CloudApi<JsonElement>("/api/desktop/connect/poll", new { deviceCode = started.GetProperty("deviceCode").GetString(), codeVerifier = verifier }, false);
                        // A poll reply without a token means approval is still pending.
                        if (!poll.TryGetProperty("token", out var token)) continue;
                        var user = JsonSerializer.Deserialize<CloudUser>(poll.GetProperty("user"), CloudJson);
                        // A computer already bound to one user id refuses a different account; an
                        // empty id means it has never been connected.
                        if (window.cloud.UserId != Guid.Empty && window.cloud.UserId != user.Id) throw new InvalidOperationException("This computer is connected to another account. Use that account to avoid mixing backups.");
                        window.SaveCloud(window.cloud with { Enabled = wasEnabled, Token = token.GetString(), UserId = user.Id, Email = user.Email });
                        identity.Text = "Primary email: " + user.Email;
                        message.Text = "Connected. Checking your encrypted backup…";
                        if (refreshReadiness != null) await refreshReadiness();
                        return;
                    }
                    message.Text = "Connection expired. Try again.";
                }
                catch (Exception exception)
                {
                    message.Text = exception is OperationCanceledException ? "Connection canceled." : exception.Message;
                }
                finally
                {
                    // The handler is removed before the token source is disposed in the outer
                    // finally, so closing the dialog afterwards cannot cancel a disposed source.
                    dialog.Closed -= closed;
                    connect.IsEnabled = true;
                    // The code is cleared and hidden whether the connection succeeded, failed or
                    // was cancelled.
                    connectionCode.Clear();
                    connectionCode.Visibility = copyCode.Visibility = Visibility.Collapsed;
                }
            }
            finally
            {
                stop.Dispose();
            }
        }

        internal void CopyRecoveryKey(object sender, RoutedEventArgs e)
        {
            try
            {
                // With no recovery key stored the click does nothing and shows no message.
                if (window.cloud.RecoveryKey == null) return;
                Clipboard.SetText(window.cloud.RecoveryKey);
                message.Text = "Recovery key copied. Save it in your password manager and keep it private.";
            }
            catch
            {
                message.Text = "Could not copy the recovery key. Try again.";
            }
        }

        internal async void CreateBackup(object sender, RoutedEventArgs e)
        {
            // `cloudBusy` is shared on the window, so this guard stops a second create from
            // starting while one is in progress.
            if (window.cloudBusy)
            {
                message.Text = "Wait for the current backup to finish.";
                return;
            }
            window.cloudBusy = true;
            create.IsEnabled = false;
            var uploadMyBackup = false;
            try
            {
                await window.RefreshCloudIdentity();
                var current = await window.CloudApi<CloudRemote>("/api/desktop/vault", null, true);
                // A nonzero remote revision means a backup already exists; creating a new key
                // would leave that backup unreadable, so the user is sent to Restore.
                if (current.Revision != 0) throw new InvalidOperationException("A backup already exists. Enter its recovery key and choose Restore.");
                var key = CloudVaultCrypto.NewRecoveryKey();
                Window saveKey = new() { Owner = dialog, Title = "Save your recovery key", Width = 580, Height = 290, WindowStartupLocation = WindowStartupLocation.CenterOwner };
                StackPanel keyPanel = new() { Margin = new(20) };
                keyPanel.Children.Add(new TextBlock { Text = "Save this key in your password manager before continuing. Anyone with the key and account access can decrypt your backup.", TextWrapping = TextWrapping.Wrap });
                keyPanel.Children.Add(new TextBox { Text = key, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Margin = new(0, 15, 0, 15) });
                Button savedKey = new() { Content = "I saved the recovery key" };
                keyPanel.Children.Add(savedKey);
                // Only this button sets a true dialog result; closing the window any other way
                // makes `ShowDialog` return false and the method exits without storing the key.
                savedKey.Click += (_, _) => { saveKey.DialogResult = true; saveKey.Close(); };
                saveKey.Content = keyPanel;
                if (saveKey.ShowDialog() != true) return;
                // Only enable backup after the user has locally confirmed this key.
                window.SaveCloud(window.cloud with { RecoveryKey = key, Revision = 0, LastHash = null });
                // Revision 0 with no last hash marks the local record as having nothing uploaded
                // yet.
                uploadMyBackup = true;
                copyRecovery.IsEnabled = true;
                message.Text = "Recovery key saved locally. Uploading your first encrypted backup…";
            }
            catch (Exception exception) { message.Text = exception.Message; }
            finally
            {
                window.cloudBusy = false;
                create.IsEnabled = true;
            }
            // The first upload runs only after the finally block has released `cloudBusy` and
            // re-enabled Create, and only when a key was confirmed.
            if (!uploadMyBackup) return;
            await window.BackupCloudAsync();
            // The status text comes from the window after the upload finishes.
            message.Text = window.cloudStatus;
            if (refreshReadiness != null) await refreshReadiness();
        }

        internal bool HasManualLogin(WebAccount account)
        {
            // The store key uses the account id in "N" format, 32 hex digits without hyphens; any
            // non-null stored value counts as a manual login.
            return window.store.Read("manual-login:" + account.Id.ToString("N")) != null;
        }

        internal async void RefreshReadinessClick(object sender, RoutedEventArgs e)
        {
            // The callback is optional; a click when none is set does nothing.
            if (refreshReadiness != null) await refreshReadiness();
        }

        internal void OpenAccount(object sender, RoutedEventArgs e)
        {
            window.OpenExternal("https://mailhub.example/account/");
        }

        /// <summary>
        /// The plain `EventArgs` signature lets this handler attach to non-routed events as well as
        /// routed ones.
        /// </summary>
        internal void ClearRecovery(object sender, EventArgs e)
        {
            recovery.Clear();
        }
    }
}
