/*
 * Hosts the sign-in helper toolbar for the selected account's web view, the add-mailbox dialog,
 * provider reclassification after a landing-page navigation, and a two-computer setup transfer
 * through a cloud HTTP API. The source computer runs PrepareTransfer, captures and serializes the
 * setup, creates a transfer, polls until the other side pairs, then seals, sends and completes it.
 * The destination joins with a code and its public key, polls until the transfer is ready,
 * receives and opens the payload, activates its license and imports the setup. Every network step
 * goes through TransferRequest, which picks ticket or bearer authentication from the action name.
 * The fields transferIdentity, transferTicket, portableBusy and subscription are shared across
 * these steps.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.IO.Compression;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Http;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using WpfApplication = System.Windows.Application;
using DrawingFontStyle = System.Drawing.FontStyle;
using WpfAlignment = System.Windows.HorizontalAlignment;
using WpfButton = System.Windows.Controls.Button;
using WpfColor = System.Windows.Media.Color;
using WpfContextMenu = System.Windows.Controls.ContextMenu;
using WpfControl = System.Windows.Controls.Control;
using WpfPanel = System.Windows.Controls.Panel;
using WpfPoint = System.Windows.Point;
using WpfSelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfTextDragEventArgs = System.Windows.DragEventArgs;
using WpfTransform = System.Windows.Media.Transform;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;
using WpfWindow = System.Windows.Window;

namespace ZenviTix.WebShell;

public sealed partial class WebShellWindow : Window
{
    /// <summary>
    /// Rebuilds the toolbar from scratch on each call. It is shown only when the selected account
    /// has a live web view whose current origin passes LoginPolicy for that account.
    /// </summary>
    private void RefreshSignInTools()
    {
        // Reset before any early return, so signInBack never refers to a button from an earlier
        // rebuild while the toolbar is hidden.
        signInBack = null;
        signInTools.Children.Clear();
        signInTools.Visibility = Visibility.Collapsed;
        if (selected is null || !views.TryGetValue(selected.Id, out var view) || view.CoreWebView2 is null) return;
        var account = selected;
        if (account is null) return;
        if (!Uri.TryCreate(view.CoreWebView2.Source, UriKind.Absolute, out var current) || !LoginPolicy.IsAllowed(account, current.GetLeftPart(UriPartial.Authority))) return;
        signInTools.Visibility = Visibility.Visible;
        signInTools.Background = ShellVisuals.Brush("#EEF6FF"); signInTools.Margin = new Thickness(12, 8, 12, 8);
        signInTools.Children.Add(new TextBlock { Text = "Saved email", Foreground = ShellVisuals.Brush("#102345"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0) });
        // Suggestions are the emails of every account with a non-empty Id and a non-blank email,
        // deduplicated without regard to case. The box stays editable so another address can be
        // typed.
        var chooser = new ComboBox { Width = 260, IsEditable = true, IsTextSearchEnabled = false, Padding = new Thickness(10, 7, 10, 7), Text = account.Email ?? "",
            ItemsSource = accounts.Where(a => a.Id != Guid.Empty && !string.IsNullOrWhiteSpace(a.Email)).Select(a => a.Email).Distinct(StringComparer.OrdinalIgnoreCase).ToList() };
        signInTools.Children.Add(chooser);
        // Local helper that appends each button to the toolbar as it is created, so on-screen
        // order follows the call order below.
        WpfButton Action(string label, string icon, bool primary)
        {
            var item = ShellVisuals.Action(label, icon, primary); item.Margin = new Thickness(8, 0, 0, 0); signInTools.Children.Add(item); return item;
        }
        var fillEmail = Action("Fill Email", "mail", true);
        var fillPassword = Action("Fill Password", "lock", true);
        // Kept in a field so the current Back button can be reached outside this method after the
        // toolbar is built.
        var back = Action("Back", "arrow-left", false); var reload = Action("Reload", "refresh-cw", false); signInBack = back;
        // The enabled state is a snapshot taken when the toolbar is built, not tracked live.
        back.IsEnabled = view.CoreWebView2.CanGoBack; back.ToolTip = back.IsEnabled ? "Go back to the previous sign-in page" : "No previous page";
        var feedback = BackupTransferView.Label("", 12, "#B42E49", false); feedback.VerticalAlignment = VerticalAlignment.Center;
        feedback.Margin = new Thickness(10, 0, 10, 0); signInTools.Children.Add(feedback);
        // Each rebuild makes a fresh PasswordAutofill holding this rebuild's account, view,
        // chooser and feedback label, and all four buttons route their clicks to it.
        var autofill = new PasswordAutofill { account = account, view = view, feedback = feedback, chooser = chooser, shell = this };
        fillEmail.Click += autofill.Email_Click;
        fillPassword.Click += autofill.Password_Click;
        back.Click += autofill.Back_Click;
        reload.Click += autofill.Reload_Click;
    }
    /// <summary>
    /// Any provider except "Other" gets a modal email prompt. If the address already belongs to an
    /// account, that mailbox is opened instead of creating a duplicate.
    /// </summary>
    private async Task AddMailboxAsync(string provider)
    {
        if (provider == "Other") { await AddOtherMailboxAsync(); return; }
        var dialog = new Window { Owner = this, Title = "Add email", Width = 500, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize, Icon = BrandArt.AppImage() };
        ShellVisuals.Theme(dialog);
        var panel = new StackPanel { Margin = new Thickness(24) };
        dialog.Content = panel;
        panel.Children.Add(new TextBlock { Text = "Enter your email address", FontSize = 22, Margin = new Thickness(0, 0, 0, 12) });
        var email = new ComboBox { IsEditable = true, IsTextSearchEnabled = false, ItemsSource = accounts.Select(a => a.Email).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList(), MinHeight = 36 };
        panel.Children.Add(email);
        panel.Children.Add(new TextBlock { Text = "Choose an InboxCabin email already saved on this PC, or type a new address. Windows accounts are not imported.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 12) });
        var create = new Button { Content = "Continue", IsDefault = true };
        panel.Children.Add(create);
        string address = null;
        create.Click += (_, _) =>
        {
            var value = email.Text.Trim();
            // The value passes only when EmailFromLabel maps it to exactly its own lowercase form.
            // Anything else shows the message and keeps the dialog open.
            if (AccountIdentity.EmailFromLabel(value) != value.ToLowerInvariant()) { System.Windows.MessageBox.Show(dialog, "Enter a valid email address."); return; }
            // Stored lowercased; setting DialogResult closes the modal dialog with a true result.
            address = value.ToLowerInvariant(); dialog.DialogResult = true;
        };
        if (dialog.ShowDialog() != true || address is null) return;
        var existing = accounts.FirstOrDefault(a => SignInPolicy.SameEmail(a.Email, address));
        if (existing is not null) { await SelectAsync(existing); status.Text = "Opened your existing mailbox."; return; }
        // A new account gets a fresh Guid, a company name derived from the address, the requested
        // provider and the next placeholder colour chosen against the current list. The remaining
        // fields start null.
        var account = new WebAccount(Guid.NewGuid(), AccountIdentity.CompanyName(address), provider, address, null, null, null, null, null, null, PlaceholderPalette.Next(accounts), null, null, null);
        // The list is committed with the new account appended and its id as the selection, and
        // only then is the account marked provisional and the rail redrawn.
        catalog.CommitLists(accountState, accounts.Append(account), accountState.PendingRemoval, account.Id);
        provisionalAccounts.Add(account.Id);
        RenderRail();
        await SelectAsync(account);
    }
    private void NavigateFromLanding(CoreWebView2 core, Guid id, string target)
    {
        var provider = target.StartsWith("https://mail.google.com/", StringComparison.Ordinal) ? "Google" : target.StartsWith("https://outlook.live.com/", StringComparison.Ordinal) ? "MicrosoftPersonal" : "MicrosoftWork";
        var account = accounts.FirstOrDefault(a => a.Id == id);
        if (account is null) return;
        // An account already recorded as MicrosoftPersonal is not turned into MicrosoftWork by a
        // URL that matches neither known prefix.
        if (provider == "MicrosoftWork" && account.Provider == "MicrosoftPersonal") provider = "MicrosoftPersonal";
        var updated = account with { Provider = provider };
        // Only the record with this id is replaced, and the current selection id is kept.
        catalog.CommitLists(accountState, accounts.Select(a => a.Id == id ? updated : a), accountState.PendingRemoval, selected?.Id);
        // The record is replaced through a with-expression, so a selected reference to the old
        // instance must be swapped for the updated one.
        if (selected?.Id == id) selected = updated;
        RenderRail();
    }
    private void SaveTransferIdentity(TransferIdentity value)
    {
        // Persisted to the store first, then adopted in memory.
        store.Write("transfer-session.v1", JsonSerializer.SerializeToUtf8Bytes(value)); transferIdentity = value;
    }
    /// <summary>
    /// Maps a server error code to user-facing text. Unknown or empty codes get the generic message
    /// saying the source inboxes are unchanged.
    /// </summary>
    private static string TransferError(string code) => code switch
    {
        "update_source_computer" => "Update InboxCabin on your old computer, then generate a new transfer code.",
        "sign_in_and_activate" or "account_or_device_not_authorized" => "Sign in to the primary account for this license and activate this computer before transferring.",
        "code_expired_or_unavailable" or "transfer_expired" => "This code has expired or is unavailable for your account. Keep the old computer open and generate a new code there.",
        "code_already_used" => "This code is already in use. Generate a new code on the old computer.",
        "use_another_computer" => "Enter this code on your other computer.",
        "cancel_previous_transfer" => "Cancel the previous transfer or wait twenty minutes, then generate a new code.",
        "try_again_later" => "Too many attempts. Wait one minute before trying again.",
        "transfer_service_unavailable" => "The transfer service is temporarily unavailable. Try again shortly or use an offline backup.",
        _ => "The transfer could not finish. Your source inboxes are unchanged. Generate a new code and try again.",
    };
    /// <summary>
    /// POSTs to /api/desktop/transfer/{action} and returns the raw response body. Actions starting
    /// with "guest-" send the transfer ticket, when one is set, and no bearer token. All other
    /// actions need transferIdentity's token and also receive the subscription's referral
    /// authorization.
    /// </summary>
    private async Task<byte[]> TransferRequest(string action, object body, CancellationToken stop, byte[] payload = null, string id = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/desktop/transfer/" + action);
        if (action.StartsWith("guest-", StringComparison.Ordinal)) { if (transferTicket is not null) request.Headers.Add("X-InboxCabin-Transfer-Ticket", transferTicket); }
        else request.Headers.Authorization = new("Bearer", transferIdentity.Token);
        if (!action.StartsWith("guest-", StringComparison.Ordinal)) subscription?.AuthorizeReferrals(request);
        // Without a payload the body is JSON, and a null body becomes an empty object. With a
        // payload, the raw bytes go as octet-stream with the transfer id in a header.
        if (payload is null) request.Content = JsonContent.Create(body ?? new { });
        else
        {
            request.Content = new ByteArrayContent(payload); request.Content.Headers.ContentType = new("application/octet-stream");
            request.Headers.Add("X-InboxCabin-Transfer", id);
        }
        // ResponseHeadersRead lets the size limit be checked before the body is buffered.
        using var response = await CloudHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stop);
        // Server errors and 429 throw HttpRequestException rather than a mapped code, so callers
        // show the generic message for them.
        if ((int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.TooManyRequests)
            throw new HttpRequestException("The transfer service is busy. Please try again shortly.");
        // Only successful receive responses may be large. Error bodies and every other action are
        // capped at 8192 bytes.
        var limit = response.IsSuccessStatusCode && (action == "receive" || action == "guest-receive") ? 25165852 : 8192;
        // The declared Content-Length is rejected early when present. Bodies without a length rely
        // on the per-chunk check in the loop.
        if (response.Content.Headers.ContentLength > limit) throw new InvalidDataException("Transfer response too large.");
        await using var stream = await response.Content.ReadAsStreamAsync(stop);
        await using var data = new MemoryStream();
        var buffer = new byte[16 * 1024];
        try
        {
            int read;
            while ((read = await stream.ReadAsync(buffer, stop)) > 0)
            {
                // Checked before writing, so the buffered data never grows past the limit.
                if (data.Length + read > limit) throw new InvalidDataException("Transfer response too large.");
                data.Write(buffer, 0, read);
            }
            if (!response.IsSuccessStatusCode)
            {
                // Reads a string "error" property from the error body. Malformed JSON leaves the
                // code empty, which maps to the generic message.
                var code = ""; try { using var json = JsonDocument.Parse(data.ToArray()); if (json.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String) code = e.GetString() ?? ""; } catch (JsonException) { }
                // InvalidOperationException carries ready-to-show text. Callers display ex.Message
                // only for this exception type.
                throw new InvalidOperationException(TransferError(code));
            }
            return data.ToArray();
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(buffer); }
    }
    /// <summary>
    /// Deserializes the descriptor and binds it to this session. For non-guest actions the
    /// descriptor's account must equal transferIdentity.UserId. For every action this device must
    /// be either the source or the destination, otherwise it throws CryptographicException.
    /// </summary>
    private async Task<TransferDescriptor> TransferCall(string action, object body, CancellationToken stop)
    {
        var descriptor = JsonSerializer.Deserialize<TransferDescriptor>(await TransferRequest(action, body, stop), CloudJson) ?? throw new InvalidDataException("Invalid transfer response.");
        if ((!action.StartsWith("guest-", StringComparison.Ordinal) && descriptor.Account != transferIdentity.UserId.ToString()) || subscription is null || (descriptor.SourceDevice != subscription.TransferDeviceId.ToString() && descriptor.DestinationDevice != subscription.TransferDeviceId.ToString()))
            throw new CryptographicException("Transfer identity mismatch.");
        return descriptor;
    }
    /// <summary>
    /// Returns false with a message when the source has no referral license or no primary sign-in
    /// can be established. With restoreCode set, it also activates this computer from the bootstrap
    /// key before confirming identity.
    /// </summary>
    private async Task<bool> PrepareTransfer(Window owner, TextBlock message, string restoreCode = null)
    {
        if (subscription is null) throw new InvalidOperationException("Transfer requires the licensed InboxCabin build.");
        if (restoreCode is null && !subscription.HasReferralLicense)
        {
            message.Text = "Activate your license on the source computer before generating a transfer code.";
            return false;
        }
        // A stored identity that fails to read or parse resets to an empty identity. When the
        // store returns null, the in-memory identity is left as it was.
        try { var bytes = store.Read("transfer-session.v1"); if (bytes is not null) transferIdentity = JsonSerializer.Deserialize<TransferIdentity>(bytes) ?? new TransferIdentity(Guid.Empty, null, null); }
        catch { transferIdentity = new TransferIdentity(Guid.Empty, null, null); }
        // Falls back to the cloud session's user, token and email when no transfer token is
        // available.
        if (transferIdentity.Token is null && cloud.Token is not null) transferIdentity = new TransferIdentity(cloud.UserId, cloud.Token, cloud.Email);
        var signedIn = false;
        if (transferIdentity.Token is not null)
        {
            // Probes the token with "identity" on the generate path or "account" on the restore
            // path. Only server-rejection errors (InvalidOperationException) fall through to
            // sign-in; network and busy errors propagate to the caller.
            try { await TransferRequest(restoreCode is null ? "identity" : "account", new { }, CancellationToken.None); signedIn = true; }
            catch (InvalidOperationException) { }
        }
        // ConnectPrimaryForRestore is attempted only when there was no token or the probe was
        // rejected.
        if (!signedIn && !await ConnectPrimaryForRestore(owner, true))
        {
            message.Text = "Sign in to the primary account for this license to transfer your setup.";
            return false;
        }
        if (restoreCode is not null)
        {
            message.Text = "Finding your license and activating this computer...";
            // Exchanges the typed code for a license key in the "key" property. A missing or null
            // key throws InvalidDataException.
            var bytes = await TransferRequest("bootstrap", new { code = restoreCode }, CancellationToken.None);
            try
            {
                using var json = JsonDocument.Parse(bytes); var key = json.RootElement.GetProperty("key").GetString() ?? throw new InvalidDataException();
                // Activation counts only when the refresh succeeds, verification succeeded and the
                // current entitlement kind is "Subscription".
                if (!await subscription.RefreshAsync(key, true) || !subscription.LastVerificationSucceeded || subscription.Current?.Kind != "Subscription") throw new InvalidOperationException("Could not activate this computer. Your license allows five computers. Check available slots in My Account and your connection, then retry the transfer. No inboxes have been imported.");
                ApplyEntitlementState();
            }
            finally { CryptographicOperations.ZeroMemory(bytes); }
        }
        // A final identity check after any activation; a failure here throws to the caller instead
        // of returning false.
        await TransferRequest("identity", new { }, CancellationToken.None);
        return true;
    }
    /// <summary>
    /// Wires the source-side buttons. The Generate and Cancel handlers share the active descriptor
    /// and the running token source through closures, so Cancel can stop an in-flight Generate.
    /// </summary>
    private void WireTransferView(BackupTransferView view, Window owner)
    {
        TransferDescriptor active = null;
        CancellationTokenSource running = null;
        var session = new BackupTransferSession { view = view, transfers = this, owner = owner };
        view.CancelTransfer.Click += async (_, _) =>
        {
            // Cancels local waiting first, then asks the server to cancel. Failures are swallowed
            // so the button always returns quietly.
            running?.Cancel();
            try { if (active is not null) await TransferCall("cancel", new { id = active.Id }, CancellationToken.None); view.HideCode(); } catch (Exception) { }
        };
        // Passing true to SetDataObject keeps the code on the clipboard after the application
        // exits.
        view.Copy.Click += (_, _) => { if (session.currentCode is not null) System.Windows.Clipboard.SetDataObject(session.currentCode, true); };
        view.Email.Click += session.OpenPrivateEmail;
        view.Print.Click += session.PrintToPhysical;
        view.Generate.Click += async (_, _) =>
        {
            byte[] payload;
            try
            {
                if (!await PrepareTransfer(owner, view.PasswordStatus)) return;
                view.PasswordStatus.Text = "Creating a protected code...";
                // The payload is a snapshot of accounts, preferences and stored data, serialized
                // together with the subscription's backup product key.
                payload = OfflineSetupPayload.Serialize(PortableSetupStore.Capture(accounts, preferences, store, root, true), subscription.BackupProductKey);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException) { view.PasswordStatus.Text = ex is InvalidOperationException ? ex.Message : TransferError(""); return; }
            // The transfer gets a five-minute deadline, and closing the owner window also cancels
            // it. The running field exposes the token source to the Cancel button.
            var stop = running = new CancellationTokenSource(TimeSpan.FromMinutes(5)); EventHandler closed = (_, _) => stop.Cancel(); owner.Closed += closed;
            byte[] encrypted = null; var ticker = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            try
            {
                active = await TransferCall("create", new { }, stop.Token);
                session.currentCode = active.Code; view.ShowCode(active.Code, active.ExpiresAt);
                // The countdown is refreshed once immediately and then every second until pairing
                // finishes.
                var countdown = new TransferCountdown { state = active, request = new TransferStatusRequest { stop = stop, sessionId = active.Id, session = session } };
                countdown.UpdateCountdown(); ticker.Tick += (_, _) => countdown.UpdateCountdown(); ticker.Start();
                // Polls status while the state is "requested" until it becomes "paired".
                view.WaitingForApproval(); active = await TransferPolling.WaitAsync(active, ["requested"], "paired", async () => await TransferCall("status", new { id = active.Id }, stop.Token), stop.Token); ticker.Stop();
                // The payload is sealed with data from the paired descriptor and uploaded as raw
                // bytes tagged with the transfer id.
                encrypted = TransferKeys.Seal(active, payload); await TransferRequest("send", null, stop.Token, encrypted, active.Id);
                view.ShowTransferring();
                // active is cleared only after "complete" succeeds, so the finally block cancels
                // any transfer that was created but not finished.
                await TransferCall("complete", new { id = active.Id }, stop.Token); view.HideCode(); active = null;
            }
            catch (OperationCanceledException) { view.PasswordStatus.Text = "Transfer expired or canceled. Generate a new code to try again."; }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException) { view.PasswordStatus.Text = ex is InvalidOperationException ? ex.Message : TransferError(""); }
            finally
            {
                // Runs on success, failure and cancellation: it stops the ticker, unhooks the
                // close handler and zeroes the plaintext payload and the sealed bytes.
                ticker.Stop(); running = null; owner.Closed -= closed; stop.Dispose(); CryptographicOperations.ZeroMemory(payload); if (encrypted is not null) CryptographicOperations.ZeroMemory(encrypted);
                if (active is not null)
                    try { await TransferCall("cancel", new { id = active.Id }, CancellationToken.None); } catch { }
            }
        };
    }
    /// <summary>
    /// Destination side of the transfer. It validates the code, joins with a fresh key pair, waits
    /// for readiness, decrypts, activates the license, stores the returned account identity and
    /// imports the setup.
    /// </summary>
    private async Task RestoreTransferCode(Window owner, string code, TextBlock message)
    {
        code = TransferFeatures.NormalizeCode(code);
        if (!TransferFeatures.IsCode(code)) { message.Text = "Enter the eight-character code from your old computer."; return; }
        // portableBusy blocks overlapping backup or transfer runs and is cleared in the finally
        // block.
        if (portableBusy) { message.Text = "A backup or transfer is already in progress."; return; }
        // The receive gets a twenty-minute deadline, and closing the owner window cancels it.
        portableBusy = true; var received = false; string id = null; using var stop = new CancellationTokenSource(TimeSpan.FromMinutes(20));
        EventHandler closed = (_, _) => stop.Cancel(); owner.Closed += closed;
        // The TransferKeys instance supplies the public key sent at join time and later opens the
        // payload; it is disposed when the method ends.
        using var keys = new TransferKeys(); byte[] encrypted = null; byte[] plain = null;
        try
        {
            if (subscription is null) throw new InvalidOperationException("Install the licensed InboxCabin build to transfer.");
            message.Text = "Connecting to your old computer...";
            // The machine name is truncated to at most 60 characters, so a 70-character name sends
            // its first 60.
            var joined = await TransferRequest("guest-join", new { code, key = keys.PublicKey, device = subscription.TransferDeviceId.ToString(), proof = subscription.TransferDeviceKey, name = Environment.MachineName[..Math.Min(60, Environment.MachineName.Length)] }, stop.Token);
            // The ticket is stored in the field so the later guest- requests carry it in their
            // header.
            TransferDescriptor state; try { using var json = JsonDocument.Parse(joined); transferTicket = json.RootElement.GetProperty("ticket").GetString(); state = JsonSerializer.Deserialize<TransferDescriptor>(json.RootElement.GetProperty("transfer"), CloudJson) ?? throw new InvalidDataException(); } finally { CryptographicOperations.ZeroMemory(joined); }
            // Joining is accepted only with a 64-character ticket, a guest descriptor, this device
            // as destination and this instance's own public key as the destination key.
            if (transferTicket?.Length != 64 || !state.Guest || state.DestinationDevice != subscription.TransferDeviceId.ToString() || state.DestinationKey != keys.PublicKey) throw new CryptographicException("Transfer identity mismatch.");
            id = state.Id; message.Text = "Receiving your encrypted setup. Keep InboxCabin open on both computers...";
            // Polls guest-status while the state is "paired" until it becomes "ready".
            state = await TransferPolling.WaitAsync(state, ["paired"], "ready", async () => await TransferCall("guest-status", new { id }, stop.Token), stop.Token);
            encrypted = await TransferRequest("guest-receive", new { id }, stop.Token); plain = keys.Open(state, encrypted);
            var envelope = TransferSetupEnvelope.Read(plain);
            message.Text = "Activating this computer and restoring your inboxes...";
            // The license from the envelope is activated before anything is imported, with the
            // same three conditions as the bootstrap path.
            if (!await subscription.RefreshAsync(envelope.LicenseKey, true) || !subscription.LastVerificationSucceeded || subscription.Current?.Kind != "Subscription") throw new InvalidOperationException("Could not activate this computer. Your license supports five computers. Free a slot in My Account if needed, then generate a new transfer code. Your original inboxes are unchanged.");
            ApplyEntitlementState();
            var completed = await TransferRequest("guest-complete", new { id }, stop.Token);
            try
            {
                using (var account = JsonDocument.Parse(completed))
                {
                    // The user id returned by guest-complete must match the descriptor's account
                    // before its token is saved.
                    if (account.RootElement.GetProperty("user").GetProperty("id").GetString() != state.Account) throw new CryptographicException();
                    SaveTransferIdentity(new TransferIdentity(Guid.Parse(state.Account), account.RootElement.GetProperty("token").GetString(), account.RootElement.GetProperty("user").GetProperty("email").GetString()));
                }
            }
            finally { CryptographicOperations.ZeroMemory(completed); }
            // Set before the import, so a failing import no longer triggers guest-cancel in the
            // finally block.
            received = true;
            await ImportPortableSetup(owner, envelope.Setup, message, false);
        }
        catch (OperationCanceledException) { message.Text = "Transfer canceled or expired. Generate a new code to try again."; }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidOperationException or CryptographicException or JsonException or FormatException or NotSupportedException or ArgumentException or InvalidDataException) { message.Text = ex is InvalidOperationException ? ex.Message : TransferError(""); }
        finally
        {
            owner.Closed -= closed;
            // A server-side cancel is sent only when a join happened and completion was never
            // reached.
            if (id is not null && !received) { try { await TransferRequest("guest-cancel", new { id }, CancellationToken.None); } catch { } }
            if (encrypted is not null) CryptographicOperations.ZeroMemory(encrypted);
            if (plain is not null) CryptographicOperations.ZeroMemory(plain);
            // The ticket is cleared so no later request reuses it.
            transferTicket = null; portableBusy = false;
        }
    }
    /// <summary>Opens a draft with the transfer code in one of the user's own mailboxes; nothing is sent automatically.</summary>
    private async Task OpenTransferEmail(Window owner, string code, TextBlock message)
    {
        // Opens a picker that lists only the accounts accepted by CanCompose, one button per
        // account.
        var (picker, panel) = PortableDialog(owner, "Email transfer code in InboxCabin");
        var choice = new TransferEmailChoice { code = code, picker = picker, window = this };
        panel.Children.Add(BackupTransferView.Label("Choose the inbox to compose from", 20, "#091C50", true));
        panel.Children.Add(BackupTransferView.Label("A draft opens inside InboxCabin. Review it and choose your own recipient; nothing is sent automatically.", 14, "#102345", false));
        foreach (var account in accounts.Where(choice.CanCompose))
        {
            var inbox = BackupTransferView.Action($"{DisplayName(account)} — {account.Email}", "mail", false);
            inbox.Click += new TransferEmailChoiceRow { account = account, choice = choice }.Choose;
            panel.Children.Add(inbox);
        }
        panel.Children.Add(BackupTransferView.Label("For other providers, use Copy and paste the code into a new message in your inbox.", 14, "#102345", false));
        // Returns when the picker is dismissed or closed without a chosen account.
        if (picker.ShowDialog() != true || choice.chosen is not { } chosen) return;
        // At most twelve popup windows may be open, so a thirteenth is refused with a message.
        if (popups.Count >= 12) { message.Text = "Close an existing website window before opening another."; return; }
        choice.view = CreateView(chosen); choice.view.Visibility = Visibility.Visible;
        choice.child = new Window { Title = $"{DisplayName(chosen)} · Transfer email", Owner = owner, Width = 1000, Height = 750, Content = choice.view, Icon = BrandArt.AppImage() };
        // The window is registered as a popup and mapped to the chosen account's id before it is
        // shown.
        popups.Add(choice.child); popupAccounts[choice.child] = chosen.Id;
        choice.child.Closed += choice.ChildClosed;
        try
        {
            choice.child.Show();
            await choice.view.EnsureCoreWebView2Async(await GetEnvironmentAsync());
            // Stops if the child window was closed or the shell began closing while the web view
            // was initializing.
            if (choice.closed || closing) return;
            await Configure(choice.view, chosen, choice.child, null, providerDirectory.Home(chosen));
            // Opens a compose page for the chosen provider with the code, leaving the recipient
            // and sending to the user.
            choice.view.CoreWebView2.Navigate(TransferEmail.ComposeUrl(chosen.Provider, code)!);
        }
        catch
        {
            // Any failure closes the draft window unless it is already closed, and points the user
            // to Copy instead.
            if (!choice.closed) choice.child.Close();
            message.Text = "Could not open the draft in InboxCabin. Use Copy and paste the code into your inbox.";
        }
    }
}
