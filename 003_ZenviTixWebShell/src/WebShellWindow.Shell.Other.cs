/*
 * Builds and restyles the main window's custom-chrome shell: a rail of mailboxes on the left, a
 * caption strip with a licence button and window buttons, a content area, and a footer with
 * mailbox details and quick actions. BuildShell runs once to create the layout and wire up events.
 * ApplyShellTheme and RefreshFooter then restyle or refill the same long-lived fields (footerRow,
 * footerActions, brand, title, footerEmail and others) when the palette, preferences or selected
 * mailbox change. ShowSubscription is the caption button's flow, and it chooses between restoring
 * from a backup, opening settings or connecting a cloud account.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Shell;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace ZenviTix.WebShell;

public sealed partial class WebShellWindow : Window
{
	private void BuildShell()
	{
		// WindowChrome replaces the system frame, so the caption buttons, resizing and hit-testing
		// below all have to be supplied by this code.
		ShellVisuals.Theme(this);Title="InboxCabin";
		Background=ShellVisuals.Brush("#F4F8FC");
		ResizeMode=ResizeMode.CanResize;
		// A CaptionHeight of 32, the caption row's height, makes the top 32 pixels drag the window,
		// so any control placed there needs SetIsHitTestVisibleInChrome to receive clicks.
		WindowChrome.SetWindowChrome(this,new WindowChrome {CaptionHeight=32,ResizeBorderThickness=new Thickness(8),CornerRadius=new CornerRadius(12),GlassFrameThickness=new Thickness(0),UseAeroCaptionButtons=false});
		var body=new Grid();
		// Rows are a fixed 32-pixel caption, the content area, and footerRow, whose height
		// ApplyShellTheme sets to 35 or 70.
		body.RowDefinitions.Add(new RowDefinition{Height=new GridLength(32)});
		body.RowDefinitions.Add(new RowDefinition());
		body.RowDefinitions.Add(footerRow);
		body.ColumnDefinitions.Add(railColumn);
		body.ColumnDefinitions.Add(new ColumnDefinition());
		var border=new Border{Background=ShellVisuals.Brush("#123A61"),Padding=new Thickness(2),Child=body};
		Content=border;
		// A maximized window drops the 2-pixel frame padding, and any other state restores it;
		// StateChanged keeps the padding in sync after this first call.
		void SyncFramePadding()=>border.Padding=new Thickness(WindowState==System.Windows.WindowState.Maximized?0:2);
		StateChanged+=delegate{SyncFramePadding();};
		SyncFramePadding();
		// The rail layer spans the caption and content rows of column 0, and ClipToBounds keeps
		// the backdrop from drawing into the neighbouring column.
		var shellLayer=new Grid{ClipToBounds=true};Grid.SetRowSpan(shellLayer,2);body.Children.Add(shellLayer);
		shellLayer.Children.Add(railBackdrop);
		shellLayer.Children.Add(left);
		WindowChrome.SetIsHitTestVisibleInChrome(left,true);
		var logoStack=new StackPanel{Margin=new Thickness(5,18,5,30),HorizontalAlignment=System.Windows.HorizontalAlignment.Center};
		logoStack.Children.Add(new Image{Source=BrandArt.AppImage(),Width=52,Height=48,Margin=new Thickness(0,0,0,7)});
		brand.Text="InboxCabin";brand.FontSize=14;brand.FontWeight=FontWeights.SemiBold;brand.Foreground=Brushes.White;brand.HorizontalAlignment=System.Windows.HorizontalAlignment.Center;
		logoStack.Children.Add(brand);
		// The logo is docked to the top and settings to the bottom before the ScrollViewer is
		// added; as the last DockPanel child, the scroller fills the space left between them.
		DockPanel.SetDock(logoStack,Dock.Top);left.Children.Add(logoStack);
		settingsButton.Style=(Style)FindResource("BareButton");
		settingsButton.Margin=new Thickness(8,18,8,18);
		settingsButton.Content=RailAction("Settings","settings",50);
		settingsButton.ToolTip="Settings";
		AutomationProperties.SetName(settingsButton,"Settings");
		// The settings click is marked as seen as well as opening settings.
		settingsButton.Click+=delegate{ShowSettings();MarkSettingsSeen();};
		DockPanel.SetDock(settingsButton,Dock.Bottom);left.Children.Add(settingsButton);
		var railWrap=new StackPanel();
		railWrap.Children.Add(rail);
		add.Style=(Style)FindResource("BareButton");
		add.Content=RailAction("Add Email","plus",53);
		add.Margin=new Thickness(8,18,8,20);
		add.ToolTip="Add Email";
		AutomationProperties.SetName(add,"Add Email");
		// The current selection is captured before the dialog opens so that, after a save and
		// Reload rebuild the rail, Select(id) returns to the same mailbox. Nothing is saved or
		// reloaded when the dialog is cancelled.
		add.Click+=delegate{Guid? id=selected?.Id;var form=new AccountForm(this,null,selected?.Email);if(form.ShowDialog()==true){SaveAccounts();Reload();Select(id);Detect();}};
		railWrap.Children.Add(add);
		left.Children.Add(new ScrollViewer{Content=railWrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});
		shellCaption.Background=ShellVisuals.Gradient("#EEF6FD","#1C79B3",0);
		Grid.SetColumn(shellCaption,1);body.Children.Add(shellCaption);
		entitlementButton.Style=(Style)FindResource("BareButton");
		// Until a subscription is loaded, the licence button shows an empty label.
		entitlementButton.Content=subscription?.StatusLabel??"";
		entitlementButton.Foreground=Brushes.White;
		entitlementButton.Click+=(_,_)=>ShowSubscription();
		WindowChrome.SetIsHitTestVisibleInChrome(entitlementButton,true);
		shellCaption.Children.Add(entitlementButton);
		var controls=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right};
		// Each button's action is chosen in its click handler by comparing its glyph text, so a
		// changed glyph must be changed in the handler too.
		foreach(var item in new[]{("−","Minimize"),("□","Maximize or restore"),("×","Close")})
		{var b=new Button{Content=item.Item1,Width=46,Height=32,FontSize=19,Foreground=Brushes.White,Style=(Style)FindResource("BareButton"),ToolTip=item.Item2};AutomationProperties.SetName(b,item.Item2);WindowChrome.SetIsHitTestVisibleInChrome(b,true);b.Click+=delegate{if(item.Item1=="−")WindowState=System.Windows.WindowState.Minimized;else if(item.Item1=="□")WindowState=WindowState==System.Windows.WindowState.Maximized?WindowState.Normal:WindowState.Maximized;else Close();};controls.Children.Add(b);}
		shellCaption.Children.Add(controls);
		var right=new DockPanel();Grid.SetRow(right,1);Grid.SetColumn(right,1);body.Children.Add(right);
		status.FontSize=11;status.Foreground=ShellVisuals.Brush("#4F6680");status.TextWrapping=TextWrapping.Wrap;status.Margin=new Thickness(10,3,10,3);status.Visibility=Visibility.Collapsed;DockPanel.SetDock(status,Dock.Bottom);right.Children.Add(status);
		// The status line is collapsed whenever its text is null or whitespace, so callers can
		// show or hide it just by setting Text.
		DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty,typeof(TextBlock)).AddValueChanged(status,delegate{status.Visibility=string.IsNullOrWhiteSpace(status.Text)?Visibility.Collapsed:Visibility.Visible;});
		DockPanel.SetDock(sessionRecovery,Dock.Top);right.Children.Add(sessionRecovery);
		DockPanel.SetDock(signInTools,Dock.Top);right.Children.Add(signInTools);
		// The viewport is added last, so it fills what remains below the recovery and sign-in
		// panels and above the status line.
		right.Children.Add(viewport);
		var bottom=shellFooter;
		bottom.Background=ShellVisuals.Gradient("#123A61","#0A2845",0);
		Grid.SetRow(bottom,2);Grid.SetColumnSpan(bottom,2);body.Children.Add(bottom);
		bottom.ColumnDefinitions.Add(new ColumnDefinition());
		bottom.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
		var brandPanel=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,Margin=new Thickness(24,0,8,0)};
		brandPanel.Children.Add(footerImage);
		brandPanel.Children.Add(connectionDot);
		var details=new StackPanel{VerticalAlignment=System.Windows.VerticalAlignment.Center};
		title.Margin=new Thickness(0);title.FontSize=14;title.Foreground=Brushes.White;title.TextTrimming=TextTrimming.CharacterEllipsis;
		details.Children.Add(title);footerEmail.Margin=new Thickness(0,4,0,0);details.Children.Add(footerEmail);
		brandPanel.Children.Add(details);
		var appButton=new Button{Content=brandPanel,HorizontalContentAlignment=System.Windows.HorizontalAlignment.Left,Style=(Style)FindResource("BareButton"),ToolTip="Mailbox settings"};
		appButton.Click+=(_,_)=>ShowSettings();
		bottom.Children.Add(appButton);
		var actions=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,Margin=new Thickness(12,0,24,0),VerticalAlignment=System.Windows.VerticalAlignment.Center};
		Grid.SetColumn(actions,1);bottom.Children.Add(actions);
		actions.Children.Add(new Border{Width=1,Height=34,Background=ShellVisuals.Brush("#7595AC"),Margin=new Thickness(0,0,20,0)});
		// Every footer action is also recorded in footerActions, because ApplyShellTheme builds
		// the button content and sizes from that list. Until then the buttons have no visible
		// content.
		void Action(string label,string icon,Action run)
		{
			var button=new Button{Style=(Style)FindResource("BareButton"),ToolTip=label};
			AutomationProperties.SetName(button,label);
			button.Click+=delegate{run();};
			actions.Children.Add(button);
			footerActions.Add((button,label,icon));
		}
		// The update check runs on a pool thread, and the continuation goes back through
		// Dispatcher.Invoke because OpenUpdateDecision works with the UI; a failed check says so.
		Action("Check for Updates","refresh-cw",() => Task.Run(() => UpdateService.Inspect(false)).ContinueWith(t => Dispatcher.Invoke(() => { if (t.IsFaulted) MessageBox.Show(this, "Updates could not be checked. Check the internet connection, then try again.", "Check for Updates"); else OpenUpdateDecision(t.Result); }), TaskScheduler.Default));
		// Selects the mailbox marked IsDefault, otherwise the first mailbox, and passes null when
		// there are no mailboxes.
		Action("Inbox","mail",delegate{Select(accounts.FirstOrDefault(x=>x.IsDefault)?.Id??accounts.FirstOrDefault()?.Id);SaveAccounts();});
		Action("Downloads","download",new Action(OpenDownloadFolder));
		Action("Reload","refresh-cw",Reload);Action("Passwords","lock",OpenPasswordExport);Action("Report Bug","help-circle",ShowBugReport);
		SizeChanged+=delegate{ApplyRailLayout();};
		// The resize grip goes in the footer row's right-hand column, above the other children
		// because of its Z-index.
		AddResizeGrip(this,body,2,1);
	}private FrameworkElement RailAction(string label,string icon,double size)
	{
		var wrap=new StackPanel{HorizontalAlignment=System.Windows.HorizontalAlignment.Center};
		// The palette is read at build time, so content made here keeps its colours until
		// RailAction is called again.
		var palette=CurrentTheme;
		wrap.Children.Add(new Border{Width=size,Height=size,CornerRadius=new CornerRadius(size/2),BorderThickness=new Thickness(1.4),BorderBrush=ShellVisuals.Brush(palette.Edge),Background=ShellVisuals.Brush(palette.Surface),Child=ShellVisuals.Glyph(icon,palette.Text,25)});
		wrap.Children.Add(ShellVisuals.Text(label,12,palette.Text,true));((TextBlock)wrap.Children[1]).Margin=new Thickness(0,8,0,0);((TextBlock)wrap.Children[1]).HorizontalAlignment=System.Windows.HorizontalAlignment.Center;
		return wrap;
	}private void ApplyShellTheme()
{
	var palette=CurrentTheme;railBackdrop.Palette=palette;
	// A thin lower bar halves the footer height from 70 to 35 and hides the image, status dot and
	// title, leaving only the email line.
	var thin=preferences.ThinLowerBar;footerRow.Height=new GridLength(thin?35:70);footerImage.Visibility=connectionDot.Visibility=title.Visibility=thin?Visibility.Collapsed:Visibility.Visible;
	footerEmail.Margin=new Thickness(0,thin?0:4,0,0);footerEmail.FontSize=thin?11:12;
	brand.Foreground=title.Foreground=ShellVisuals.Brush(palette.Text);footerEmail.Foreground=ShellVisuals.Brush(palette.Muted);
	// The "original" palette uses the same fixed footer gradient that BuildShell sets, and every
	// other palette builds it from its own Bottom and Top colours.
	shellFooter.Background=palette.Id=="original"?ShellVisuals.Gradient("#123A61","#0A2845",0):ShellVisuals.Gradient(palette.Bottom,palette.Top,0);
	entitlementButton.Foreground=ShellVisuals.Brush(palette.Id=="original"?"#123E64":palette.Text);
	shellCaption.Background=palette.Id=="original"?ShellVisuals.Gradient("#EEF6FD","#1C79B3",0):ShellVisuals.Gradient(palette.Bottom,palette.Top,0);
	// The rail buttons are rebuilt here because RailAction fixes the palette colours into the
	// elements it creates.
	add.Content=RailAction("Add Email","plus",53);settingsButton.Content=RailAction("Settings","settings",50);
	foreach(var action in footerActions)
	{
		// Every size and colour is set from the current thin flag and palette, so calling this
		// method again fully restyles buttons that were styled before.
		action.Button.Height=thin?26:42;action.Button.MinHeight=0;action.Button.Padding=new Thickness(thin?8:14,thin?2:8,thin?8:14,thin?2:8);action.Button.Margin=new Thickness(0,0,thin?6:12,0);action.Button.FontSize=thin?11:12;action.Button.Foreground=ShellVisuals.Brush(palette.Text);action.Button.Background=ShellVisuals.Brush(palette.Surface);action.Button.BorderBrush=ShellVisuals.Brush(palette.Edge);
		var row=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal};
		// The Check for Updates glyph gets a separate colour when updateAvailable is set, so this
		// method has to run again after that flag changes.
		row.Children.Add(ShellVisuals.Glyph(action.Icon,action.Label=="Check for Updates"&&updateAvailable?"#23C86B":palette.Text,thin?14:20));
		row.Children.Add(new TextBlock{Text=action.Label,FontSize=thin?11:12,Margin=new Thickness(thin?5:9,0,0,0),VerticalAlignment=System.Windows.VerticalAlignment.Center});
		action.Button.Content=row;
	}
}	private static void AddResizeGrip(Window window,Grid parent,int row=0,int column=0)
	{
		// A Thumb gives drag deltas without moving anything on its own, and the DragDelta handler
		// below turns them into window size changes.
		var grip=new Thumb{Width=26,Height=26,HorizontalAlignment=System.Windows.HorizontalAlignment.Right,VerticalAlignment=System.Windows.VerticalAlignment.Bottom,Cursor=Cursors.SizeNWSE,Opacity=.65,ToolTip="Resize window"};
		var template=new FrameworkElementFactory(typeof(Border));template.SetValue(Border.BackgroundProperty,Brushes.Transparent);var text=new FrameworkElementFactory(typeof(TextBlock));text.SetValue(TextBlock.TextProperty,"◢");text.SetValue(TextBlock.ForegroundProperty,ShellVisuals.Brush("#7595AC"));text.SetValue(HorizontalAlignmentProperty,System.Windows.HorizontalAlignment.Right);text.SetValue(VerticalAlignmentProperty,System.Windows.VerticalAlignment.Bottom);template.AppendChild(text);grip.Template=new ControlTemplate(typeof(Thumb)){VisualTree=template};
		grip.DragDelta+=(_,e)=>{
			// Resizing is ignored while the window is maximized or minimized.
			if(window.WindowState!=System.Windows.WindowState.Normal)return;
			// Each dimension is clamped to the minimum size. For example, an ActualWidth of 800
			// dragged by -900 gives -100, and Max then returns MinWidth.
			window.Width=System.Math.Max(window.MinWidth,window.ActualWidth+e.HorizontalChange);window.Height=System.Math.Max(window.MinHeight,window.ActualHeight+e.VerticalChange);
		};
		WindowChrome.SetIsHitTestVisibleInChrome(grip,true);Grid.SetRow(grip,row);Grid.SetColumn(grip,column);Panel.SetZIndex(grip,99);parent.Children.Add(grip);
	}
	private void RefreshFooter()
	{
		// With no mailbox selected, the footer falls back to the app name, a prompt to add an
		// email, and the app image.
		title.Text=selected==null?"InboxCabin":DisplayName(selected);
		// A selected mailbox without an email shows a prompt to finish website sign-in.
		footerEmail.Text=selected?.Email??(selected==null?"Add an email to get started":"Finish website sign-in");
		// A cached image is used only while the cache entry's Account still equals the selected
		// account. Otherwise a new image is built from the account and root.
		footerImage.Source=selected==null?BrandArt.AppImage():accountImages.TryGetValue(selected.Id,out var cached)&&cached.Account==selected?cached.Image:BrandArt.AccountImage(selected,root);
		brandSubtitle.Text=selected==null?"Your inboxes, together":DisplayName(selected);
		// The status is live only when the mailbox has a view, its CoreWebView2 exists, its Source
		// is a mail page by BrowserPolicy, and the mailbox is not in failedViews. If reading the
		// WebView raises InvalidOperationException or COMException, the status stays not live.
		var probablyLive=false;try{probablyLive=selected!=null&&views.TryGetValue(selected.Id,out var live)&&live.CoreWebView2!=null&&BrowserPolicy.IsMail(live.CoreWebView2.Source)&&!failedViews.Contains(selected.Id);}catch(Exception ex)when(ex is InvalidOperationException || ex is System.Runtime.InteropServices.COMException){}
		connectionDot.Fill=probablyLive?ShellVisuals.Brush("#43BF45"):Brushes.SlateGray;
		connectionDot.ToolTip=probablyLive?"Webmail page loaded (provider controls sign-in)":"Mailbox not loaded or sign-in pending";
	}
private void ShowSubscription()
	{
		// Without a subscription object, a message is shown and no dialog opens.
		if(subscription==null){MessageBox.Show(this,"This internal development build is unlocked. No billing service is connected.","InboxCabin development");return;}
		var window=new SubscriptionWindow(subscription){Owner=this};
		bool? result=window.ShowDialog();
		// Entitlement state is refreshed after the dialog closes, whatever result it returned.
		ApplyEntitlementState();
		// A restore request takes priority over the other follow-ups and goes to transfer
		// recovery.
		if(window.RestoreRequested){OpenTransferRecovery();return;}
		// When transfers are enabled and there are no mailboxes yet, an accepted dialog opens
		// settings with the second argument set to true.
		if(result==true&&TransferFeatures.Enabled&&accounts.Count==0){ShowSettings(null,true);return;}
		// The offer to connect a cloud account appears only for an accepted Subscription kind with
		// transfers disabled, when the cloud token or recovery key is missing, and only after the
		// user answers Yes.
		if(result==true&&!TransferFeatures.Enabled&&subscription.Current?.Kind=="Subscription"&&(cloud.Token==null||cloud.RecoveryKey==null)&&MessageBox.Show(this,"This computer is activated. Would you like to connect your primary account and restore your inboxes now? You will need your existing backup recovery key. Your license key alone never unlocks saved passwords.","Bring your inboxes to this computer",MessageBoxButton.YesNo,MessageBoxImage.Information)==MessageBoxResult.Yes)ShowCloudAccount(this);
	}
}
