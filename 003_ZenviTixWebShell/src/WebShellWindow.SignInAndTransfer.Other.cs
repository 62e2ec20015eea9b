/*
 * Hosts the sign-in helper bar, mailbox creation, provider recording and the setup transfer flows
 * for a multi-inbox web shell window. The sign-in bar is rebuilt from the selected account's
 * WebView2 page and fills saved credentials into that page. Mailbox and provider changes always go
 * through catalog.CommitLists and are followed by RenderRail. The transfer methods share one
 * private request helper, a cached transfer identity, a guest ticket and a portableBusy flag, so
 * that only one backup or transfer runs at a time. Plaintext and ciphertext buffers are zeroed in
 * finally blocks once each flow ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using ZenviTix.Infrastructure;

namespace ZenviTix.WebShell;
public sealed partial class WebShellWindow : System.Windows.Window {
    /// <summary>
    /// Rebuilds the helper bar from scratch on every call and leaves it collapsed unless there is a
    /// selected account, a live WebView2 for it, and a current page whose origin LoginPolicy allows
    /// for that account.
    /// </summary>
    private void RefreshSignInTools() {
        // Clearing signInBack makes the Back handler of any earlier bar a no-op, because that
        // handler compares its own button with this field.
        signInBack = null;
        signInTools.Children.Clear();
        signInTools.Visibility = Visibility.Collapsed;
        if (selected is null || !views.TryGetValue(selected.Id, out var view) || view.CoreWebView2 is null) return;
        var account = accounts.FirstOrDefault(a => a.Id == selected.Id);
        if (account is null) return;
        if (!Uri.TryCreate(view.CoreWebView2.Source, UriKind.Absolute, out var page)
            || !LoginPolicy.IsAllowed(account, page.GetLeftPart(UriPartial.Authority))) return;
        signInTools.Visibility = Visibility.Visible;
        signInTools.Background = ShellVisuals.Brush("#EEF6FF");
        signInTools.Margin = new Thickness(12,8,12,8);
        signInTools.Children.Add(new TextBlock { Text="Saved email", Foreground=ShellVisuals.Brush("#102345"), VerticalAlignment=VerticalAlignment.Center, Margin=new(12,0,12,0)});
        // The editable list offers every saved address once, compared case-insensitively, so the
        // user can either choose a saved address or type a new one.
        var chooser = new ComboBox { Width=260, IsEditable=true, IsTextSearchEnabled=false, Padding=new(10,7,10,7), Text=account.Email ?? "", ItemsSource=accounts.Where(a => !string.IsNullOrWhiteSpace(a.Email)).Select(a => a.Email).Distinct(StringComparer.OrdinalIgnoreCase).ToList() };
        signInTools.Children.Add(chooser);
        var fillEmail = ShellVisuals.Action("Fill Email", "mail", true); var fillPassword=ShellVisuals.Action("Fill Password","lock",true);
        foreach(var button in new[]{fillEmail,fillPassword}){button.Margin=new(8,0,0,0);signInTools.Children.Add(button);}
        var back = ShellVisuals.Action("Back","arrow-left",false); var reload=ShellVisuals.Action("Reload","refresh-cw",false);
        // CanGoBack is read only while the bar is built, so the enabled state and tooltip show the
        // history as it was at that moment.
        signInBack = back; back.IsEnabled=view.CoreWebView2.CanGoBack; back.ToolTip=back.IsEnabled?"Go back to the previous sign-in page":"No previous page"; foreach(var button in new[]{back,reload}){button.Margin=new(8,0,0,0);signInTools.Children.Add(button);}
        var feedback = BackupTransferView.Label("",12,"#B42E49",false); feedback.VerticalAlignment=VerticalAlignment.Center; feedback.Margin=new(10,0,10,0); signInTools.Children.Add(feedback);
        // The CanGoBack check is repeated here because history can change between the build and
        // the click.
        back.Click += (_,_) => { if(signInBack==back&&view.CoreWebView2.CanGoBack) view.CoreWebView2.GoBack(); };
        reload.Click += (_,_) => view.CoreWebView2.Reload();
        // Takes the typed address, or the account's own address when the box is blank, and
        // validates it with MailAddress.TryCreate. It then picks the saved account with that
        // address, falling back to the current one, and saves the pair (current id, matched id)
        // before doing anything else, so a failed save stops the fill. Incrementing generation
        // changes the value that the password fill's callback compares. The script stores whatever
        // address is already typed in the page in a cookie that lasts 180 seconds, and the
        // navigation then loads the provider's email form for the chosen address.
        fillEmail.Click += async (_,_) => { var value=string.IsNullOrWhiteSpace(chooser.Text)?(account.Email??""):chooser.Text.Trim(); if(!System.Net.Mail.MailAddress.TryCreate(value,out _)){feedback.Text="Enter a valid email address.";chooser.Focus();return;} var match=accounts.FirstOrDefault(a=>string.Equals(a.Email,value,StringComparison.OrdinalIgnoreCase))??account; if(!store.WriteIfChanged("login-selection.v1",JsonSerializer.SerializeToUtf8Bytes(new LoginSelection.Value(account.Id,match.Id)))){feedback.Text="Could not save this email.";return;} if(match.Id!=account.Id) await SelectAsync(match); ++generation; await view.CoreWebView2.ExecuteScriptAsync("(function(){const v=(document.querySelector(\"input[type='email'],input[name='loginfmt'],input[autocomplete='username']\")||{}).value||'';document.cookie='inboxcabin_fill_email='+encodeURIComponent(v)+'; Path=/; Max-Age=180; Secure; SameSite=Lax'})()"); view.CoreWebView2.Navigate(LoginPolicy.EmailFormUri(account.Provider,value,match.Provider,account.Email)); };
        // The saved selection's Email field holds an account id, not an address. Without a
        // selection, the first enabled account that shares the current account's address is used
        // instead. The three outcome texts cover success, a password step that is not yet shown,
        // and any other result, which uses the fill's own message when it has one.
        fillPassword.Click += async (_,_)=>{ var choice=LoginSelection.Read(store,jsonDepth); var match=choice is null?null:accounts.FirstOrDefault(a=>a.Id==choice.Value.Email); if(match is null&&account.Email is not null) match=accounts.FirstOrDefault(a=>!a.Disabled&&string.Equals(a.Email,account.Email,StringComparison.OrdinalIgnoreCase)); if(match is null){feedback.Text="Save your email first.";return;} var fill=await passwords.FillLoginAsync(match.Id,view,account,(m,t)=>CustomMessageBox.Show(this,m,t,MessageBoxButton.OK,MessageBoxImage.Exclamation),()=>generation==passwordGeneration||closing); feedback.Text=fill.Outcome==LoginFillOutcome.Success?"Saved password inserted":fill.Outcome==LoginFillOutcome.PasswordStepNotVisible?"Continue, then fill password":fill.Message??"No saved password filled";};
    }
    /// <summary>
    /// Provider "Other" goes through a separate flow. Every other provider asks for one address in
    /// a modal dialog and then either opens the matching mailbox or creates one.
    /// </summary>
    private async Task AddMailboxAsync(string provider) {
        if(provider=="Other"){await AddOtherMailboxAsync(null);return;}
        var dialog=new Window{Owner=this,Title="Add email",Width=500,SizeToContent=SizeToContent.Height,WindowStartupLocation=WindowStartupLocation.CenterOwner,ResizeMode=ResizeMode.NoResize,Icon=BrandArt.AppImage()}; ShellVisuals.Theme(dialog); var stack=new StackPanel{Margin=new(24)}; dialog.Content=stack;
        stack.Children.Add(new TextBlock{Text="Enter your email address",FontSize=22,Margin=new(0,0,0,12)});
        var email=new ComboBox{IsEditable=true,IsTextSearchEnabled=false,ItemsSource=accounts.Where(a=>a.Email is not null).Select(a=>a.Email).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),MinHeight=36};
        stack.Children.Add(email);
        stack.Children.Add(new TextBlock{Text="Choose an InboxCabin email already saved on this PC, or type a new address. Windows accounts are not imported.",TextWrapping=TextWrapping.Wrap,Margin=new(0,10,0,12)});
        var add=new Button{Content="Continue",IsDefault=true};stack.Children.Add(add);
        string? address=null; add.Click+=(_,_)=>{var value=email.Text.Trim(); if(AccountIdentity.EmailFromLabel(value)!=value.ToLowerInvariant()){MessageBox.Show(dialog,"Enter a valid email address.");return;} address=value.ToLowerInvariant();dialog.DialogResult=true;};
        // Closing the dialog without Continue leaves address null, so nothing is created.
        if(dialog.ShowDialog()!=true||address is null)return;
        // SignInPolicy.SameEmail stops a second mailbox being made for an address that is already
        // saved. The existing one is opened instead.
        var existing=accounts.FirstOrDefault(a=>SignInPolicy.SameEmail(a.Email,address)); if(existing is not null){await SelectAsync(existing);status.Text="Opened your existing mailbox.";return;}
        // The new account gets a fresh Guid, a display name derived from the address and a colour
        // from PlaceholderPalette. The remaining fields start out null.
        var created=new WebAccount(Guid.NewGuid(),AccountIdentity.CompanyName(address),provider,address,null,null,null,null,null,null,PlaceholderPalette.Next(accounts),null,null,null);
        // Commits the extended list with the new account as the selected id, keeping the
        // pending-removal list unchanged.
        catalog.CommitLists(accountState,accounts.Append(created),accountState.PendingRemoval,created.Id);
        // The id is recorded in provisionalAccounts before the rail is redrawn and the account is
        // selected.
        provisionalAccounts.Add(created.Id);RenderRail();await SelectAsync(created);}
    private void NavigateFromLanding(CoreWebView2 core, Guid id, string target) {
        // Maps the landing target to a provider by URL prefix: the Gmail prefix gives Google, the
        // outlook.live.com prefix gives MicrosoftPersonal, and any other URL gives MicrosoftWork.
        // An account already marked MicrosoftPersonal is never downgraded to MicrosoftWork by this
        // mapping. The updated record replaces the old one in the committed list, and selected is
        // swapped as well so that it does not keep pointing at the old record.
        var provider=target.StartsWith("https://mail.google.com/",StringComparison.Ordinal)?"Google":target.StartsWith("https://outlook.live.com/",StringComparison.Ordinal)?"MicrosoftPersonal":"MicrosoftWork";var matched=accounts.FirstOrDefault(a=>a.Id==id);if(matched is null)return;if(provider=="MicrosoftWork"&&matched.Provider=="MicrosoftPersonal")provider="MicrosoftPersonal";var updated=matched with{Provider=provider};catalog.CommitLists(accountState,accounts.Select(a=>a.Id==id?updated:a),accountState.PendingRemoval,selected?.Id);if(selected?.Id==id)selected=updated;RenderRail();
    }
    /// <summary>
    /// Writes the identity to the store before caching it in transferIdentity, so an exception from
    /// the write leaves the cached value unchanged.
    /// </summary>
    private void SaveTransferIdentity(TransferIdentity value) {store.Write("transfer-session.v1",JsonSerializer.SerializeToUtf8Bytes(value));transferIdentity=value;}
    /// <summary>
    /// Maps server error codes to user messages. Any unknown or empty code, including the "" that
    /// the catch blocks pass, gets the generic message saying the source inboxes are unchanged.
    /// </summary>
    private static string TransferError(string code)=>code is "update_source_computer"?"Update InboxCabin on your old computer, then generate a new transfer code.":code is "sign_in_and_activate" or "account_or_device_not_authorized"?"Sign in to the primary account for this license and activate this computer before transferring.":code is "code_expired_or_unavailable" or "transfer_expired"?"This code has expired or is unavailable for your account. Keep the old computer open and generate a new code there.":code is "code_already_used"?"This code is already in use. Generate a new code on the old computer.":code is "use_another_computer"?"Enter this code on your other computer.":code is "cancel_previous_transfer"?"Cancel the previous transfer or wait twenty minutes, then generate a new code.":code is "try_again_later"?"Too many attempts. Wait one minute before trying again.":code is "transfer_service_unavailable"?"The transfer service is temporarily unavailable. Try again shortly or use an offline backup.":"The transfer could not finish. Your source inboxes are unchanged. Generate a new code and try again.";
    /// <summary>
    /// Posts to the transfer endpoint named by action. Actions prefixed with "guest-" authenticate
    /// with the join ticket, when one is held. All other actions send the transfer identity's
    /// bearer token plus the subscription's referral authorization.
    /// </summary>
    private async Task<byte[]> TransferRequest(string action,object? body,CancellationToken stop,byte[]? payload=null,string? id=null){using var request=new HttpRequestMessage(HttpMethod.Post,"/api/desktop/transfer/"+action);
        if(action.StartsWith("guest-"))
        {
            if(transferTicket is not null)request.Headers.Add("X-InboxCabin-Transfer-Ticket",transferTicket);
        }
        else
        {
            request.Headers.Authorization=new("Bearer",transferIdentity.Token);
        }
        if(!action.StartsWith("guest-"))subscription?.AuthorizeReferrals(request);
        // Without a payload, the body is sent as JSON and defaults to an empty object. With a
        // payload, the raw bytes go out as octet-stream and the transfer id travels in a header.
        if(payload is null)request.Content=JsonContent.Create(body??new{}); else{request.Content=new ByteArrayContent(payload);request.Content.Headers.ContentType=new("application/octet-stream");request.Headers.Add("X-InboxCabin-Transfer",id);}
        // Status 5xx and 429 throw before any body is read. A successful receive or guest-receive
        // may return up to 24*1024*1024+28 = 25,165,852 bytes, and every other response is capped
        // at 8 KiB. The cap is checked against Content-Length and again while streaming, because
        // the header can be absent. A failure status reads the JSON "error" string, ignores a body
        // that is not JSON, and throws InvalidOperationException with the mapped message. The read
        // buffer is zeroed even when an exception is thrown.
        using var response=await CloudHttp.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,stop);if((int)response.StatusCode>=500||response.StatusCode==HttpStatusCode.TooManyRequests)throw new HttpRequestException("The transfer service is busy. Please try again shortly.");var limit=response.IsSuccessStatusCode&&(action=="receive"||action=="guest-receive")?24*1024*1024+28:8*1024;if(response.Content.Headers.ContentLength>limit)throw new InvalidDataException("Transfer response too large.");await using var stream=await response.Content.ReadAsStreamAsync(stop);using var data=new MemoryStream();var buffer=new byte[16*1024];try{int read;while((read=await stream.ReadAsync(buffer,stop))>0){if(data.Length+read>limit)throw new InvalidDataException("Transfer response too large.");data.Write(buffer,0,read);}if(!response.IsSuccessStatusCode){var error="";try{using var json=JsonDocument.Parse(data.ToArray());if(json.RootElement.TryGetProperty("error",out var e)&&e.ValueKind==JsonValueKind.String)error=e.GetString()??"";}catch(JsonException){}throw new InvalidOperationException(TransferError(error));}return data.ToArray();}finally{CryptographicOperations.ZeroMemory(buffer);}}
    /// <summary>
    /// Deserializes the reply and rejects it with CryptographicException when a non-guest reply
    /// names a different account than the cached identity, when the subscription has no transfer
    /// device id, or when this device is neither the source nor the destination.
    /// </summary>
    private async Task<TransferDescriptor> TransferCall(string action,object body,CancellationToken stop){var bytes=await TransferRequest(action,body,stop);var value=JsonSerializer.Deserialize<TransferDescriptor>(bytes,CloudJson)??throw new InvalidDataException("Invalid transfer response.");if((!action.StartsWith("guest-")&&value.Account!=transferIdentity.UserId.ToString())||subscription?.TransferDeviceId is not Guid device||(value.SourceDevice!=device.ToString()&&value.DestinationDevice!=device.ToString()))throw new CryptographicException("Transfer identity mismatch.");return value;}
    /// <summary>
    /// Without restoreCode this prepares the source side and needs a referral license. With
    /// restoreCode it prepares a restore. A saved identity that cannot be read or parsed resets to
    /// an empty identity, and the cloud sign-in is used when no token is cached. The probe treats
    /// only InvalidOperationException, meaning a rejected request, as signed out, while other
    /// failures propagate. On a restore, the bootstrap reply's key must activate a Subscription
    /// licence before continuing. The final identity call throws when the server rejects it, so
    /// true means the account is confirmed.
    /// </summary>
    private async Task<bool> PrepareTransfer(Window owner,TextBlock message,string? restoreCode=null){if(subscription is null)throw new InvalidOperationException("Transfer requires the licensed InboxCabin build.");if(restoreCode is null&&!subscription.HasReferralLicense){message.Text="Activate your license on the source computer before generating a transfer code.";return false;}try{var saved=store.Read("transfer-session.v1");if(saved is not null)transferIdentity=JsonSerializer.Deserialize<TransferIdentity>(saved)??new(Guid.Empty,null,null);}catch{transferIdentity=new(Guid.Empty,null,null);}if(transferIdentity.Token is null&&cloud.Token is not null)transferIdentity=new(cloud.UserId,cloud.Token,cloud.Email);bool signedIn=false;if(transferIdentity.Token is not null){try{await TransferRequest(restoreCode is null?"identity":"account",new{},CancellationToken.None);signedIn=true;}catch(InvalidOperationException){}}if(!signedIn&&!await ConnectPrimaryForRestore(owner,true)){message.Text="Sign in to the primary account for this license to transfer your setup.";return false;}if(restoreCode is not null){message.Text="Finding your license and activating this computer...";var bytes=await TransferRequest("bootstrap",new{code=restoreCode},CancellationToken.None);try{using var json=JsonDocument.Parse(bytes);var key=json.RootElement.GetProperty("key").GetString()??throw new InvalidDataException();if(!await subscription.RefreshAsync(key,true)||!subscription.LastVerificationSucceeded||subscription.Current?.Kind!="Subscription")throw new InvalidOperationException("Could not activate this computer. Your license allows five computers. Check available slots in My Account and your connection, then retry the transfer. No inboxes have been imported.");ApplyEntitlementState();}finally{CryptographicOperations.ZeroMemory(bytes);}}await TransferRequest("identity",new{},CancellationToken.None);return true;}
    /// <summary>
    /// The handlers share active, the server transfer id, and currentCode, the code on screen,
    /// through these locals. When an exported setup exists, Generate asks whether to make a file
    /// (Yes) or a code (No), and without one it goes straight to a code. The code path creates a
    /// transfer with a fresh public key and shows the code. It then waits from requested to paired
    /// and loops until ready, and requests encryption, retrying with encrypt-replacement only when
    /// the status says replaced. Finally it uploads the sealed setup and refreshes the licence,
    /// which must succeed. The whole run is cancelled after 20 minutes or when the owner window
    /// closes. Only OutOfMemory and StackOverflow escape the catches; a rejected request shows its own
    /// message, and every other failure shows the generic one.
    /// </summary>
    private void WireTransferView(BackupTransferView view,Window owner) {string? active=null;string? currentCode=null;view.CancelTransfer.Click+=async(_,_)=>{view.CancelTransfer.IsEnabled=false;if(active is not null)try{await TransferRequest("cancel",new{id=active},CancellationToken.None);}catch{}view.CancelTransfer.IsEnabled=true;};view.Copy.Click+=(_,_)=>System.Windows.Clipboard.SetText(currentCode??"");view.Email.Click+=async(_,_)=>{if(currentCode is not null)await OpenTransferEmail(owner,currentCode,view.Message);};view.Print.Click+=(_,_)=>{if(currentCode is null)return;var value=Uri.EscapeDataString(currentCode);NavigateTo(TransferEmail.PrintUrl(value));};view.Generate.Click+=async(_,_)=>{var existing=!string.IsNullOrEmpty(portable);var mode=existing?CustomMessageBox.Show(owner,"Create an encrypted setup file (.icsetup) for your account backup or another computer, or generate an eight-character transfer code? The file includes your inboxes, address book, appearance, and account sign-in details without old page caches. Unsafe attachments and oversized files are excluded. Protect it with a passphrase and store it privately.","Create backup",MessageBoxButton.YesNo,MessageBoxImage.Question):MessageBoxResult.No;if(mode==MessageBoxResult.Cancel)return;try{if(mode==MessageBoxResult.No&&!await PrepareTransfer(owner,view.Message))return;}catch(Exception ex) when (ex is not OutOfMemoryException&&ex is not StackOverflowException){view.Message.Text=ex is InvalidOperationException?ex.Message:TransferError("");return;}if(mode==MessageBoxResult.Yes){await ExportPortableSetup(owner,view.Message);return;}if(portableBusy){view.Message.Text="A backup or transfer is already in progress.";return;}portableBusy=true;using var stop=new CancellationTokenSource(TimeSpan.FromMinutes(20));var received=false;var id="";var closed=new EventHandler((_,_)=>stop.Cancel());owner.Closed+=closed;using var keys=new TransferKeys();byte[]? encrypted=null,plain=null;try{view.Generate.IsEnabled=false;view.Message.Text="Creating an encrypted transfer code...";var body=await TransferCall("create",new{initiator_key=keys.PublicKey},stop.Token);id=body.Id;active=id;var code=body.Code;currentCode=code;view.Code.Text=BackupTransferView.PrettyCode(code);view.DownloadActions.IsEnabled=true;view.CancelTransfer.IsEnabled=true;view.Message.Text="Enter this code on another computer with InboxCabin open. It cannot be used for OneDrive backups or for running both computers at once.";var state=await TransferPolling.WaitAsync(body,new[]{"requested"},"paired",()=>TransferCall("status",new{id},stop.Token),stop.Token,p=>view.Message.Text=TransferPolling.StatusText(p));while(state.Status!="ready"){view.Message.Text="Confirm transfer on your other computer";state=await TransferPolling.WaitAsync(state,new[]{"paired"},"ready",()=>TransferCall("status",new{id},stop.Token),stop.Token,p=>view.Message.Text=p=="ready"?"Setup encrypted. Send it to InboxCabin servers...":TransferPolling.StatusText(p));}try{encrypted=await TransferRequest("encrypt",new{id},stop.Token);}catch{state=await TransferCall("status",new{id},stop.Token);if(state.Status!="replaced")throw;view.Message.Text="The other computer now owns the license. Encrypting this setup for that computer...";encrypted=await TransferRequest("encrypt-replacement",new{id},stop.Token);}plain=AccountRestore.BuildSetup(accounts,store,subscription.Current?.Key);var body64=await TransferRequest("upload",null,stop.Token,keys.Seal(state,plain),id);state=System.Text.Json.JsonSerializer.Deserialize<TransferDescriptor>(body64,CloudJson)!;portable=null;SavePortable();await PublishPortableSetup();RefreshSetupHealth();if(!await subscription.RefreshAsync()||!subscription.LastVerificationSucceeded)throw new InvalidOperationException(subscription.Message+" This computer's activation was not released. Resolve license access, then generate a new transfer code.");RenderAccountSummary();ApplyEntitlementState();received=true;view.Generate.Content="Generate another transfer code";view.ActiveTransfer.Text="Complete";view.Message.Text="Transfer complete. Use the new code on another computer, then continue using this computer normally.";}catch(OperationCanceledException){view.Message.Text="Transfer canceled or expired. Your source computer was not changed. Generate a new code to try again.";}catch(Exception ex) when (ex is not OutOfMemoryException&&ex is not StackOverflowException){view.Message.Text=ex is InvalidOperationException?ex.Message:TransferError("");}finally{owner.Closed-=closed;if(active is not null&&!received&&view.CancelTransfer.IsEnabled)try{await TransferRequest("cancel",new{id=active},CancellationToken.None);}catch{}if(encrypted is not null)CryptographicOperations.ZeroMemory(encrypted);if(plain is not null)CryptographicOperations.ZeroMemory(plain);if(existing&&string.IsNullOrEmpty(portable))portable="(" +System.Text.Json.JsonSerializer.Serialize(AccountRestore.APPLY)+ ")()";portableBusy=false;view.Generate.IsEnabled=true;if(active is not null)view.CancelTransfer.IsEnabled=false;}};}
    /// <summary>
    /// Accepts only an eight-character normalized code drawn from the listed alphabet, which leaves
    /// out I, O, 0 and 1. Joining sends this device's public key, id, secret and a machine name cut
    /// to 60 characters. The reply must carry a 64-character ticket and a guest transfer addressed
    /// to this device and key. After waiting from paired to ready, it receives the payload and
    /// opens it with the private key, then activates the envelope's licence key. The completion
    /// reply must name the same user as the transfer before its token is saved. received is set
    /// before the import, so an import failure does not send guest-cancel.
    /// InvalidOperationException shows its own message, and the other listed exceptions show the
    /// generic one.
    /// </summary>
    private async Task RestoreTransferCode(Window owner,string code,TextBlock message){code=TransferFeatures.NormalizeCode(code);if(code.Length!=8||code.Any(c=>!"ABCDEFGHJKLMNPQRSTUVWXYZ23456789".Contains(c))){message.Text="Enter the eight-character code from your old computer.";return;}if(portableBusy){message.Text="A backup or transfer is already in progress.";return;}portableBusy=true;var received=false;string? id=null;using var stop=new CancellationTokenSource(TimeSpan.FromMinutes(20));var closed=new EventHandler((_,_)=>stop.Cancel());owner.Closed+=closed;using var keys=new TransferKeys();byte[]? encrypted=null,plain=null;try{if(subscription is null)throw new InvalidOperationException("Install the licensed InboxCabin build to transfer.");message.Text="Connecting to your old computer...";var bytes=await TransferRequest("guest-join",new{code,public_key=keys.PublicKey,id=subscription.TransferDeviceId.ToString(),device_secret=subscription.TransferDeviceKey,device_name=Environment.MachineName[..Math.Min(60,Environment.MachineName.Length)]},stop.Token);TransferDescriptor state;try{using var json=JsonDocument.Parse(bytes);transferTicket=json.RootElement.GetProperty("ticket").GetString();state=JsonSerializer.Deserialize<TransferDescriptor>(json.RootElement.GetProperty("transfer"),CloudJson)??throw new InvalidDataException();}finally{CryptographicOperations.ZeroMemory(bytes);}if(transferTicket?.Length!=64||!state.Guest||state.DestinationDevice!=subscription.TransferDeviceId.ToString()||state.DestinationKey!=keys.PublicKey)throw new CryptographicException("Transfer identity mismatch.");id=state.Id;message.Text="Receiving your encrypted setup. Keep InboxCabin open on both computers...";state=await TransferPolling.WaitAsync(state,new[]{"paired"},"ready",()=>TransferCall("guest-status",new{id},stop.Token),stop.Token);encrypted=await TransferRequest("guest-receive",new{id},stop.Token);plain=keys.Open(state,encrypted);var envelope=TransferSetupEnvelope.Read(plain);message.Text="Activating this computer and restoring your inboxes...";if(!await subscription.RefreshAsync(envelope.LicenseKey,true)||!subscription.LastVerificationSucceeded||subscription.Current?.Kind!="Subscription")throw new InvalidOperationException(subscription.Message+" Generate a new transfer code after resolving activation.");ApplyEntitlementState();var completed=await TransferRequest("guest-complete",new{id},stop.Token);try{using var doc=JsonDocument.Parse(completed);if(doc.RootElement.GetProperty("user").GetProperty("id").GetString()!=state.Account)throw new CryptographicException();SaveTransferIdentity(new(Guid.Parse(state.Account),doc.RootElement.GetProperty("token").GetString()!,doc.RootElement.GetProperty("user").GetProperty("email").GetString()));}finally{CryptographicOperations.ZeroMemory(completed);}received=true;await ImportPortableSetup(owner,envelope.Setup,message,false);}catch(OperationCanceledException){message.Text="Transfer canceled or expired. Generate a new code to try again.";}catch(Exception ex) when (ex is HttpRequestException or IOException or InvalidOperationException or CryptographicException or System.Text.Json.JsonException or FormatException or NotSupportedException or ArgumentException){message.Text=ex is InvalidOperationException?ex.Message:TransferError("");}finally{owner.Closed-=closed;if(id is not null&&!received)try{await TransferRequest("guest-cancel",new{id},CancellationToken.None);}catch{}if(encrypted is not null)CryptographicOperations.ZeroMemory(encrypted);if(plain is not null)CryptographicOperations.ZeroMemory(plain);transferTicket=null;portableBusy=false;}}
    /// <summary>
    /// Lists only owned accounts as senders. No draft window opens once 12 popups are tracked. The
    /// draft gets its own WebView2 in a child window tied to the chosen account.
    /// </summary>
    private async Task OpenTransferEmail(Window owner,string code,TextBlock message){var (picker,panel)=PortableDialog(owner,"Email transfer code in InboxCabin");panel.Children.Add(BackupTransferView.Label("Choose the inbox to compose from",20,"#091C50",true));panel.Children.Add(BackupTransferView.Label("A draft opens inside InboxCabin. Review it and choose your own recipient; nothing is sent automatically.",14,"#102345",false));WebAccount? chosen=null;foreach(var account in accounts.Where(a=>a.Owned)){var inbox=BackupTransferView.Action($"{DisplayName(account)} — {account.Email}","mail",false);inbox.Click+=(_,_)=>{chosen=account;picker.DialogResult=true;};panel.Children.Add(inbox);}panel.Children.Add(BackupTransferView.Label("For other providers, use Copy and paste the code into a new message in your inbox.",14,"#102345",false));if(picker.ShowDialog()!=true||chosen is null)return;if(popups.Count>=12){message.Text="Close an existing website window before opening another.";return;}var view=CreateView(chosen);view.Visibility=Visibility.Visible;var child=new Window{Title=$"{DisplayName(chosen)} · Transfer email",Owner=owner,Width=1000,Height=750,Content=view,Icon=BrandArt.AppImage()};
    // Registering the child before it is shown lets the popup limit and the account lookup see it
    // at once.
    popups.Add(child);popupAccounts[child]=chosen.Id;
    // The closed flag is captured so the method stops if the child or the shell closed while
    // WebView2 was starting. Any failure closes the child unless it is already closed, and then
    // suggests Copy instead. The compose URL, built from the provider and code, is loaded only
    // after Configure has finished.
    bool closed=false;child.Closed+=(_,_)=>{closed=true;};try{child.Show(); await view.EnsureCoreWebView2Async(await GetEnvironmentAsync());if(closed||closing)return;await Configure(view,chosen,child,null,Home(chosen));view.CoreWebView2.Navigate(TransferEmail.ComposeUrl(chosen.Provider,code));}catch{if(!closed)child.Close();message.Text="Could not open the draft in InboxCabin. Use Copy and paste the code into your inbox.";}}
}
