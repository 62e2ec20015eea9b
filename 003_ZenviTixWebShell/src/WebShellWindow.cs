/*
 * Provides the main window's backup and transfer screens: it creates passphrase-encrypted backup
 * files, imports restored setups, restores an older cloud vault with a recovery key, and links the
 * computer to the online account with a browser-approved device code. Every dialog is built by
 * PortableDialog and shown modally over an owner window. The portableBusy flag is shared by backup
 * creation and legacy restore. Each restore path ends in ImportPortableSetup, which writes through
 * PortableSetupStore, rereads the stored preferences and then rebuilds the rail and selection. A
 * legacy restore first needs a cloud connection, because the vault is fetched for, and opened
 * with, the connected user id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using ZenviTix.Infrastructure;
namespace ZenviTix.WebShell;

public sealed partial class WebShellWindow : Window
{
    /// <summary>
    /// Set while a backup file is written or a legacy backup is restored. CreatePortableBackup
    /// refuses to start while it is true, and the finally blocks reset it on every exit path.
    /// </summary>
    private bool portableBusy;
    /// <summary>
    /// Created on first request by GetEnvironmentAsync and then reused, so every caller awaits the
    /// same environment task.
    /// </summary>
    private Task<CoreWebView2Environment>? environment;
    private readonly HashSet<Guid> failedViews = [];
    private readonly Dictionary<Window,Guid> popupAccounts = [];
    private readonly Dictionary<Guid,string> websiteTitles = [];
    private bool browserExited;
    private bool startupOpened;
    private bool openingStartupMailboxes;
    /// <summary>
    /// Holds the account connection's token, user id and email. ConnectPrimaryForRestore replaces
    /// it through SaveCloud with a with-expression, and a legacy restore uses its user id to open
    /// the vault.
    /// </summary>
    private CloudConnection cloud;
    private bool cloudBusy;
    private string? cloudStatus;
    private readonly DispatcherTimer cloudTimer;
    private static readonly JsonSerializerOptions CloudJson = new(JsonSerializerDefaults.Web);
    private static readonly HttpClient CloudHttp = new() { Timeout = TimeSpan.FromMinutes(2), BaseAddress = new Uri("https://zendaza.example/") };
    private readonly HashSet<string> pendingDownloadPaths = [];
    private readonly Button entitlementButton;
    private Border? entitlementGate;
    private readonly HashSet<Window> subscriptionHiddenPopups = [];
    private bool isolatedNotice;
    const string MailboxDragFormat = "ZendaZa.InternalMailboxOrder";
    private readonly object mailboxDragToken = new();
    private Guid? draggingMailbox;
    private readonly ProviderDirectory providerDirectory = new();
    private readonly Dictionary<string,DateTimeOffset> providerFailures = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<Guid,(SavedLogin Login,DateTimeOffset CapturedAt)> pendingPasswords = [];
    private const string ManagerKey = "password-manager-lock.v1";
    private int managerFailures;
    private DateTimeOffset managerRetry;
    private readonly Dictionary<Guid,DateTimeOffset> avatarAttempts = [];
    private readonly StackPanel sessionRecovery;
    private readonly BrowserProbe sessionRecoveryProbe;
    private Guid? recoveryAccount;
    private string? recoverySource = "";
    private readonly RailBackdrop railBackdrop;
    private readonly ColumnDefinition railColumn;
    private readonly RowDefinition footerRow;
    private readonly Grid shellFooter;
    private readonly Grid shellCaption;
    private readonly List<(Button Button,string Label,string Icon)> footerActions = [];
    private readonly TextBlock brandSubtitle;
    private readonly TextBlock footerEmail;
    private readonly Image footerImage;
    private readonly Ellipse connectionDot;
    private readonly HashSet<Guid> provisionalAccounts;
    private Button? signInBack;
    private readonly WrapPanel signInTools;
    private string? transferTicket;
    private TransferIdentity transferIdentity = new(Guid.Empty, null, null);
    private readonly Dictionary<WebView2,BrowserProbe> unreadProbes = [];
    private readonly DispatcherTimer updateTimer;
    private bool updateCheckRunning;
    private bool updateAvailable;
    private string? notifiedVersion;
    private string? requiredUpdateVersion;
    private readonly string root;
    private readonly ProtectedStore store;
    private readonly List<WebAccount> accounts;
    private readonly AccountCatalog catalog;
    private readonly AccountState accountState;
    private readonly Dictionary<Guid,WebView2> views;
    private readonly List<Window> popups;
    private readonly StackPanel rail;
    private readonly Grid viewport;
    private readonly TextBlock status;
    private readonly TextBlock title;
    /// <summary>
    /// After an import this is looked up again by id in accounts, so it never points at a stale
    /// instance. It becomes null if that mailbox is no longer present.
    /// </summary>
    private WebAccount? selected;
    private bool closing;
    private bool shutdownComplete;
    private readonly DockPanel left;
    private readonly Button add;
    private readonly Button settingsButton;
    private readonly TextBlock brand;
    /// <summary>
    /// After an import it is replaced by the copy stored under "preferences.v1". The current value
    /// is kept when nothing is stored or when deserializing gives null.
    /// </summary>
    private ShellPreferences preferences;
    private readonly DispatcherTimer identityTimer;
    private bool identifying;
    private readonly DispatcherTimer selectionSaveTimer;
    private readonly Dictionary<Guid,(WebAccount Account,ImageSource Image)> accountImages = [];
    private readonly SubscriptionClient? subscription;
    private readonly DispatcherTimer subscriptionTimer;
    private bool checkingSubscription;
    /// <summary>
    /// Builds the full backup and transfer view inside any parent panel. WireTransferView does the
    /// shared wiring, while the three buttons here open the code dialog, create a backup and
    /// restore a file, all owned by the window passed in.
    /// </summary>
    void ShowTransferPane(Panel parent, Window owner)
    {
        // Keep the sign-in transfer body exactly identical to the Backup and
        // Transfer workspace. The limited screen adds only its own title and
        // window chrome; it never uses a separate introduction or card treatment.
        var view=new BackupTransferView();
        parent.Children.Add(view);
        WireTransferView(view,owner);
        view.RestoreCode.Click+=(_,_)=>ShowTransferCodeEntry(owner);
        view.CreateBackup.Click+=async(_,_)=>await CreatePortableBackup(owner,view.Message);
        view.RestoreBackup.Click+=async(_,_)=>await ChoosePortableRestore(owner,view.Message);
    }
    /// <summary>
    /// Unlike the pane, the welcome view restores the code typed into its own text box, and the
    /// main window itself is the owner of every step.
    /// </summary>
    void AddTransferWelcome()
    {
        var welcome=new TransferWelcomeView();
        viewport.Children.Add(welcome);
        welcome.RestoreCode.Click+=async(_,_)=>await RestoreTransferCode(this,welcome.TransferCode.Text,welcome.Message);
        welcome.RestoreBackup.Click+=async(_,_)=>await ChoosePortableRestore(this,welcome.Message);
    }
    internal void OpenTransferRecovery()=>ShowTransferCodeEntry(this);
    /// <summary>
    /// Shows a modal dialog that collects a code of at most 32 characters and passes it, with the
    /// dialog as owner, to RestoreTransferCode. This call returns only after the dialog closes.
    /// </summary>
    void ShowTransferCodeEntry(Window owner)
    {
        var (dialog,panel)=PortableDialog(owner,"Restore from Transfer Code");
        panel.Children.Add(BackupTransferView.Label("Enter your transfer code",18,"#091C50",true));
        var code=new TextBox { MaxLength=32, FontSize=20, Padding=new Thickness(12), Margin=new Thickness(0,14,0,8) };
        AutomationProperties.SetName(code,"Transfer code");
        panel.Children.Add(code);
        var message=BackupTransferView.Label("",14,"#B42E49");panel.Children.Add(message);
        var restore=BackupTransferView.Action("Restore from Transfer Code","upload",true);
        restore.Click+=async(_,_)=>await RestoreTransferCode(dialog,code.Text,message);
        panel.Children.Add(restore);
        dialog.ShowDialog();
    }
    /// <summary>
    /// Creates a themed dialog 540 pixels wide whose height follows its content. The height is
    /// capped at the work area less 50 pixels, but never below 420: a 768-pixel work area gives a
    /// cap of 718, and a 400-pixel one still gives 420. Callers fill the returned panel and then
    /// show the dialog.
    /// </summary>
    static (Window Dialog,StackPanel Panel) PortableDialog(Window owner,string title)
    {
        // The unified transfer view is intentionally compact but still much taller than the
        // former narrow screens. A viewport-aware maximum plus a scroll container preserves
        // access to every restore module on small displays without shrinking typography.
        var dialog=new Window { Owner=owner,Title=title,Width=540,SizeToContent=SizeToContent.Height,
            MaxHeight=Math.Max(420,SystemParameters.WorkArea.Height-50),
            WindowStartupLocation=WindowStartupLocation.CenterOwner,ResizeMode=ResizeMode.NoResize,Icon=BrandArt.AppImage() };
        ShellVisuals.Theme(dialog);
        // The ScrollViewer lets content taller than MaxHeight scroll instead of being cut off.
        var panel=new StackPanel { Margin=new Thickness(24) };dialog.Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};return (dialog,panel);
    }
    /// <summary>
    /// Returns the passphrase, or null when the dialog is cancelled or closed. includeLogins is
    /// true only when the dialog was accepted with the box ticked. In unlock mode neither the
    /// confirmation box nor the checkbox is shown, so includeLogins is always false there.
    /// </summary>
    static string? AskBackupPassphrase(Window owner,bool creating,out bool includeLogins)
    {
        var (dialog,panel)=PortableDialog(owner,creating?"Protect your backup":"Unlock your backup");
        panel.Children.Add(BackupTransferView.Label(creating?"Choose a recovery passphrase":"Enter your recovery passphrase",22,"#091C50",true));
        panel.Children.Add(BackupTransferView.Label(creating?
            "Use at least 20 characters, ideally five unrelated words. Save it somewhere safe. ZendaZa cannot reset it or recover a lost passphrase."
            :"This is the passphrase you chose when creating the backup, not your ZendaZa license key or email password.",
            14,"#637CAB"));
        var first=new PasswordBox { Padding=new Thickness(10), Margin=new Thickness(0,14,0,8), MaxLength=1024 };
        AutomationProperties.SetName(first,"Recovery passphrase");
        panel.Children.Add(first);
        // The confirmation box is created in both modes, which lets the closing Clear run
        // unconditionally, but it is only added to the panel when creating.
        var repeat=new PasswordBox { Padding=new Thickness(10), Margin=new Thickness(0,4,0,8), MaxLength=1024 };
        AutomationProperties.SetName(repeat,"Confirm recovery passphrase");
        if(creating){panel.Children.Add(BackupTransferView.Label("Confirm recovery passphrase",14,"#091C50",false));panel.Children.Add(repeat);}
        var include=new CheckBox { Content=new TextBlock { Text="Include logins I intentionally saved in ZendaZa's password panel",TextWrapping=TextWrapping.Wrap },Margin=new Thickness(0,10,0,10),IsChecked=false };
        if(creating)panel.Children.Add(include);
        var message=BackupTransferView.Label("",14,"#B42E49");panel.Children.Add(message);
        var ok=BackupTransferView.Action(creating?"Create encrypted backup":"Unlock backup","lock",true);
        panel.Children.Add(ok);
        // The checks stop at the first failure. When creating, strength is tested before
        // emptiness, so an empty passphrase gets the strength message; the empty check only takes
        // effect in unlock mode. Setting DialogResult closes the dialog with true.
        ok.Click+=(_,_)=>{
            if(creating&&!OfflineBackupCrypto.StrongPassphrase(first.Password)){message.Text="Use at least 20 characters with a mix of words.";return;}
            if(first.Password.Length==0){message.Text="Enter your recovery passphrase.";return;}
            if(creating&&first.Password!=repeat.Password){message.Text="The passphrases do not match.";return;}
            dialog.DialogResult=true;
        };
        // IsCancel makes Escape or this button close the dialog with a false result, the same as
        // the title-bar close.
        var cancel=BackupTransferView.Action("Cancel","x",false);cancel.IsCancel=true;panel.Children.Add(cancel);
        bool accepted=dialog.ShowDialog()==true;
        string? answer=accepted?first.Password:null;includeLogins=accepted&&include.IsChecked==true;
        first.Clear();repeat.Clear();return answer;
    }
    /// <summary>
    /// The steps run in order: busy and empty checks, passphrase, a password-manager unlock only
    /// when logins are included, save location, then encryption. Cancelling any step returns with
    /// nothing changed. portableBusy is set only after a file name has been chosen.
    /// </summary>
    async Task CreatePortableBackup(Window owner,TextBlock message)
    {
        if(portableBusy){message.Text="A backup operation is already in progress.";return;}
        if(accounts.Count==0){message.Text="Add an inbox before creating a backup.";return;}
        var passphrase=AskBackupPassphrase(owner,true,out var logins);if(passphrase==null)return;
        if(logins&&!UnlockPasswordManager(owner))return;
        var picker=new SaveFileDialog { Title="Save encrypted ZendaZa backup",Filter="ZendaZa encrypted backup (*.icbackup)|*.icbackup",
            FileName="ZendaZa-"+DateTime.Now.ToString("yyyy-MM-dd")+".icbackup",DefaultExt=".icbackup",AddExtension=true,OverwritePrompt=true};
        if(picker.ShowDialog(owner)!=true)return;
        // plain and temp live outside the try so that finally can wipe the serialized setup and
        // delete a leftover temporary file, whichever way the method exits.
        portableBusy=true;byte[]? plain=null;string? temp=null;
        try{
            // Encryption is kept away from the interface thread. The visible file is
            // only replaced after the complete encrypted payload has been flushed to a
            // temporary file.
            message.Text="Creating your encrypted backup...";
            // Saved logins are captured only when the user opted in. The backup product key is
            // included only when a subscription client exists.
            plain=OfflineSetupPayload.Serialize(PortableSetupStore.Capture(accounts,preferences,store,root,logins),subscription?.BackupProductKey);
            // Sealing runs on a worker thread, so a slow passphrase derivation does not freeze the
            // window.
            var encrypted=await Task.Run(()=>OfflineBackupCrypto.Seal(plain,passphrase));
            // The random suffix keeps the temporary name unique. CreateNew throws rather than
            // overwriting an existing file.
            temp=picker.FileName+"."+Guid.NewGuid().ToString("N")+".tmp";
            using(var file=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None))
            {
                await file.WriteAsync(encrypted);
                // Flush(true) pushes the data through to disk before the move, so the move does
                // not publish a partly written file.
                file.Flush(true);
            }
            // Overwriting matches the save picker's overwrite prompt. Clearing temp tells finally
            // there is nothing left to delete.
            File.Move(temp,picker.FileName,true);temp=null;
            message.Text="Encrypted backup saved. Restore using ZendaZa 0.6.38 or newer to include license activation. Keep its passphrase safe; it cannot be reset.";
        }catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException or ArgumentException or NotSupportedException){message.Text="The backup could not be saved. Check the file location and available space; your inboxes are unchanged.";}
        finally{if(plain!=null)CryptographicOperations.ZeroMemory(plain);if(temp!=null){try{File.Delete(temp);}catch{}} portableBusy=false;}
    }

    /// <summary>
    /// Asks for confirmation unless confirm is false, then imports, reloads preferences, redraws
    /// the UI, closes the owner when it is a separate dialog, and selects the first mailbox if
    /// nothing is selected. Returns false only when the user declines; exceptions from Import reach
    /// the caller.
    /// </summary>
    async Task<bool> ImportPortableSetup(Window owner,PortableSetup setup,TextBlock message,bool confirm=true)
    {
        if(confirm&&MessageBox.Show(owner,$"Restore {setup.Mailboxes.Count} saved mailboxes?\n\nAll saved mailboxes are imported. You can remove unwanted mailboxes later. Matching mailboxes are updated with the source names, pictures, settings, and included passwords. Mailboxes only on this computer remain. Gmail or Microsoft may ask you to sign in again.","Restore ZendaZa setup",MessageBoxButton.YesNo,MessageBoxImage.Information)!=MessageBoxResult.Yes){message.Text="Restore canceled. Nothing was changed.";return false;}
        message.Text="Bringing your mailboxes into ZendaZa...";
        var result=PortableSetupStore.Import(setup,catalog,accountState,store,root,preferences);
        // Rereading the store picks up whatever Import persisted for preferences before
        // ApplyPreferences runs.
        var saved=store.Read("preferences.v1");
        preferences=saved==null?preferences:JsonSerializer.Deserialize<ShellPreferences>(saved)??preferences;
        if(selected!=null)selected=accounts.FirstOrDefault(a=>a.Id==selected.Id);
        ApplyPreferences();RenderRail();RefreshSignInTools();message.Text=$"{result.Added} mailboxes restored; {result.Existing} existing mailboxes updated. Sign into Gmail or Microsoft if requested.";
        // A separate dialog is closed once its work is done. When the main window is the owner it
        // stays open and only the status text changes.
        if(!ReferenceEquals(owner,this))owner.Close();
        // Runs only when nothing was selected before, or the previous selection disappeared, and
        // at least one mailbox exists.
        if(selected==null&&accounts.Count>0)await SelectAsync(accounts[0]);
        status.Text=$"{result.Added} mailboxes added; {result.Existing} mailboxes updated. Sign into Gmail or Microsoft if requested.";
        return true;
    }
    /// <summary>
    /// Requires an account connection, then asks for the recovery key, fetches the vault, opens it
    /// with the key and the connected user id, checks the snapshot and converts it into a version 1
    /// portable setup for the normal import. Returns silently if the connection or the key dialog
    /// is cancelled.
    /// </summary>
    async Task RestoreLegacyBackup(Window owner,TextBlock message)
    {
        if(!await ConnectPrimaryForRestore(owner))return;
        var (dialog,panel)=PortableDialog(owner,"Restore legacy encrypted backup");
        panel.Children.Add(BackupTransferView.Label("Legacy recovery key",21,"#091C50",true));
        panel.Children.Add(BackupTransferView.Label("Use the recovery key saved with your older encrypted cloud backup. It stays on this computer and is never sent to our server.",14,"#637CAB"));
        var key=new PasswordBox { Padding=new Thickness(10), Margin=new Thickness(0,14,0,12), MaxLength=150 };
        panel.Children.Add(key);
        var restore=BackupTransferView.Action("Restore legacy backup","upload",true);
        panel.Children.Add(restore);
        // The dialog closes only when a non-blank key has been entered. Any other close leaves the
        // result false, and the key box is then cleared.
        restore.Click+=(_,_)=>{if(!string.IsNullOrWhiteSpace(key.Password))dialog.DialogResult=true;};
        if(dialog.ShowDialog()!=true){key.Clear();return;}
        var recovery=key.Password;key.Clear();
        byte[]? plain=null;
        portableBusy=true;
        try{
            await RefreshCloudIdentity();
            var remote=await CloudApi<CloudRemote>("/api/desktop/vault",null,true);
            // A response without an envelope means there is nothing to decrypt, so the method
            // reports this and returns before any import.
            if(remote.Envelope==null){message.Text="No legacy cloud backup is available for this account.";return;}
            // The connected account's user id is passed together with the recovery key when the
            // envelope is opened.
            plain=CloudVaultCrypto.Open(remote.Envelope,recovery,cloud.UserId);
            var snapshot=JsonSerializer.Deserialize<CloudSnapshot>(plain)??throw new InvalidDataException();
            ValidateCloudSnapshot(snapshot);
            // Each mailbox keeps its id, provider, names, email, password setting, color and
            // login, and the other fields stay null. DownloadFolder is cleared so the snapshot's
            // folder path is not carried over.
            var setup=new PortableSetup(1,snapshot.Mailboxes.Select(a=>new PortableMailbox(a.Id,a.Provider,a.Name,a.Email,a.CustomName,a.SavePasswords,a.PlaceholderColor,null,a.Login,null,null,null)).ToList(),
                snapshot.Preferences with{DownloadFolder=null});
            PortableSetupStore.Validate(setup);
            // The import still asks for confirmation; declining leaves every inbox as it was.
            await ImportPortableSetup(owner,setup,message,true);
        }catch(Exception ex) when(ex is CryptographicException or FormatException or JsonException or IOException or InvalidOperationException or HttpRequestException or TaskCanceledException){message.Text="The legacy backup could not be restored. Check your account and original recovery key. Your inboxes are unchanged.";}
        finally{if(plain!=null)CryptographicOperations.ZeroMemory(plain);portableBusy=false;}
    }
    /// <summary>
    /// For normal restores, an existing token is reused if the identity refresh succeeds.
    /// Otherwise, and always for transfers, it shows a device-link dialog. Returns true only after
    /// an approval has arrived and been saved.
    /// </summary>
    async Task<bool> ConnectPrimaryForRestore(Window owner,bool forTransfer=false)
    {
        if(!forTransfer&&cloud.Token!=null)
        {
            try{await RefreshCloudIdentity();return true;}
            catch{}
        }
        var (dialog,panel)=PortableDialog(owner,"Sign in to ZendaZa");
        panel.Children.Add(BackupTransferView.Label("Connect your primary account",22,"#091C50",true));
        panel.Children.Add(BackupTransferView.Label("Sign in on the ZendaZa website and approve this computer. Your email-provider sign-in is separate.",14,"#637CAB"));
        var message=BackupTransferView.Label("",14,"#637CAB");panel.Children.Add(message);
        var code=new TextBox { IsReadOnly=true,FontSize=22,Margin=new Thickness(0,12,0,12) };
        panel.Children.Add(code);
        var copy=BackupTransferView.Action("Copy connection code","copy");
        copy.Click+=(_,_)=>{try{if(code.Text.Length>0)System.Windows.Clipboard.SetText(code.Text);}catch{message.Text="Select the code and press Ctrl+C.";}};
        panel.Children.Add(copy);
        var connect=BackupTransferView.Action("Sign in on website","user",true);
        panel.Children.Add(connect);
        using var cancel=new CancellationTokenSource();
        // Closing the dialog cancels the token, which ends the polling delay and exits the handler
        // through OperationCanceledException without a message.
        dialog.Closed+=(_,_)=>cancel.Cancel();
        bool connected=false;
        connect.Click+=async(_,_)=>{
            connect.IsEnabled=false;
            try{
                // The verifier is 32 random bytes written as 64 lowercase hex characters. Only its
                // SHA-256 hex goes out with the start request, and the verifier itself is sent
                // only with each poll, tying the polls to the request that sent the challenge.
                var verifier=Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
                var challenge=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(verifier))).ToLowerInvariant();
                // The machine name is cut to at most 60 characters. The Min keeps the range valid
                // for shorter names.
                var d=await CloudApi<JsonElement>("/api/desktop/connect",new{challenge,deviceName=Environment.MachineName[..Math.Min(60,Environment.MachineName.Length)]});
                code.Text=d.GetProperty("userCode").GetString();
                Process.Start(new ProcessStartInfo("https://account.example/account/connect/#code="+Uri.EscapeDataString(code.Text??"")){UseShellExecute=true});
                message.Text="Approve this computer on the website, then return here.";
                // 115 polls five seconds apart give about 575 seconds of waiting, plus request
                // time, before the link is reported as expired.
                for(int i=0;i<115;i++)
                {
                    await Task.Delay(5000,cancel.Token);
                    var poll=await CloudApi<JsonElement>("/api/desktop/connect/poll",new{deviceCode=d.GetProperty("deviceCode").GetString(),verifier});
                    // Checked again after the poll, so a dialog closed during the request saves
                    // nothing.
                    cancel.Token.ThrowIfCancellationRequested();
                    if(poll.TryGetProperty("token",out var tokenElement))
                    {
                        var user=JsonSerializer.Deserialize<CloudUser>(poll.GetProperty("user"),CloudJson)!;
                        // For a normal restore, a different user than the one stored earlier is
                        // refused and the dialog stays open; an empty stored id accepts any user.
                        if(!forTransfer&&cloud.UserId!=Guid.Empty&&cloud.UserId!=user.Id){message.Text="Use this computer's previously connected primary account.";return;}
                        // A transfer saves a separate identity and leaves the stored cloud
                        // connection untouched.
                        if(forTransfer)SaveTransferIdentity(new(user.Id,tokenElement.GetString()!,user.Email));
                        else SaveCloud(cloud with{Token=tokenElement.GetString(),UserId=user.Id,Email=user.Email});
                        connected=true;dialog.DialogResult=true;return;
                    }
                }
                message.Text="Connection expired. Try again.";
            }catch(OperationCanceledException){}
            catch{message.Text="Could not connect. Try again; your local inboxes are unchanged.";}
            finally{connect.IsEnabled=true;}
        };
        // The handler sets connected before it closes the dialog, so the value read after
        // ShowDialog returns is final.
        dialog.ShowDialog();return connected;
    }
    /// <summary>
    /// The ??= assignment makes sure CreateEnvironmentAsync runs once; later calls return the same
    /// task, even a faulted one.
    /// </summary>
    Task<CoreWebView2Environment> GetEnvironmentAsync()=>environment??=CreateEnvironmentAsync();

    private async Task ChoosePortableRestore(Window owner, TextBlock message)
    {
        if (portableBusy) return;
        // The chooser takes a backup file, or hands over to the older cloud restore.
        var (chooser, options) = PortableDialog(owner, "Restore a backup");
        var choice = new RestoreChoice { dialog = chooser };
        var pick = BackupTransferView.Action("Choose backup file…", "upload", true); pick.Click += choice.ChooseFile; options.Children.Add(pick);
        var legacy = BackupTransferView.Action("Restore an older cloud backup", "cloud"); legacy.Click += choice.ChooseLegacy; options.Children.Add(legacy);
        if (chooser.ShowDialog() != true) return;
        if (choice.legacy) { await RestoreLegacyBackup(owner, message); return; }
        choice.passphrase = AskBackupPassphrase(owner, false, out _);
        if (choice.passphrase is null) return;
        portableBusy = true;
        byte[]? plain = null;
        try
        {
            message.Text = "Unlocking and restoring your mailboxes...";
            byte[] encrypted;
            try { encrypted = await File.ReadAllBytesAsync(choice.path); }
            catch (IOException)
            {
                message.Text = "This backup could not be read. Choose the .icbackup file created by ZendaZa.";
                return;
            }
            PortableSetup parsed;
            string? entitlementProductKey;
            try
            {
                plain = await Task.Run(new BackupOpener { encrypted = encrypted, choice = choice }.Open);
                parsed = OfflineSetupPayload.ParseSetup(plain, out entitlementProductKey);
                PortableSetupStore.Validate(parsed);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                message.Text = "This backup could not be unlocked. Check the recovery passphrase; your inboxes are unchanged.";
                return;
            }
            catch (Exception error) when (error is ArgumentException or InvalidDataException)
            {
                message.Text = "The decrypted backup is unreadable or uses a newer unsupported format.";
                return;
            }
            if (!await ImportPortableSetup(owner, parsed, message)) return;
            if (!await ImportBackupEntitlement(owner, entitlementProductKey)) return;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException or ArgumentException or NotSupportedException)
        {
            message.Text = "The backup could not be restored. Your inboxes are unchanged.";
        }
        finally
        {
            if (plain is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain);
            portableBusy = false;
        }
    }
}
