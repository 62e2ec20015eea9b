/*
 * Nested helper classes of WebShellWindow hold the state and event handlers for the referral,
 * password, backup-restore and settings dialogs. ReferralScreen holds the referral JSON, the wallet, the
 * signature and the link. It allows copying only after sharingApproved is set, which happens only
 * when accept-terms succeeds. Reward rows use RewardTabFilter to filter, and RewardRow and RewardChoice carry one reward into
 * the claim and credit requests sent through Send. SavedPasswordForm swaps a password between a masked and a plain
 * box behind an unlock check, and RestoreChoice and BackupOpener choose a backup file and open it with a passphrase. SettingsSession
 * tracks a settings dialog whose controls preview preferences live, while loading suppresses both
 * the preview and the dirty flag.
 */
using ZenviTix.Core;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZenviTix.WebShell;

public sealed partial class WebShellWindow : Window
{
 sealed partial class ReferralPane{
  /// <summary>
  /// Disables pane while the request runs, so it cannot be sent twice. Reload is called only after
  /// ReferralApi completes, and the listed exception types go to ShowStatus with true. Any other exception
  /// propagates, and finally re-enables pane in every case.
  /// </summary>
  internal async Task SendAsync(string route,object payload){
   this.pane.IsEnabled = false;
   try{
    await this.window.ReferralApi(route,payload);
    this.Reload();
    return;
   }
   catch(Exception error) when(error is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException){
    this.ShowStatus(error.Message,true);
   }
   finally{
    this.pane.IsEnabled = true;
   }
  }
 }
 /// <summary>
 /// Shared state for one referral screen. The reward-row, claim-dialog and tab helpers reach back
 /// through it to referralPane and to data.
 /// </summary>
 sealed class ReferralScreen{
  /// <summary>
  /// Set only by AcceptTerms after the accept-terms request succeeds, and checked by EnsureSharing before any copy.
  /// </summary>
  public bool sharingApproved;
  public Expander sharing;
  /// <summary>
  /// Must carry "html" and "text" string properties, which CopySignature reads.
  /// </summary>
  public JsonElement sig;
  public string url;
  public bool joining;
  public CheckBox joinConsent;
  public JsonElement data;
  /// <summary>
  /// Each entry must carry "state" and "cents", or WalletCents throws.
  /// </summary>
  public JsonElement[] wallet;
  public StackPanel list;
  public ReferralPane referralPane;
  /// <summary>
  /// When sharing is not approved, opens and scrolls to the sharing section and posts a non-error
  /// hint. It returns false so the copy methods stop early.
  /// </summary>
  internal bool EnsureSharing(){if(this.sharingApproved)return true;this.sharing.IsExpanded=true;this.sharing.BringIntoView();this.referralPane.ShowStatus("Review the referral rules and enable sharing below before copying your signature.",false);return false;}
  /// <summary>
  /// Puts HTML and Unicode text on one DataObject so the paste target can pick the format it
  /// supports, and the true argument keeps the data after the app exits. Any failure, including a
  /// busy clipboard, shows the retry message.
  /// </summary>
  internal void CopySignature(){if(!this.EnsureSharing())return;try{var data=new DataObject();data.SetData(DataFormats.Html,ReferralClipboardHtml(this.sig.GetProperty("html").GetString()));data.SetData(DataFormats.UnicodeText,this.sig.GetProperty("text").GetString());Clipboard.SetDataObject(data,true);this.referralPane.ShowStatus("Signature copied. Paste it below your email signature.",false);}catch{this.referralPane.ShowStatus("Clipboard is busy. Try Copy Signature again.",true);}}
  internal void CopyLink(){if(!this.EnsureSharing())return;try{Clipboard.SetText(this.url);this.referralPane.ShowStatus("Referral link copied.",false);}catch{this.referralPane.ShowStatus("Clipboard is busy. Select and copy the link.",true);}}
  /// <summary>
  /// joining blocks a second request while the first is awaited, and a repeat click during that
  /// time returns silently. termsVersion comes from data, and sharingApproved is set only after the
  /// await succeeds.
  /// </summary>
  internal async void AcceptTerms(){if(this.joining||!this.joinConsent.IsChecked.GetValueOrDefault()){if(!this.joining)this.referralPane.ShowStatus("Review the referral rules and confirm eligibility first.",true);return;}this.joining=true;try{await this.referralPane.window.ReferralApi("accept-terms",new{countryAllowed=true,ageConfirmed=true,countryCode="US",termsVersion=this.data.GetProperty("termsVersion").GetString()});this.sharingApproved=true;this.sharing.IsExpanded=false;this.referralPane.ShowStatus("Referral terms accepted. You can copy your signature or link.",false);}catch(Exception e)when(e is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException){this.referralPane.ShowStatus("Could not record acceptance. Please retry. "+e.Message,true);}finally{this.joining=false;}}
  /// <summary>
  /// Sums cents for the entries in one state. For example, available 500, available 2000 and
  /// pending 300 give WalletCents("available") = 2500.
  /// </summary>
  internal int WalletCents(string state)=>this.wallet.Where(w=>w.GetProperty("state").GetString()==state).Sum(w=>w.GetProperty("cents").GetInt32());
  /// <summary>
  /// RewardChoice carries this reward and the dialog, so its handlers can read the consent box and close the
  /// window. ShowDialog blocks until the dialog closes.
  /// </summary>
  internal void ChooseReward(JsonElement reward)
  {var choice=new RewardChoice{referral=this,reward=reward};
   choice.dialog=new Window{Owner=this.referralPane.owner,Title="Choose your referral reward",Width=510,Height=360,WindowStartupLocation=WindowStartupLocation.CenterOwner,ResizeMode=ResizeMode.NoResize};
   ShellVisuals.Theme(choice.dialog);
   var panel=new StackPanel{Margin=new(22)};
   choice.dialog.Content=panel;
   panel.Children.Add(WebShellWindow.Label("Choose one reward. Your choice is final.",19,true));
   choice.consent=new CheckBox{Content="I am 18+, live in the US, and agree to the program terms.",Margin=new(0,10,0,12)};
   panel.Children.Add(choice.consent);
   WebShellWindow.AddButton(panel,"Read program terms",this.referralPane.OpenTerms);
   WebShellWindow.AddButton(panel,"Claim $20 Amazon gift card",choice.ClaimGiftCard);
   var credit=WebShellWindow.AddButton(panel,"Claim $25 InboxCabin credit",choice.ClaimCredit);
   // The same canApplyCredit flag also picks the help line below, so the button and the text stay
   // in agreement.
   credit.IsEnabled=this.data.GetProperty("canApplyCredit").GetBoolean();
   panel.Children.Add(WebShellWindow.Label(credit.IsEnabled?"Gift cards arrive 48–72 hours after your claim.":"No eligible annual renewal. Choose a gift card instead.",14,false));
   choice.dialog.ShowDialog();
  }
  /// <summary>
  /// Clears and rebuilds the list for one tab, keeping only rewards whose "status" equals the tab
  /// name. If none match, a single placeholder line is shown.
  /// </summary>
  internal void ShowTab(string tab)
  {var filter=new RewardTabFilter{referral=this,tab=tab};
   this.list.Children.Clear();
   var rewards=this.data.GetProperty("rewards").EnumerateArray().Where(filter.Matches).ToArray();
   if(rewards.Length==0)this.list.Children.Add(WebShellWindow.Label("No "+filter.tab+" rewards yet.",14,false));
   foreach(var item in rewards)
   {var row=new RewardRow{filter=filter,reward=item};
    var card=this.referralPane.AddCard("Referral purchase · "+WebShellWindow.LocalTime(row.reward,"paid_at"),this.list,"#FFFFFF");
    if(row.filter.tab=="pending")card.Children.Add(WebShellWindow.Label("Available no earlier than "+WebShellWindow.LocalTime(row.reward,"eligible_at")+". Subject to eligibility review.",14,false));
    if(row.filter.tab=="available")WebShellWindow.AddButton(card,"Claim Reward",row.Claim);
    // GetProperty throws if the key is missing, so every reward must include blocked_reason, even
    // as null. Only a string value shows the hold notice.
    if(row.reward.GetProperty("blocked_reason").ValueKind==JsonValueKind.String)card.Children.Add(WebShellWindow.Label("This reward is on hold. Contact support for review.",14,false));
    if(row.reward.GetProperty("choice").GetString()=="amazon_20")card.Children.Add(WebShellWindow.Label("$20 Amazon gift card · "+row.reward.GetProperty("fulfillment_status").GetString()+" · Due "+WebShellWindow.LocalTime(row.reward,"due_at"),14,false));
    if(row.reward.GetProperty("choice").GetString()=="credit_25")
    {card.Children.Add(WebShellWindow.Label("$25 credit · "+row.reward.GetProperty("credit_status").GetString(),14,false));
     // The apply button appears only when this credit is available and the account can take
     // credit. The keep-for-later note is shown either way.
     if(row.reward.GetProperty("credit_status").GetString()=="available"&&this.data.GetProperty("canApplyCredit").GetBoolean())WebShellWindow.AddButton(card,"Apply to next renewal",row.ApplyCredit);
     card.Children.Add(WebShellWindow.Label("To keep credit for later, no action is needed.",14,false));
    }
   }
  }
 }
 /// <summary>
 /// State for the reward-choice dialog, whose two claim handlers differ only in the choice string
 /// passed to Claim.
 /// </summary>
 sealed class RewardChoice{
  public System.Windows.Controls.CheckBox consent;
  public System.Windows.Window dialog;
  public JsonElement reward;
  public ReferralScreen referral;
  /// <summary>
  /// If consent is unchecked, a message box appears and the dialog stays open. Otherwise the dialog
  /// closes first, and then the claim is sent with the reward id, the choice and termsVersion.
  /// </summary>
  internal void Claim(string choice){if(!this.consent.IsChecked.GetValueOrDefault()){System.Windows.MessageBox.Show(this.dialog,"Confirm your eligibility and agreement to the program terms first.");return;}this.dialog.Close();this.referral.referralPane.Send("claim",new{rewardRequestId=this.reward.GetProperty("id").GetString(),choice=choice,countryCode="US",termsVersion=this.referral.data.GetProperty("termsVersion").GetString()});}
  internal void ClaimGiftCard()=>this.Claim("amazon_20");
  internal void ClaimCredit()=>this.Claim("credit_25");
 }
 /// <summary>
 /// Holds the tab name for the Where filter in ShowTab.
 /// </summary>
 sealed class RewardTabFilter{
  public string tab;
  public ReferralScreen referral;
  internal bool Matches(JsonElement r)=>r.GetProperty("status").GetString()==this.tab;
 }
 sealed class RewardRow{
  public JsonElement reward;
  public RewardTabFilter filter;
  internal void Claim()=>this.filter.referral.ChooseReward(this.reward);
  /// <summary>
  /// Only a Yes answer sends credit/apply with confirm set to true. Any other answer does nothing.
  /// </summary>
  internal void ApplyCredit(){if(MessageBox.Show(this.filter.referral.referralPane.owner,"Send this $25 credit to billing? It will reduce the next finalized invoice and cannot return to the wallet.","Apply credit",MessageBoxButton.YesNo)==MessageBoxResult.Yes)this.filter.referral.referralPane.Send("credit/apply",new{id=this.reward.GetProperty("id").GetString(),confirm=true});}
 }
 /// <summary>
 /// Binds a tab name, so Show can serve as an argument-free handler that rebuilds the list for that
 /// tab.
 /// </summary>
 sealed class RewardTab{
  public string tab;
  public ReferralScreen referral;
  internal void Show()=>this.referral.ShowTab(this.tab);
 }
 /// <summary>
 /// State for the saved-password dialog. locked stays true until the first successful unlock has
 /// loaded the stored password.
 /// </summary>
 sealed class SavedPasswordForm{
  public System.Windows.Controls.TextBox plain;
  public System.Windows.Controls.PasswordBox masked;
  public WebShellWindow window;
  public System.Windows.Window dialog;
  public bool locked;
  public WebAccount account;
  public System.Windows.Controls.Button reveal;
  public System.Windows.Controls.TextBlock message;
  /// <summary>
  /// Reads whichever box is visible, so the value follows the current show/hide state.
  /// </summary>
  internal string CurrentPassword()=>this.plain.Visibility==System.Windows.Visibility.Visible?this.plain.Text:this.masked.Password;
  /// <summary>
  /// Every action calls UnlockPasswordManager first. The first successful unlock fills the masked
  /// box from the saved login only if nothing was typed, using an empty string when there is no
  /// saved login. Clearing locked stops later unlocks from overwriting edits.
  /// </summary>
  internal bool Unlock(){if(!this.window.UnlockPasswordManager(this.dialog))return false;if(this.locked){if(this.CurrentPassword().Length==0){SavedLogin s=this.window.ReadSavedLogin(this.account);this.masked.Password=s?.Password??"";}this.locked=false;}return true;}
  /// <summary>
  /// Moves the text between the boxes on each toggle. Hiding clears the plain TextBox, so the
  /// password is not left in a collapsed control.
  /// </summary>
  internal void RevealClicked(object sender,System.Windows.RoutedEventArgs e){if(!this.Unlock())return;if(this.plain.Visibility==System.Windows.Visibility.Visible){this.masked.Password=this.plain.Text;this.plain.Clear();this.plain.Visibility=System.Windows.Visibility.Collapsed;this.masked.Visibility=System.Windows.Visibility.Visible;this.reveal.Content="Show";}else{this.plain.Text=this.masked.Password;this.masked.Visibility=System.Windows.Visibility.Collapsed;this.plain.Visibility=System.Windows.Visibility.Visible;this.reveal.Content="Hide";}}
  /// <summary>
  /// An empty value after unlock shows a not-found message instead of copying.
  /// </summary>
  internal void CopyClicked(object sender,System.Windows.RoutedEventArgs e){if(!this.Unlock())return;if(this.CurrentPassword().Length==0){this.message.Text="No Password Found";}else{try{Clipboard.SetText(this.CurrentPassword());this.message.Text="Password copied.";}catch{this.message.Text="Could not copy the password. Try again.";}}}
  /// <summary>
  /// Does not call Unlock. Any exception from LoginFor, SavedLogin or SaveAppLogin shows the same
  /// hint, and a missing Email is passed as an empty string.
  /// </summary>
  internal void SaveClicked(object sender,System.Windows.RoutedEventArgs e){try{var provider=ProviderDirectory.LoginFor(this.account);this.window.SaveAppLogin(this.account,new SavedLogin(provider,this.account.Email??"",this.CurrentPassword()));this.message.Text="Password saved.";}catch{this.message.Text="Enter a password and make sure this mailbox has its email label set.";}}
  /// <summary>
  /// Empties both boxes, so neither keeps the password.
  /// </summary>
  internal void ClearBoxes(object sender,EventArgs e){this.masked.Clear();this.plain.Clear();}
 }
 /// <summary>
 /// Result of the restore chooser. path is set only when a file is picked, and legacy only by ChooseLegacy,
 /// and both close the dialog by setting DialogResult.
 /// </summary>
 sealed class RestoreChoice{
  public System.Windows.Window dialog;
  public string path;
  public bool legacy;
  public string passphrase;
  /// <summary>
  /// Cancelling the file picker leaves the chooser open with path unchanged.
  /// </summary>
  internal void ChooseFile(object sender,System.Windows.RoutedEventArgs e){var d=new Microsoft.Win32.OpenFileDialog{Title="Choose InboxCabin backup",Filter="InboxCabin encrypted backup (*.icbackup)|*.icbackup",CheckFileExists=true};if(d.ShowDialog(this.dialog)==true){this.path=d.FileName;this.dialog.DialogResult=true;}}
  internal void ChooseLegacy(object sender,System.Windows.RoutedEventArgs e){this.legacy=true;this.dialog.DialogResult=true;}
 }
 sealed class BackupOpener{
  public byte[] encrypted;
  public RestoreChoice choice;
  /// <summary>
  /// Opens encrypted with the passphrase on choice, so that field must be filled before Open is called.
  /// </summary>
  internal byte[] Open()=>OfflineBackupCrypto.Open(this.encrypted,this.choice.passphrase);
 }
 /// <summary>
 /// State for the settings dialog. The preview handlers write to the window's preferences, and
 /// committedPreferences holds the values to fall back to.
 /// </summary>
 sealed partial class SettingsSession{
  public Grid resizeLayer;
  public Window dialog;
  public bool transferPage;
  public WebShellWindow window;
  public ShellPreferences committedPreferences;
  /// <summary>
  /// While true, handlers neither mark dirty nor preview, so filling the controls at load does not
  /// count as a change.
  /// </summary>
  public bool loading;
  public Slider sidebarWidth;
  public bool dirty;
  public Slider iconSize;
  public StackPanel content;
  public System.Windows.Media.Imaging.BitmapSource pendingIcon;
  public Image preview;
  public bool referralPage;
  public Button save;
  public Button cancel;
  public WebAccount editing;
  public string chosenIcon;
  public Button @remove;
  public TextBox name;
  public TextBox email;
  public CheckBox password;
  public CheckBox thin;
  public CheckBox thinLower;
  public CheckBox accent;
  public TextBox downloadFolder;
  public CheckBox globalPasswords;
  public CheckBox startup;
  public string selectedTheme;
  public StackPanel nav;
  public StackPanel navBottom;
  public Guid? accountId;
  /// <summary>
  /// Re-clips to the new size with 13-pixel corners on every resize, since a fixed clip would cut
  /// or expose the edges.
  /// </summary>
  internal void OnLayerSizeChanged(object sender,System.Windows.SizeChangedEventArgs e){this.resizeLayer.Clip=new RectangleGeometry(new Rect(0,0,this.resizeLayer.ActualWidth,this.resizeLayer.ActualHeight),13,13);}
  /// <summary>
  /// Drags only with the left button and not when the press started on a Button. DragMove throws
  /// InvalidOperationException when the button is no longer pressed, so that exception is ignored.
  /// </summary>
  internal void OnHeaderMouseDown(object sender,System.Windows.Input.MouseButtonEventArgs e){if(e.ChangedButton==System.Windows.Input.MouseButton.Left&&e.OriginalSource is not System.Windows.Controls.Button){try{this.dialog.DragMove();}catch(System.InvalidOperationException){}}}
  /// <summary>
  /// On the transfer page, reloads preferences.v1 from the store and keeps the old value if it
  /// deserializes to null. Reassigning committedPreferences and applying it discards uncommitted
  /// previews.
  /// </summary>
  internal void OnDialogClosed(object sender,EventArgs e){if(this.transferPage){var saved=this.window.store.Read("preferences.v1");if(saved!=null)this.committedPreferences=JsonSerializer.Deserialize<ShellPreferences>(saved)??this.committedPreferences;}this.window.preferences=this.committedPreferences;this.window.ApplyPreferences();}
  /// <summary>
  /// Marks dirty and previews the width, with the cast truncating the slider value. For example,
  /// 231.7 becomes SidebarWidth 231.
  /// </summary>
  internal void OnSidebarWidthChanged(object sender,System.Windows.RoutedPropertyChangedEventArgs<double> e){this.MarkDirty();if(!this.loading){this.window.preferences=this.window.preferences with{SidebarWidth=(int)this.sidebarWidth.Value};this.window.ApplyPreferences();}}
  internal void MarkDirty(){if(!this.loading)this.dirty=true;}
  internal void OnNameChanged(object sender,System.Windows.Controls.TextChangedEventArgs e)=>this.MarkDirty();
  internal void OnEmailChanged(object sender,System.Windows.Controls.TextChangedEventArgs e)=>this.MarkDirty();
  internal void OnDownloadFolderChanged(object sender,System.Windows.Controls.TextChangedEventArgs e)=>this.MarkDirty();
  internal void OnIconSizeChanged(object sender,System.Windows.RoutedPropertyChangedEventArgs<double> e){this.MarkDirty();if(!this.loading){this.window.preferences=this.window.preferences with{IconSize=(int)this.iconSize.Value};this.window.ApplyPreferences();}}
  /// <summary>
  /// These checked and unchecked pairs set a single flag to true or false and preview it, and they
  /// do not call MarkDirty.
  /// </summary>
  internal void OnThinLowerChecked(object sender,System.Windows.RoutedEventArgs e){if(!this.loading){this.window.preferences=this.window.preferences with{ThinLowerBar=true};this.window.ApplyPreferences();}}
  internal void OnThinLowerUnchecked(object sender,System.Windows.RoutedEventArgs e){if(!this.loading){this.window.preferences=this.window.preferences with{ThinLowerBar=false};this.window.ApplyPreferences();}}
  internal void OnThinChecked(object sender,System.Windows.RoutedEventArgs e){if(!this.loading){this.window.preferences=this.window.preferences with{Thin=true};this.window.ApplyPreferences();}}
  internal void OnThinUnchecked(object sender,System.Windows.RoutedEventArgs e){if(!this.loading){this.window.preferences=this.window.preferences with{Thin=false};this.window.ApplyPreferences();}}
  internal void OnAccentChecked(object sender,System.Windows.RoutedEventArgs e){if(!this.loading){this.window.preferences=this.window.preferences with{ShowAccent=true};this.window.ApplyPreferences();}}
  internal void OnAccentUnchecked(object sender,System.Windows.RoutedEventArgs e){if(!this.loading){this.window.preferences=this.window.preferences with{ShowAccent=false};this.window.ApplyPreferences();}}
  internal void OnOptionChecked(object sender,System.Windows.RoutedEventArgs e)=>this.MarkDirty();
  internal void OnOptionUnchecked(object sender,System.Windows.RoutedEventArgs e)=>this.MarkDirty();
  /// <summary>
  /// Returns true when nothing changed or when the user agrees to discard.
  /// </summary>
  internal bool ConfirmDiscard()=>!this.dirty||MessageBox.Show(this.dialog,"Discard unsaved changes?","Unsaved settings",MessageBoxButton.YesNo)==MessageBoxResult.Yes;
  /// <summary>
  /// Setting Cancel keeps the dialog open when the user declines to discard.
  /// </summary>
  internal void OnDialogClosing(object sender,System.ComponentModel.CancelEventArgs e){if(!this.ConfirmDiscard())e.Cancel=true;}
  internal void OnCloseClick(object sender,System.Windows.RoutedEventArgs e){this.dialog.Close();}
  internal void OnCancelClick(object sender,System.Windows.RoutedEventArgs e){this.dialog.Close();}
  /// <summary>
  /// Marks Escape handled, so it does not reach other handlers, and then closes.
  /// </summary>
  internal void OnDialogPreviewKeyDown(object sender,System.Windows.Input.KeyEventArgs e){if(e.Key==System.Windows.Input.Key.Escape){e.Handled=true;this.dialog.Close();}}
  /// <summary>
  /// Adds a bordered section with a glyph header to content and returns the inner panel that
  /// callers fill with rows.
  /// </summary>
  internal System.Windows.Controls.StackPanel AddSection(string label,string glyph)
  {var expander=new StackPanel();var header=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,Margin=new(0,0,0,8)};
   header.Children.Add(ShellVisuals.Glyph(glyph,"#0878ED",20));
   var title=ShellVisuals.Text(label,15,"#102345",true);title.Margin=new(12,0,0,0);header.Children.Add(title);expander.Children.Add(header);
   this.content.Children.Add(new Border{BorderBrush=ShellVisuals.Brush("#DBE6F1"),BorderThickness=new(1),CornerRadius=new(11),Padding=new(14,10,14,10),Margin=new(0,0,0,8),Child=expander});
   return expander;
  }
  internal void AddRow(System.Windows.Controls.StackPanel p,string label,System.Windows.FrameworkElement input,string help)
  {var row=new Grid{Margin=new(0,0,0,8)};row.ColumnDefinitions.Add(new(){Width=new(this.dialog.Width>1000?145:110)});row.ColumnDefinitions.Add(new());
   var t=ShellVisuals.Text(label,13,"#102345",false);t.VerticalAlignment=System.Windows.VerticalAlignment.Top;t.Margin=new(0,10,8,0);row.Children.Add(t);
   var right=new StackPanel();Grid.SetColumn(right,1);row.Children.Add(right);right.Children.Add(input);right.Children.Add(WebShellWindow.Note(help));p.Children.Add(row);
   // Gives the input the label text as its accessible name, since the label is a separate
   // TextBlock.
   System.Windows.Automation.AutomationProperties.SetName(input,label);
  }
  internal void ChooseIcon()
  {var dialog=new Microsoft.Win32.OpenFileDialog{Filter="Profile images|*.png;*.jpg;*.jpeg;*.bmp"};
   if(dialog.ShowDialog(this.dialog)!=true)return;
   // 8_388_608 bytes is 8 × 1024 × 1024. Larger files throw here, so they reach the same catch as
   // decode failures.
   try{if(new FileInfo(dialog.FileName).Length>8_388_608L)throw new InvalidDataException();
    // OnLoad reads the whole file during EndInit, and DecodePixelWidth 256 decodes at reduced
    // width. Freeze makes the bitmap read-only.
    var i=new BitmapImage();i.BeginInit();i.CacheOption=BitmapCacheOption.OnLoad;i.DecodePixelWidth=256;i.UriSource=new Uri(dialog.FileName);i.EndInit();i.Freeze();
    // The icon is only staged in pendingIcon and the preview, and the change is marked dirty.
    this.pendingIcon=i;this.preview.Source=i;this.MarkDirty();
   }catch{MessageBox.Show(this.dialog,"Choose a PNG, JPG or BMP smaller than 8 MB.");}
  }
 }
}
