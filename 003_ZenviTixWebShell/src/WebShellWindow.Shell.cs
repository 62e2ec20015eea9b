using System;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Windows; using System.Windows.Automation; using System.Windows.Controls; using System.Windows.Controls.Primitives; using System.Windows.Data; using System.Windows.Input; using System.Windows.Media; using System.Windows.Media.Imaging; using System.Windows.Shapes;
using System.Windows.Shell;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
namespace ZenviTix.WebShell;
public sealed partial class WebShellWindow:Window{
 void BuildShell(){ShellVisuals.Theme(this);Title="InboxCabin";Background=ShellVisuals.Brush("#F4F8FC");ResizeMode=ResizeMode.CanResize;WindowChrome.SetWindowChrome(this,new WindowChrome{CaptionHeight=32,ResizeBorderThickness=new Thickness(8),CornerRadius=new CornerRadius(12),GlassFrameThickness=new Thickness(0),UseAeroCaptionButtons=false});var root=new Grid();
 root.RowDefinitions.Add(new RowDefinition{Height=new GridLength(32)});root.RowDefinitions.Add(new RowDefinition());root.RowDefinitions.Add(footerRow);root.ColumnDefinitions.Add(railColumn);root.ColumnDefinitions.Add(new ColumnDefinition());
 var resizeFrame=new Border{Background=ShellVisuals.Brush("#123A61"),Padding=new Thickness(2),Child=root};Content=resizeFrame;var handlers=new BrowserChromeBuilder{shell=this,resizeFrame=resizeFrame};StateChanged+=(_,_)=>resizeFrame.Padding=new Thickness(WindowState==WindowState.Maximized?0:2);ShellVisuals.RoundWindow(this,WindowState!=WindowState.Maximized);
 var railContainer=new Grid{ClipToBounds=true};Grid.SetRowSpan(railContainer,2);root.Children.Add(railContainer);railContainer.Children.Add(railBackdrop);railContainer.Children.Add(left);WindowChrome.SetIsHitTestVisibleInChrome(left,true);
 var rs=new StackPanel{Margin=new Thickness(5,18,5,30),HorizontalAlignment=HorizontalAlignment.Center};rs.Children.Add(new Image{Source=BrandArt.AppImage(),Width=52,Height=48,Margin=new Thickness(0,0,0,7)});brand.Text="InboxCabin";brand.FontSize=14;
 brand.FontWeight=FontWeights.SemiBold;brand.Foreground=Brushes.White;brand.HorizontalAlignment=HorizontalAlignment.Center;rs.Children.Add(brand);DockPanel.SetDock(rs,Dock.Top);left.Children.Add(rs);
 settingsButton.Style=(Style)FindResource("BareButton");settingsButton.Margin=new Thickness(8,18,8,18);settingsButton.Content=RailAction("Settings","settings",50);
 settingsButton.ToolTip="Settings";AutomationProperties.SetName(settingsButton,"Settings");settingsButton.Click+=handlers.SettingsButton_Click;
 DockPanel.SetDock(settingsButton,Dock.Bottom);left.Children.Add(settingsButton);
 var rs2=new StackPanel();rs2.Children.Add(rail);add.Style=(Style)FindResource("BareButton");add.Content=RailAction("Add Email","plus",53);
 add.Margin=new Thickness(8,18,8,20);add.ToolTip="Add Email";AutomationProperties.SetName(add,"Add Email");add.Click+=handlers.AddButton_Click;rs2.Children.Add(add);
 left.Children.Add(new ScrollViewer{Content=rs2,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});
 var titleBar=shellCaption;titleBar.Background=ShellVisuals.Gradient("#EEF6FD","#1C79B3",0);Grid.SetColumn(titleBar,1);root.Children.Add(titleBar);
 entitlementButton.Style=(Style)FindResource("BareButton");entitlementButton.Content=subscription?.StatusLabel??"";entitlementButton.Foreground=Brushes.White;
 entitlementButton.Click+=handlers.SubscriptionButton_Click;WindowChrome.SetIsHitTestVisibleInChrome(entitlementButton,true);titleBar.Children.Add(entitlementButton);
 var chrome=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};
 foreach(var item in new[]{("−","Minimize"),("□","Maximize or restore"),("×","Close")}){var b=new Button{Content=item.Item1,Width=46,Height=32,FontSize=19,Foreground=Brushes.White,Style=(Style)FindResource("BareButton"),ToolTip=item.Item2};
 AutomationProperties.SetName(b,item.Item2);WindowChrome.SetIsHitTestVisibleInChrome(b,true);b.Click+=(_,_)=>{if(item.Item1=="−")WindowState=WindowState.Minimized;
 else if(item.Item1=="□")WindowState=WindowState==WindowState.Maximized?WindowState.Normal:WindowState.Maximized;else Close();};chrome.Children.Add(b);}titleBar.Children.Add(chrome);
 var content=new DockPanel();Grid.SetRow(content,1);Grid.SetColumn(content,1);root.Children.Add(content);status.FontSize=11;status.Foreground=ShellVisuals.Brush("#4F6680");status.TextWrapping=TextWrapping.Wrap;status.Margin=new Thickness(10,3,10,3);status.Visibility=Visibility.Collapsed;DockPanel.SetDock(status,Dock.Bottom);content.Children.Add(status);
 DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty,typeof(TextBlock)).AddValueChanged(status,(_,_)=>{if(status.Visibility!=Visibility.Collapsed&&(string.IsNullOrWhiteSpace(status.Text)||status.Text.StartsWith("Loading")||status.Text.StartsWith("Open mailbox"))){status.Visibility=Visibility.Collapsed;ApplyShellTheme();}});
 DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty,typeof(TextBlock)).AddValueChanged(status,handlers.Status_TargetUpdated);
 DockPanel.SetDock(sessionRecovery,Dock.Top);content.Children.Add(sessionRecovery);DockPanel.SetDock(signInTools,Dock.Top);content.Children.Add(signInTools);
 content.Children.Add(viewport);
 var footer=shellFooter;footer.Background=ShellVisuals.Gradient("#123A61","#0A2845",0);Grid.SetRow(footer,2);Grid.SetColumnSpan(footer,2);root.Children.Add(footer);footer.ColumnDefinitions.Add(new ColumnDefinition());footer.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
 var details=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(24,0,8,0)};details.Children.Add(footerImage);details.Children.Add(connectionDot);
 var textRows=new StackPanel{VerticalAlignment=VerticalAlignment.Center};title.Margin=new Thickness(0);title.FontSize=14;title.Foreground=Brushes.White;title.TextTrimming=TextTrimming.CharacterEllipsis;textRows.Children.Add(title);footerEmail.Margin=new Thickness(0,4,0,0);textRows.Children.Add(footerEmail);details.Children.Add(textRows);
 var detailsButton=new Button{Content=details,HorizontalContentAlignment=HorizontalAlignment.Left,Style=(Style)FindResource("BareButton"),ToolTip="Mailbox settings"};detailsButton.Click+=handlers.CustomizeMailbox_Click;footer.Children.Add(detailsButton);
 var actions=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(12,0,24,0),VerticalAlignment=VerticalAlignment.Center};Grid.SetColumn(actions,1);footer.Children.Add(actions);actions.Children.Add(new Border{Width=1,Height=34,Background=ShellVisuals.Brush("#7595AC"),Margin=new Thickness(0,0,20,0)});
 void FooterAction(string text,string icon,Action action){var button=new Button();button.Click+=(_,_)=>action();footerActions.Add((button,text,icon));actions.Children.Add(button);}
 FooterAction("Check for Updates","refresh-cw",handlers.UpdateButton_Click); FooterAction("Inbox","mail",handlers.InboxButton_Click); FooterAction("Downloads","download",OpenDownloadFolder);
 FooterAction("Reload","refresh-cw",handlers.RefreshButton_Click); FooterAction("Passwords","lock",handlers.SecurityButton_Click); FooterAction("Report Bug","help-circle",ShowBugReport);
 SizeChanged+=(_,_)=>ShellVisuals.RoundWindow(this,WindowState!=WindowState.Maximized);AddResizeGrip(this,root,2,1);}
 FrameworkElement RailAction(string label,string icon,double size){var panel=new StackPanel{HorizontalAlignment=HorizontalAlignment.Center};var theme=CurrentTheme;panel.Children.Add(new Border{Width=size,Height=size,CornerRadius=new CornerRadius(size/2),BorderThickness=new Thickness(1.4),BorderBrush=ShellVisuals.Brush(theme.Edge),Background=ShellVisuals.Brush(theme.Surface),Child=ShellVisuals.Glyph(icon,theme.Text,25)});panel.Children.Add(ShellVisuals.Text(label,12,theme.Text,bold:true));((TextBlock)panel.Children[1]).Margin=new Thickness(0,8,0,0);((TextBlock)panel.Children[1]).HorizontalAlignment=HorizontalAlignment.Center;return panel;}
 void ApplyShellTheme(){var theme=CurrentTheme;railBackdrop.Palette=theme;var thin=preferences.ThinLowerBar;footerRow.Height=new GridLength(thin?35:70);footerImage.Visibility=connectionDot.Visibility=title.Visibility=thin?Visibility.Collapsed:Visibility.Visible;footerEmail.Margin=new Thickness(0,thin?0:4,0,0);footerEmail.FontSize=thin?11:12;brand.Foreground=title.Foreground=ShellVisuals.Brush(theme.Text);footerEmail.Foreground=ShellVisuals.Brush(theme.Muted);shellFooter.Background=theme.Id=="original"?ShellVisuals.Gradient("#123A61","#0A2845",0):ShellVisuals.Gradient(theme.Bottom,theme.Top,0);entitlementButton.Foreground=ShellVisuals.Brush(theme.Id=="original"?"#123E64":theme.Text);shellCaption.Background=theme.Id=="original"?ShellVisuals.Gradient("#EEF6FD","#1C79B3",0):ShellVisuals.Gradient(theme.Bottom,theme.Top,0);add.Content=RailAction("Add Email","plus",53);settingsButton.Content=RailAction("Settings","settings",50);foreach(var (button,text,icon) in footerActions){button.Height=thin?26:42;button.MinHeight=0;button.Padding=new Thickness(thin?8:14,thin?2:8,thin?8:14,thin?2:8);button.Margin=new Thickness(0,0,thin?6:12,0);button.FontSize=thin?11:12;button.Foreground=ShellVisuals.Brush(theme.Text);button.Background=ShellVisuals.Brush(theme.Surface);button.BorderBrush=ShellVisuals.Brush(theme.Edge);var content=new StackPanel{Orientation=Orientation.Horizontal};content.Children.Add(ShellVisuals.Glyph(icon,text=="Check for Updates"&&updateAvailable?"#23C86B":theme.Text,thin?14:20));content.Children.Add(new TextBlock{Text=text,FontSize=thin?11:12,Margin=new Thickness(thin?5:9,0,0,0),VerticalAlignment=VerticalAlignment.Center});button.Content=content;}}
 static void AddResizeGrip(Window window,Grid parent,int row=0,int column=0){var grip=new Thumb{Width=26,Height=26,HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Bottom,Cursor=Cursors.SizeNWSE,Opacity=.65,ToolTip="Resize window"};
 var frame=new FrameworkElementFactory(typeof(Border));frame.SetValue(Border.BackgroundProperty,Brushes.Transparent);var mark=new FrameworkElementFactory(typeof(TextBlock));mark.SetValue(TextBlock.TextProperty,"◢");mark.SetValue(TextBlock.ForegroundProperty,ShellVisuals.Brush("#7595AC"));mark.SetValue(FrameworkElement.HorizontalAlignmentProperty,HorizontalAlignment.Right);mark.SetValue(FrameworkElement.VerticalAlignmentProperty,VerticalAlignment.Bottom);frame.AppendChild(mark);
 grip.Template=new ControlTemplate(typeof(Thumb)){VisualTree=frame};
 grip.DragDelta+=(_,e)=>{if(window.WindowState!=WindowState.Normal)return;window.Width=Math.Max(window.MinWidth,window.ActualWidth+e.HorizontalChange);window.Height=Math.Max(window.MinHeight,window.ActualHeight+e.VerticalChange);};
 WindowChrome.SetIsHitTestVisibleInChrome(grip,true);Grid.SetRow(grip,row);Grid.SetColumn(grip,column);Panel.SetZIndex(grip,99);parent.Children.Add(grip);}
 void RefreshFooter(){title.Text=selected==null?"InboxCabin":DisplayName(selected);footerEmail.Text=selected?.Email??(selected==null?"Add an email to get started":"Finish website sign-in");
 footerImage.Source=selected==null?BrandArt.AppImage():accountImages.TryGetValue(selected.Id,out var cached)&&cached.Item1==selected?cached.Item2:BrandArt.AccountImage(selected,root);
 brandSubtitle.Text=selected==null? "Your inboxes, together":DisplayName(selected);
 var mailLoaded=false;try{mailLoaded=selected!=null&&views.TryGetValue(selected.Id,out var value)&&value.CoreWebView2!=null&&BrowserPolicy.IsMail(value.CoreWebView2.Source)&&!failedViews.Contains(selected.Id);}catch(Exception ex)when(ex is InvalidOperationException or System.Runtime.InteropServices.COMException){}
 connectionDot.Fill=mailLoaded?ShellVisuals.Brush("#43BF45"):Brushes.SlateGray;connectionDot.ToolTip=mailLoaded?"Webmail page loaded (provider controls sign-in)":"Mailbox not loaded or sign-in pending";}
 void ShowSubscription(){
  if(subscription==null){MessageBox.Show(this,"This internal development build is unlocked. No billing service is connected.","InboxCabin development");return;}
  var window=new SubscriptionWindow(subscription){Owner=this};var saved=window.ShowDialog();ApplyEntitlementState();
  if(window.RestoreRequested){OpenTransferRecovery();return;}
  if(saved==true&&TransferFeatures.Enabled&&accounts.Count==0){ShowSettings(null,true);return;}
  if(saved==true&&!TransferFeatures.Enabled&&subscription.Current?.Kind=="Subscription"&&(cloud.Token==null||cloud.RecoveryKey==null))
   if(MessageBox.Show(this,"This computer is activated. Would you like to connect your primary account and restore your inboxes now? You will need your existing backup recovery key. Your license key alone never unlocks saved passwords.","Bring your inboxes to this computer",MessageBoxButton.YesNo,MessageBoxImage.Information)==MessageBoxResult.Yes)ShowCloudAccount(this);
 }
}
