/*
 * Builds the window's referral rewards pane from a referral API response and keeps a per-mailbox
 * saved login as JSON in encrypted storage, zeroing the byte buffers after each read and write. It
 * also shows a saved-password dialog, watches the selected mail view for an expired-session banner
 * to show a recovery bar, and applies sidebar and browser preferences. ReadSavedLogin and
 * SaveAppLogin share the "manual-login:{id:N}" key, so they must stay in step. The referral pane
 * rebuilds itself by calling ShowReferralPane again with the same host and owner after refresh,
 * retry or joining.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Security.Cryptography;
using ZenviTix.Infrastructure;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
namespace ZenviTix.WebShell;

public sealed partial class WebShellWindow:Window{
    /// <summary>
    /// Being async void, only the exceptions in the filter below are handled here; any other error
    /// escapes to the dispatcher. The pane is added to the host before any await so the check after
    /// the API call can tell whether it is still on screen.
    /// </summary>
    private async void ShowReferralPane(StackPanel host,Window owner){
        var pane=new StackPanel();host.Children.Add(pane);pane.Children.Add(ReferralLayout.Header());var referralPane=new ReferralPane{window=this,pane=pane,host=host,owner=owner};
        var message=Label("Loading your referrals…",14,false);pane.Children.Add(message);
        // With no cloud token and no referral license (a null subscription also counts), the pane
        // shows a connect prompt and returns before calling the referral API.
        if(cloud.Token==null&&subscription?.HasReferralLicense!=true){
            referralPane.ShowStatus("Connect your primary ZendaZa account to get your own referral link.",false);
            // The pane is rebuilt once the account dialog closes.
            AddButton(pane,"Connect primary account",()=>{ShowCloudAccount(owner);referralPane.Reload();});
            return;
        }
        try{
            var result=await ReferralApi("me");
            // If the host's children changed while awaiting and the pane was removed, the response
            // is dropped.
            if(!host.Children.Contains(pane))return;
            var sig=result.GetProperty("signature");var url=result.GetProperty("url").GetString()!;
            var sharingApproved=true;var walletItems=result.GetProperty("wallet").EnumerateArray().ToArray();
            var sharing=new StackPanel();var sharingExpander=new Expander{Header="Sharing eligibility & referral rules",Content=sharing,Margin=new Thickness(0,0,0,12),FontSize=14};
            // GetString() throws InvalidOperationException when "url" is not a JSON string; the
            // catch filter below turns that into the blocked message.
            var referral=new ReferralScreen{referralPane=referralPane,data=result,sig=sig,url=url,wallet=walletItems,sharing=sharingExpander,sharingApproved=sharingApproved};
            var links=ReferralLayout.Overview(result,referral.CopySignature,referral.CopyLink,out var copyLink,out var openLink);
            pane.Children.Add(links);
            pane.Children.Add(Label("One reward per qualifying first paid purchase, after a 90-day hold and eligibility review. Nothing is inserted into your emails automatically.",12,false));
            pane.Children.Add(sharingExpander);
            var joinConsent=new CheckBox{Content=Label("I am 18+, live in the United States, and agree to the referral rules in the Terms of Use. Participation is optional.",14,false),IsChecked=false};sharing.Children.Add(joinConsent);referral.joinConsent=joinConsent;
            AddButton(sharing,"Read referral rules",referralPane.OpenTerms);AddButton(sharing,"Agree and enable sharing",referral.AcceptTerms);
            var wallet=new StackPanel();
            pane.Children.Add(new Expander{Header="Your rewards, wallet & history",Content=wallet,Margin=new Thickness(0,0,0,12),FontSize=14});
            // Totals are divided by the decimal 100m, so a total of 1250 is shown as
            // $12.50.
            wallet.Children.Add(Label($"Wallet available: ${referral.WalletCents("available")/100m:0.00} · Sent to billing: ${referral.WalletCents("sent")/100m:0.00}",14,false));wallet.Children.Add(Label("Credit stays in your wallet until you choose Apply. Sent credit applies to the next finalized invoice. Clicks count consented visits, not email opens.",12,false));
            var history=referralPane.AddCard("Your Rewards",wallet,"#FFFFFF");
            var tabBar=new WrapPanel();history.Children.Add(tabBar);var listing=new StackPanel();history.Children.Add(listing);referral.list=listing;
            // Each button captures its own status string; ToTitleCase turns "pending" into
            // "Pending" for the label.
            foreach(var item in new[]{"pending","available","claimed","void"})
            {
                var tab=item;
                AddButton(tabBar,CultureInfo.CurrentCulture.TextInfo.ToTitleCase(tab),new RewardTab{tab=tab,referral=referral}.Show);
            }
            // The history list opens on the pending tab.
            referral.ShowTab("pending");
            AddButton(wallet,"Refresh referrals",referralPane.Reload);AddButton(wallet,"Program terms & support",referralPane.OpenTerms);
            wallet.Children.Add(Label("Amazon does not sponsor or endorse this program. One reward per qualifying first purchase. No self-referrals, renewals, refunds, or related accounts.",12,false));
            // The loading line is hidden only on success; on failure it stays above the blocked
            // message and the Retry button.
            message.Visibility=Visibility.Collapsed;
        }catch(Exception error)when(error is HttpRequestException||error is TaskCanceledException||error is InvalidOperationException||error is JsonException){
            referralPane.ShowStatus(error.Message,true);AddButton(pane,"Retry",referralPane.Reload);
        }
    }
    private SavedLogin? ReadSavedLogin(WebAccount account)
    {
        // Returns null when nothing is stored under this mailbox's key.
        var data=store.Read($"manual-login:{account.Id:N}");if(data==null)return null;
        // A stored login is returned only while its origin is still allowed for the account. The
        // decrypted bytes are zeroed whether deserialization succeeds or throws.
        try{var saved=JsonSerializer.Deserialize<SavedLogin>(data);return saved!=null&&LoginPolicy.IsAllowed(account,saved.Origin)?saved:null;}
        finally{CryptographicOperations.ZeroMemory(data);}
    }
    private void SaveAppLogin(WebAccount account,SavedLogin login)
    {
        // Rejects a disallowed origin, an empty password, a password over 4096 characters (the
        // dialog's MaxLength) or a username that is not the mailbox email.
        if(!LoginPolicy.IsAllowed(account,login.Origin)||login.Password.Length is >4096 or 0||!SignInPolicy.SameEmail(account.Email,login.Username))throw new InvalidOperationException("This login does not match the mailbox.");
        var data=JsonSerializer.SerializeToUtf8Bytes(login);try{store.Write($"manual-login:{account.Id:N}",data);}finally{CryptographicOperations.ZeroMemory(data);}
    }
    private void ShowSavedLogin(WebAccount account,Window owner,WebView2? popupTarget=null)
    {
        // When ManagerState() is non-null the dialog is locked: the saved login is not read and
        // the password box starts empty.
        var locked=ManagerState()!=null;var saved=locked?null:ReadSavedLogin(account);var (dialog,body)=PortableDialog(owner,"Saved password");
        body.Children.Add(BackupTransferView.Label(DisplayName(account),22,"#091C50",true));
        var email=BackupTransferView.Label(account.Email??"Add an email label to this mailbox first.",15,"#637CAB",false);email.Margin=new Thickness(0,8,0,20);body.Children.Add(email);
        body.Children.Add(BackupTransferView.Label("Password",14,"#091C50",true));
        var masked=new PasswordBox{Password=saved?.Password??"",MaxLength=4096,Padding=new Thickness(12),Margin=new Thickness(0,10,0,10)};
        var plain=new TextBox{MaxLength=4096,Padding=new Thickness(12),Margin=masked.Margin,Visibility=Visibility.Collapsed};
        body.Children.Add(masked);body.Children.Add(plain);var actions=new StackPanel{Orientation=Orientation.Horizontal};body.Children.Add(actions);
        var reveal=ShellVisuals.Action("Show","lock",false);var copy=ShellVisuals.Action("Copy","copy",false);var save=ShellVisuals.Action("Save password","check-circle",true);
        foreach(var action in new[]{reveal,copy,save}){action.Margin=new Thickness(0,4,8,10);actions.Children.Add(action);}
        var message=BackupTransferView.Label(locked?"Enter a new password to save it, or unlock with Show to view the saved password.":saved==null?"No Password Found":"",13,"#637CAB",false);
        message.Margin=new Thickness(0,8,0,16);body.Children.Add(message);
        body.Children.Add(BackupTransferView.Label("This password is saved in this mailbox's encrypted app storage and travels with your transfer. Changing it here does not change your password at your email provider.",13,"#637CAB",false));
        // Show, Copy and Save unlock the password manager first; Save uses the provider's sign-in origin.
        var state=new SavedPasswordForm{window=this,dialog=dialog,account=account,locked=locked,masked=masked,plain=plain,reveal=reveal,message=message};
        reveal.Click+=state.RevealClicked;
        copy.Click+=state.CopyClicked;
        save.Click+=state.SaveClicked;
        // Both password controls are cleared when the dialog closes, followed by a forced
        // collection.
        dialog.Closed+=(_,_)=>{masked.Password="";plain.Text="";GC.Collect();GC.WaitForPendingFinalizers();};dialog.ShowDialog();
    }
    private void RefreshSessionRecovery()
    {
        // Does nothing once the window is closing or the browser process has exited.
        if(closing||browserExited)return;
        try
        {
            if(selected==null||!views.TryGetValue(selected.Id,out var view)||view.CoreWebView2==null||!BrowserPolicy.IsMail(view.CoreWebView2.Source)){sessionRecovery.Visibility=Visibility.Collapsed;return;}
            // The key pairs the account id with the current URL, so switching mailbox or
            // navigating hides the bar until the probe confirms the banner again.
            var core=view.CoreWebView2;var navigationKey=$"{selected.Id}:{core.Source}";
            if(recoverySource!=navigationKey){recoverySource=navigationKey;sessionRecovery.Visibility=Visibility.Collapsed;}
            // The script returns true only on https pages of the listed hosts. It looks for a
            // visible alert or status element near the top (top 0–240 px, height under 140 px)
            // that is not inside mail content, list items or editable areas, contains "your
            // session has expired" and has a button labeled exactly "sign in".
            var detected=sessionRecoveryProbe.Read(navigationKey,()=>core.ExecuteScriptAsync("""
(()=>{
  if(!['outlook.office.com','outlook.office365.com','outlook.cloud.microsoft','outlook.live.com'].includes(location.hostname)||location.protocol!=='https:')return false;
  return [...document.querySelectorAll('[role="alert"],[role="status"]')].some(e=>{
    const box=e.getBoundingClientRect();
    if(box.height<=0||box.top<0||box.top>240||box.height>140||e.closest('[role="document"],[contenteditable="true"],[role="listitem"]'))return false;
    return /your session has expired/i.test(e.innerText||'')&&[...e.querySelectorAll('button,[role="button"]')].some(b=>/^sign in$/i.test((b.innerText||b.getAttribute('aria-label')||'').trim()));
  });
})()
"""));
            // A null probe result leaves the bar as it is.
            if(detected==null)return;
            if(detected!="true"){sessionRecovery.Visibility=Visibility.Collapsed;return;}
            // Buttons are rebuilt only when the account changes or the bar is empty, so repeated
            // refreshes do not stack click handlers.
            if(recoveryAccount!=selected.Id||sessionRecovery.Children.Count==0)
            {
                recoveryAccount=selected.Id;sessionRecovery.Children.Clear();
                sessionRecovery.Children.Add(new TextBlock{Text="Microsoft needs you to sign in again.",VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,0,12,0)});
                var reload=ShellVisuals.Action("Reload mailbox","refresh-cw",false);reload.Click+=async(_,_)=>await ReloadSelectedAsync();sessionRecovery.Children.Add(reload);
                var signIn=ShellVisuals.Action("Sign in again","user",false);signIn.Margin=new Thickness(8,0,0,0);
                // The view is looked up again at click time by the currently selected id, and
                // nothing happens unless the user confirms.
                signIn.Click+=(_,_)=>{if(selected!=null&&MessageBox.Show(this,"Reopen Microsoft sign-in in this mailbox? Finish any unsaved draft first. Your saved profile will be kept.","Sign in again",MessageBoxButton.YesNo)==MessageBoxResult.Yes&&views.TryGetValue(selected.Id,out var recoveredView)&&recoveredView.CoreWebView2!=null)recoveredView.CoreWebView2.Navigate(providerDirectory.Home(selected));};
                sessionRecovery.Children.Add(signIn);
            }
            sessionRecovery.Visibility=Visibility.Visible;
        }
        catch(Exception error)when(error is InvalidOperationException or COMException or JsonException){sessionRecovery.Visibility=Visibility.Collapsed;}
    }
    private void ApplyPreferences()
    {
        // Example: SidebarWidth 200 clamps to 164 and IconSize 30 to 44 (+12 = 56). The max is
        // 164, and without Thin, 153 is added for 317. Thin with values 72 and 44 gives 72, which
        // uses the 11-point brand font.
        left.Width=Math.Max(Math.Clamp(preferences.SidebarWidth,72,164),Math.Clamp(preferences.IconSize,44,90)+12)+(preferences.Thin?0:153);railColumn.Width=new GridLength(left.Width);brand.FontSize=left.Width<92?11:14;
        // Only #RRGGBB values are accepted; anything else falls back to the default color.
        railBackdrop.BaseColor=Regex.IsMatch(preferences.SidebarColor??"","^#[0-9a-fA-F]{6}$")?preferences.SidebarColor!:"#123E64";
        ApplyShellTheme();
        railBackdrop.Accent=preferences.ShowAccent;railBackdrop.InvalidateVisual();
        // Password autosave is turned off on every initialized profile. A failure on one view only
        // sets the status text, and the loop continues.
        foreach(var view in views)
            try{if(view.Value.CoreWebView2!=null)view.Value.CoreWebView2.Profile.IsPasswordAutosaveEnabled=false;}
            catch{status.Text="Password preferences will apply when the interrupted mailbox reopens.";}
        foreach(var view in views.Values)
            try{if(view.CoreWebView2!=null)ApplyDownloadFolder(view.CoreWebView2);}
            catch{status.Text="Download folder could not be applied. Check that the folder is available.";}
        // The rail is rendered last so it uses the widths and colors set above.
        RenderRail();
    }
    /// <summary>
    /// The settings window is modal and blocks this window until it closes.
    /// </summary>
    private void ShowSettings(Guid? accountId=null,bool transferStart=false){CreateSettingsWindow(accountId,transferStart).ShowDialog();}
}
