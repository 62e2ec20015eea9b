/*
 * Hosts each mail account in its own WebView2 profile inside one shared browser environment,
 * creating a view when an account is first selected or while preloading at startup, and keeps only
 * one view visible in the viewport. Configure attaches the per-view handlers that gate navigation,
 * permissions, downloads, popups and sign-out, and it reports sign-in progress to accountState as
 * pages finish loading. Browser crashes are recorded in the shared browserExited flag and the
 * failedViews set. ReloadSelectedAsync reads both to tear down and rebuild views. The rest of the
 * window reorders accounts, sends bug reports to a support endpoint, and runs the cloud dialog
 * that pairs a device, backs up and restores encrypted snapshots with a recovery key.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using Clipboard = System.Windows.Clipboard;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Application = System.Windows.Application;
using DragDrop = System.Windows.DragDrop;
using CheckBox = System.Windows.Controls.CheckBox;

using ZenviTix.Infrastructure;
using ZenviTix.Licensing;

using Microsoft.Web.WebView2.Core;

using Microsoft.Web.WebView2.Wpf;

namespace ZenviTix.WebShell;


public sealed partial class WebShellWindow : Window
{
    /// <summary>
    /// Builds the shared environment in the app's browser data folder, with single sign-on through
    /// the Windows primary account turned off so that each mailbox profile signs in by itself. Both
    /// handlers are attached here, so every environment this returns carries them.
    /// </summary>
    private async Task<CoreWebView2Environment> CreateEnvironmentAsync()
    {
        var env = await CoreWebView2Environment.CreateAsync(null, AppPaths.BrowserData(root),
            new CoreWebView2EnvironmentOptions { AllowSingleSignOnUsingOSPrimaryAccount = false });
        // The update notice is shown only while the window is not closing; nothing is restarted
        // automatically.
        env.NewBrowserVersionAvailable += (_, _) => { if (!closing) status.Text = "A browser security update is ready. Finish drafts and downloads, then close and reopen InboxCabin."; };
        env.BrowserProcessExited += (_, _) =>
        {
            // Exits from an environment that is no longer the current one are ignored. environment
            // is the cached creation task, and a stale environment's exit must not mark views that
            // run on a newer one as failed.
            if (closing || environment?.IsCompletedSuccessfully != true ||
                !ReferenceEquals(environment.Result, env)) return;
            // Dropping the cached task makes the next GetEnvironmentAsync build a new environment
            // instead of handing out the dead one.
            environment = null;
            // With no views there is nothing to recover, so browserExited stays clear and the next
            // selection can create a view normally.
            if (views.Count == 0) return;
            browserExited = true;
            // All views shared the dead browser process, so every one is marked failed.
            // SelectAsync then shows the recovery message for any of them, and ReloadSelectedAsync
            // rebuilds them.
            foreach (var id in views.Keys) failedViews.Add(id);
            status.Text = "The browser stopped. Select Reload to reopen your saved sessions. Unsaved page content may be lost.";
        };
        return env;
    }
    /// <summary>
    /// Every view uses the same user data folder but a profile name derived from the account id.
    /// Cookies and storage stay separate per mailbox while all views share one environment. Views
    /// start collapsed, and the caller decides which one to show.
    /// </summary>
    private WebView2 CreateView(WebAccount account) => new()
    {
        CreationProperties = new CoreWebView2CreationProperties
        {
            UserDataFolder = AppPaths.BrowserData(root), ProfileName = BrowserPolicy.ProfileName(account.Id),
            IsInPrivateModeEnabled = false
        }, Visibility = Visibility.Collapsed
    };
    /// <summary>
    /// Shows one mailbox and creates its view lazily on the first selection. Later selections only
    /// toggle visibility, so an existing page and its session survive switching. The account is
    /// looked up again by id, so a removed account is ignored and the current list entry replaces a
    /// possibly stale copy passed in.
    /// </summary>
    private async Task SelectAsync(WebAccount account)
    {
        if (closing || !accounts.Any(a => a.Id == account.Id)) return;
        // A required update or a subscription without access blocks every mailbox;
        // ApplyEntitlementState shows that state instead of opening a view.
        if (requiredUpdateVersion != null || (subscription != null && !subscription.HasAccess))
        { ApplyEntitlementState(); return; }
        account = accounts.First(a => a.Id == account.Id);
        sessionRecovery.Visibility = Visibility.Collapsed;
        // Calling Stop and then Start restarts the full interval of selectionSaveTimer, so quick
        // repeated selections keep pushing its tick further out.
        selected = account; title.Text = DisplayName(account); selectionSaveTimer.Stop(); selectionSaveTimer.Start(); RenderRail();
        // Hiding every viewport child first leaves exactly one visible view, including views
        // preloaded for other accounts at startup.
        foreach (UIElement child in viewport.Children) child.Visibility = Visibility.Collapsed;
        if (views.TryGetValue(account.Id, out var view))
        {
            view.Visibility = Visibility.Visible; RefreshSignInTools();
            status.Text = failedViews.Contains(account.Id) ? "This mailbox needs recovery. Choose Reload when ready." : "Website session retained for this mailbox.";
            return;
        }
        // After a browser crash no new view is created, because it would need the dead
        // environment. Reload must run first, and it resets browserExited.
        if (browserExited) { status.Text = "The browser stopped. Choose Reload to restore your saved sessions."; return; }
        // The view is registered in views before any await. A concurrent selection or the startup
        // loop then finds it and does not create a second view for the same account.
        view = CreateView(account); views.Add(account.Id, view);
        viewport.Children.Add(view); view.Visibility = Visibility.Visible;
        status.Text = "Opening the provider website…";
        try
        { var env = await GetEnvironmentAsync(); await view.EnsureCoreWebView2Async(env);
            // The awaits yield to the dispatcher, so the window may have started closing or the
            // view may have been replaced in the meantime. A replaced view is left unconfigured.
            if (closing || !views.TryGetValue(account.Id, out var current) || current != view) return;
            await Configure(view, account); view.CoreWebView2.Navigate(Home(account));
        }
        catch
        { if (closing) return;
          // The dictionary entry is removed only if it still points to this view, so a newer view
          // created for the account during the await is kept.
          if (views.TryGetValue(account.Id, out var current) && current == view) views.Remove(account.Id);
          viewport.Children.Remove(view); view.Dispose();
          // A faulted environment task is dropped, so the next attempt creates a new environment
          // instead of meeting the cached failure again.
          if (environment?.IsFaulted == true) environment = null;
          if (selected?.Id == account.Id) status.Text = "The web view could not start. Check the Edge WebView2 Runtime, then select this mailbox to retry. Saved data is unchanged.";
        }
    }

    /// <summary>
    /// Preloads every account's view at startup so that later switches are instant. The first
    /// account is selected and shown if nothing is selected yet. Each remaining account then gets a
    /// collapsed view, created one at a time. openingStartupMailboxes blocks overlapping runs.
    /// </summary>
    private async Task OpenStartupMailboxesAsync()
    {
        if (closing || openingStartupMailboxes || accounts.Count == 0 ||
            requiredUpdateVersion != null || (subscription != null && !subscription.HasAccess)) return;
        openingStartupMailboxes = true;
        try
        {
            if (selected == null) await SelectAsync(accounts[0]);
            // Iterates over a snapshot because accounts can change while the loop awaits. Each
            // account is checked again against the live list before a view is made for it.
            foreach (var account in accounts.ToArray())
            {
                // These conditions are rechecked on every pass, since a crash, a close or an
                // entitlement change can happen during an earlier await. The loop then stops
                // instead of creating views that cannot start.
                if (closing || browserExited || requiredUpdateVersion != null ||
                    (subscription != null && !subscription.HasAccess)) break;
                // Skips the account SelectAsync already opened, any account that already has a
                // view, and accounts removed during an earlier await.
                if (views.ContainsKey(account.Id) || !accounts.Any(a => a.Id == account.Id)) continue;
                var view = CreateView(account);
                views.Add(account.Id, view);
                viewport.Children.Add(view);
                try
                {
                    var env = await GetEnvironmentAsync();
                    await view.EnsureCoreWebView2Async(env);
                    // Uses continue rather than return, so one replaced view does not stop
                    // preloading the remaining accounts.
                    if (closing || !views.TryGetValue(account.Id, out var current) || current != view) continue;
                    await Configure(view, account);
                    view.CoreWebView2.Navigate(Home(account));
                }
                catch
                {
                    // Once closing has begun, the remaining accounts are not attempted; the
                    // finally block still clears openingStartupMailboxes.
                    if (closing) return;
                    // Follows the same ownership rule as SelectAsync. With no view left for the
                    // account, selecting it later runs the normal creation path again as a retry.
                    if (views.TryGetValue(account.Id, out var stale) && stale == view) views.Remove(account.Id);
                    viewport.Children.Remove(view); view.Dispose();
                    if (environment?.IsFaulted == true) environment = null;
                    if (selected?.Id == account.Id)
                        status.Text = "This mailbox could not start. Select it again to retry. Saved data is unchanged.";
                }
            }
        }
        finally
        {
            // Cleared in finally, so any exit, including an early return from the catch, allows a
            // later run.
            openingStartupMailboxes = false;
        }
    }
    /// <summary>
    /// Recovers the selected mailbox after the user confirms. When the whole browser exited, all
    /// popups and views are torn down first because their cores belonged to the dead process.
    /// Otherwise only the selected view is reloaded, and the other signed-in mailboxes stay
    /// untouched.
    /// </summary>
    private async Task ReloadSelectedAsync()
    {
        // While access is blocked, Reload shows the entitlement state and the subscription sheet
        // instead of restarting any view.
        if (requiredUpdateVersion != null || (subscription != null && !subscription.HasAccess))
        {
            ApplyEntitlementState();
            ShowSubscription();
            return;
        }
        if (selected == null) return;
        if (MessageBox.Show(this, "Reload this mailbox? Finish any unsaved draft first.", "Reload mailbox",
            MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        try
        {
            // Scope recovery. A browser-level failure can affect every mailbox view,
            // but one failed account must not discard every other logged-in view.
            if (browserExited)
            {
                // Iterates over a copy, so the popups collection may change while each popup
                // closes.
                foreach (var popup in popups.ToArray()) popup.Close();
                foreach (var existing in views.Values)
                {
                    viewport.Children.Remove(existing);
                    existing.Dispose();
                }
                // Clearing views and failedViews and resetting browserExited lets the SelectAsync
                // call below create a fresh view for the selected account.
                views.Clear();
                failedViews.Clear();
                browserExited = false;
            }
            // Only a view whose core finished initialising is reloaded in place; any other case
            // goes through SelectAsync, which shows an existing view or creates a new one.
            if (views.TryGetValue(selected.Id, out var view) &&
                view.CoreWebView2 != null)
            {
                view.Reload();
                // The failed mark is removed at once rather than on NavigationCompleted, so
                // selecting this account no longer reports that it needs recovery.
                failedViews.Remove(selected.Id);
            }
            else await SelectAsync(selected);
        }
        catch
        {
            status.Text = "Recovery could not finish. Close and reopen InboxCabin after finishing any other drafts. Profiles have not been reset.";
        }
    }
    /// <summary>
    /// Values that BrowserPolicy.IsWebLink rejects are dropped without notice. Accepted ones go to
    /// the Windows shell, which opens them with the default handler, and a shell failure only
    /// updates the status text.
    /// </summary>
    private void OpenExternal(string value)
    {
        if (!BrowserPolicy.IsWebLink(value)) return;
        try { Process.Start(new ProcessStartInfo(value) { UseShellExecute = true }); }
        catch { status.Text = "Windows could not open that link in your default browser."; }
    }

    /// <summary>
    /// Wires one view's core to the rules for its account. popup and opener are set for secondary
    /// windows. The locals below are per-view state captured by every handler, so each view tracks
    /// its own popup role and its sign-in and sign-out progress separately.
    /// </summary>
    private async Task Configure(WebView2 view, WebAccount account, Window? popup = null,
        string? initialBlob = null, string? opener = null)
    {
        var core = view.CoreWebView2; ApplyDownloadFolder(core);
        // mailPopup starts as AccountMail's verdict and can change later: it is recomputed when a
        // sign-out or resume returns to a mail host, and it is cleared when the popup closes.
        bool mailPopup = AccountMail(account, opener), authenticationPopup = false, signingOut = false, resumingPersonal = false;
        // Once the view reaches an inactive auth page, it is treated as an authentication popup
        // from then on. That relaxes the checks in NavigationStarting and makes the page trusted
        // in PermissionRequested.
        core.SourceChanged += (_, _) => { if (!mailPopup && BrowserPolicy.IsInactiveAuthPage(new Uri(core.Source))) authenticationPopup = true; };
        // Same-document history changes, such as a single-page mail app switching folders, give
        // another chance to read the personal tenant from the address bar. The call is
        // deliberately not awaited.
        core.HistoryChanged += (_, _) => { if (!mailPopup && !authenticationPopup) _ = CapturePersonalTenantFromAddressBarAsync(account, core); };
        // Dev tools, web messages and host objects are all off, so page script gets none of these
        // channels into the host; reputation checking is required for every navigation.
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsWebMessageEnabled = false;
        core.Settings.AreHostObjectsAllowed = false;
        core.Settings.IsReputationCheckingRequired = true;
        // Stop the mail web apps from registering protocol handlers.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(
            "(()=>{if(!['outlook.office.com','outlook.office365.com','outlook.cloud.microsoft','outlook.live.com'," +
            "'mail.google.com'].includes(location.hostname)||location.protocol!=='https:')return;\r\n" +
            "try{Object.defineProperty(navigator,'registerProtocolHandler',{value:()=>undefined,configurable:false});}catch{}})();");
        // Never hand a captured credential to Edge's profile password manager
        // or capture a second copy there.
        core.Profile.IsPasswordAutosaveEnabled = false;
        await ConfigurePasswordCapture(core, account);
        // General autofill is turned off as well, so the profile neither stores nor offers form
        // data of its own.
        core.Settings.IsGeneralAutofillEnabled = false;
        // Every navigation passes through an ordered chain of checks, and the first one that
        // applies cancels or redirects the navigation and returns. The order matters: the allow
        // list runs first, then auth handoff isolation, confirmation of external apps, the
        // credential reset, logout handling, sign-out resume and provider auth redirection.
        core.NavigationStarting += async (_, e) =>
        {
            // The deferral keeps the navigation paused across the awaits below, which show
            // dialogs, create views and clear data. The finally block completes it on every path,
            // including early returns.
            var deferral = e.GetDeferral();
            try
            {
            if (!BrowserPolicy.IsNavigationAllowed(e.Uri, mailPopup, authenticationPopup))
            {
                // Disallowed navigations are always cancelled. Only links BrowserPolicy accepts
                // both as reached from a message and as safe mail URIs are passed on to
                // OpenExternal.
                e.Cancel = true;
                // Inbox links normally reached from an email client, including
                // mailto and calendar targets, leave the confined mail engine.
                if (BrowserPolicy.IsReachedLink(e.Uri, e.IsUserInitiated, e.IsRedirected) &&
                    BrowserPolicy.IsSafeExternalMailUri(e.Uri)) OpenExternal(e.Uri);
                return;
            }
            // Modern and native-app auth pages use internal handoff frames. They
            // must not replace a warm visible session. Mail-to-mail movement
            // (including OWA's internal prelogin/login hop) stays inside this
            // account until the final gateway returns to Outlook or Gmail.
            if (!mailPopup && !authenticationPopup &&
                BrowserPolicy.IsInactiveAuthPage(new Uri(e.Uri)) &&
                !BrowserPolicy.IsMailHost(new Uri(view.Source.ToString())))
            {
                e.Cancel = true;
                // The extra view copies this view's creation properties, so it uses the same
                // profile and cookies. The auth page can complete its handoff there without moving
                // the visible mailbox away from its mail page.
                var naked = new WebView2 { CreationProperties = view.CreationProperties, Visibility = Visibility.Hidden };
                // It stays hidden in the viewport only until its handoff page has loaded.
                viewport.Children.Add(naked);
                naked.NavigationCompleted += (_, _) => { viewport.Children.Remove(naked); naked.Dispose(); };
                await naked.EnsureCoreWebView2Async(await GetEnvironmentAsync());
                naked.Source = new Uri(e.Uri);
                return;
            }
            // The dialog is shown while the deferral holds the navigation. Any answer except Yes
            // cancels it, and so does an InvalidCastException thrown here.
            if (BrowserPolicy.PreReadNavigationRequiresConfirmation(e.Uri, mailPopup, authenticationPopup))
            {
                try
                {
                    // The owner is the view's parent window when the parent is a Window, otherwise
                    // the popup, and otherwise this window.
                    var window = view.Parent as Window ?? popup;
                    if (MessageBox.Show(window ?? this,
                        $"A mail destination tried to open the external app {new Uri(e.Uri).Scheme}. Allow it?",
                        "External application", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                    { e.Cancel = true; return; }
                }
                catch (InvalidCastException) { e.Cancel = true; return; }
            }
            // Any navigation that is not part of a sign-out clears MfaReadinessProtection.
            // NavigationCompleted checks that value before trying the tenant capture a second
            // time.
            if (!signingOut) MfaReadinessProtection = null;
            // Leaving the mail hosts for anything but about:blank stops password capture and
            // clears the text typed into user and pass. A half-typed credential is therefore not
            // carried to a different site.
            if (!BrowserPolicy.IsMailHost(new Uri(e.Uri)) && !string.Equals(e.Uri, "about:blank", StringComparison.OrdinalIgnoreCase))
            { CapturingPassword = false; if (user != null) user.ClearTyped(); if (pass != null) pass.ClearTyped(); }
            if (BrowserPolicy.IsLogoutNavigation(e.Uri))
            {
                // Mail hosts are excluded because perfectly valid mailbox content
                // can contain a fragment named signout. The address-bar navigation
                // clears only this mailbox's local login state and AutoMail login
                // trace; it never calls a provider sign-out endpoint.
                e.Cancel = true; popup?.Close();
                // Local login state is cleared before FillSavedLogin and Reload run, so both work
                // from the cleared state. The provider's own sign-out endpoint is not reached,
                // because the navigation was cancelled.
                accountState.ClearLocalLogin(account.Id);
                FillSavedLogin(view, account);
                Reload();
                return;
            }
            if (BrowserPolicy.IsPersonalSignOutNavigation(e.Uri, account.Provider))
            {
                // Only the identifiable personal host may lead to Microsoft's
                // sign-out page. The returned-receiver fragment marks the later
                // about:blank resume without treating that blank page as the app.
                BrowserPolicy.TryClearPersonalHint(e.Uri, out var ordinaryMailboxHint);
                // signingOut stays set until a mail host is reached again. Until then this view's
                // permission requests are trusted, and later navigations keep
                // MfaReadinessProtection.
                e.Cancel = true; signingOut = true;
                accountState.ClearPersonalHint(account.Id);
                accountState.ClearLocalLogin(account.Id);
                FillSavedLogin(view, account);
                // Provider web data is cleared only in this view's profile, which belongs to this
                // account alone.
                await core.Profile.ClearBrowsingDataAsync(ProviderWebData);
                if (ordinaryMailboxHint)
                    try { core.Navigate(BrowserPolicy.ProviderSignOutCompletionUrl); }
                    catch { e.Cancel = false; }
                return;
            }
            // Arriving back on a mail host ends a sign-out or resume. mailPopup then becomes true
            // only for views without an opener, which sends their next navigations through
            // provider authentication preparation.
            if (BrowserPolicy.IsMailHost(new Uri(e.Uri)) && (signingOut || resumingPersonal))
            {
                signingOut = false; resumingPersonal = false;
                mailPopup = opener == null;
            }
            // In a mail popup or auth popup every navigation that reaches this point is cancelled
            // and handed to PrepareProviderAuthenticationAsync, which chooses what to load. It is
            // not awaited, so the deferral completes right away.
            if (mailPopup || authenticationPopup)
            {
                e.Cancel = true; _ = PrepareProviderAuthenticationAsync(account, e.Uri, mailPopup);
                return;
            }
            // Provider profile picker requests are cancelled and loaded again only after the
            // provider has been prepared.
            if (BrowserPolicy.IsProfileSelectionRequest(e.Uri))
            {
                e.Cancel = true;
                _ = PrepareProviderThenLoadAsync(account, e.Uri, false);
                return;
            }
            // Records a personal-account hint from the URL when there is one; the
            // InvalidOperationException path keeps whatever hint was already stored.
            try { accountState.CapturePersonalHint(account.Id, new Uri(e.Uri)); }
            catch (InvalidOperationException) { /* Never erase a previous hint for an ordinary mailbox. */ }
            // On return from the provider's sign-out with a known personal hint, the navigation is
            // replaced by the completion URL and resumingPersonal is set.
            if (BrowserPolicy.TryResumeFromProviderSignOut(
                    e.Uri, account.Provider, accountState.PersonalHint(account.Id),
                    out var completion))
            {
                e.Cancel = true; mailPopup = opener == null; resumingPersonal = true;
                // This is a three-second watchdog. Reaching a mail host clears resumingPersonal,
                // so if the flag is still set when the delay ends, the resume stalled, and the
                // user is told to sign in again. The continuation runs on the thread pool, so it
                // returns to the UI thread through Dispatcher.Invoke.
                try { Task.Delay(TimeSpan.FromSeconds(3)).ContinueWith(
                    _ => Dispatcher.Invoke(() => { if (resumingPersonal) { resumingPersonal = false;
                        status.Text = "Sign-out could not finish automatically. Please choose Sign in again."; } }),
                    TaskScheduler.Default); core.Navigate(completion); } catch { }
                return;
            }
            // Applies only to the view hosted directly in the viewport, for an account with
            // sign-in prepared; popups and unprepared accounts keep their normal flow.
            if (BrowserPolicy.IsProviderAuthenticationHost(e.Uri, account.Provider) &&
                accountState.SignInPrepared(account.Id) == true && view.Parent == viewport)
            {
                // A web app requests its entire authentication chain itself.
                // Cancel those internal top-level requests and present one
                // settled URL: account picker first, typing second.
                e.Cancel = true;
                _ = PrepareProviderAuthenticationAsync(account, e.Uri, false);
                return;
            }
            }
            finally { CompleteBrowserDeferral(deferral); }
        };
        // Every external URI scheme launch that page content starts is cancelled here without
        // asking the user.
        core.LaunchingExternalUriScheme += (_, e) => e.Cancel = true;
        // Runs after each page load. It reveals the page, captures tenant data, finishes sign-out
        // handoffs and decides whether the mailbox is fully signed in. The checks run in order and
        // most return early, so only a loaded, signed-in mailbox whose provider matches reaches
        // the login record and capture at the end.
        core.NavigationCompleted += async (_, _) =>
        {
            // A completed navigation counts as recovery, so the failed mark is dropped. Errors
            // from the reveal script are swallowed so the rest of the handler still runs.
            failedViews.Remove(account.Id); try { await core.ExecuteScriptAsync(RevealScript); } catch { }
            if (account.Provider == MailProviders.MicrosoftPersonal)
            {
                await CapturePersonalTenantAsync(account, core.Source);
                // The second capture attempt runs only when MFA readiness protection targets this
                // account and the first attempt stored no tenant.
                if (MfaReadinessProtection == account.Id && accountState.PersonalTenant(account.Id) == null)
                    await CapturePersonalTenantAsync(account, core.Source);
            }
            // Return to the email client one navigation after Microsoft's
            // logout handoff. Never inject script into the provider logout
            // endpoint, whose form could otherwise trigger a blocking dialog.
            if (!resumingPersonal && BrowserPolicy.IsInitialExternalSignOutCompletion(
                core.Source, account.Provider, accountState.PersonalHint(account.Id) != null))
            {
                resumingPersonal = true;
                try { accountState.ClearPersonalHint(account.Id); core.Navigate(BrowserPolicy.ProviderSignOutCompletionUrl); }
                catch { resumingPersonal = false; }
            }
            // The checks below apply only to a main view, not a mail popup, that currently shows a
            // mail host.
            if (mailPopup || !BrowserPolicy.IsMailHost(new Uri(core.Source))) return;
            // ExecuteScriptAsync returns the result as JSON text, so a true result arrives as the
            // string true. Anything else, including null or an error, counts as not signed in.
            bool signedIn = await view.ExecuteScriptAsync(SignedInScript) == "true";
            if (!signedIn) return;
            // Personal mail hosts finish here. The login is remembered with false instead of the
            // true used at the end, and the provider and sent-box checks are skipped.
            if (BrowserPolicy.IsPersonalMailHost(core.Source, account.Provider))
            {
                accountState.ClearInterruptedPersonalLogin(account.Id);
                accountState.RememberLogin(account.Id, false);
                AutoMailDiagnostics.Mark(account.Id, "personal-outlook-loaded");
                return;
            }
            // A passkey/QR continuation can settle before the provider has
            // finalized the inbox session. Inspecting or adopting the remote
            // profile this early can leave Gmail serving its sign-in page
            // inside the new window even though the automatic retry revealed
            // a complete mailbox. Resume only after a resource load confirms
            // the inbox has actually finished loading.
            if (accountState.SignInPrepared(account.Id) == true &&
                await view.ExecuteScriptAsync(InboxResourceLoadedScript) != "true") return;
            string provider = await PageProvider(core);
            // Honor a provider the user explicitly selected in Add account.
            // Gmail/Outlook exports can contain odd Unicode (for example i U+0307),
            // so do not discard their exact manual provider based on that same
            // local file.  Provider is never a host-supplied URL.
            if (provider != account.Provider && account.Provider == MailProviders.MicrosoftPersonal &&
                AutomaticSignInPendingUntilUtc != default)
            {
                AutoMailDiagnostics.Mark(account.Id, "restoring-" + account.Provider);
                status.Text = "Connecting Outlook…";
                await PrepareProviderThenLoadAsync(account, ProviderUrl(account), true, false);
                return;
            }
            // When BrowserPolicy trusts the detected provider, the account is replaced in the
            // list, in accountState and in the local variable, so the rest of this handler uses
            // the updated record. Otherwise the mismatch is recorded and the user is asked to
            // reload.
            if (provider != account.Provider)
            {
                if (BrowserPolicy.TryTrustDetectedProvider(account.Provider, provider, out var detected))
                {
                    accounts[accounts.FindIndex(a => a.Id == account.Id)] = account = detected;
                    accountState.UpdateAccount(detected);
                }
                else
                {
                    accountState.ProviderMismatch(provider, account.Provider);
                    await view.ExecuteScriptAsync(RevealScript);
                status.Text = "Select Reload to restore this mailbox. Your account list and saved data are unchanged.";
                    return;
                }
            }
            accountState.ClearInterruptedPersonalLogin(account.Id);
            string? hint = await ProviderAccountHint(core, provider);
            // The sent-box marker serves as the readiness signal. Without it, the page is treated
            // as still loading, and the login is remembered only with false.
            if (!(await view.ExecuteScriptAsync(SentBoxScript)).Contains(BrowserPolicy.OutboxSentMarker))
            {
                await view.ExecuteScriptAsync(RevealScript);
                status.Text = "Waiting for your mailbox to finish loading. No sent message is being sent.";
                accountState.RememberLogin(account.Id, false);
                AutoMailDiagnostics.Mark(account.Id, "waiting-mailbox-ready", hint);
                // Opening a new window normally triggers a final settings/folders
                // pass. If that later resource arrives after this one, reveal and
                // capture it now rather than leaving the popup blank until reload.
                if (opener != null && SessionStore.Load(LoginStorageKey(account.Id)) == null)
                {
                    await Task.Delay(1_500);
                    var readyMail = await PageProvider(core);
                    if (readyMail == account.Provider)
                    {
                        await view.ExecuteScriptAsync(RevealScript);
                        if (BrowserPolicy.ShouldCaptureLoginContinuation(Home(account), await CapturedLogin(core)))
                            await FocusAndCapture(view, core, account, provider, true, hint);
                    }
                }
                return;
            }
            // This is the full success path: the page is revealed, the transient local login is
            // cleared, and the login is remembered as complete together with the provider hint.
            await view.ExecuteScriptAsync(RevealScript);
            accountState.ClearLocalLogin(account.Id);
            accountState.RememberLogin(account.Id, true, hint);
            AutoMailDiagnostics.Mark(account.Id, "opened", hint);
            // The one-time signed-in notice appears only after a prepared sign-in. The flag is
            // cleared first, so later loads do not show it again.
            if (accountState.SignInPrepared(account.Id) == true)
            {
                accountState.MarkSignInPrepared(account.Id, false);
                _ = MessageBox.Show(CurrentOwner(),
                    "You’re signed in. Your session belongs to only this InboxCabin mailbox, and we do not keep a separate copy of your password. Use Save this login on the next sign-in if you want local encrypted saving on this PC.",
                    "InboxCabin", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            await FocusAndCapture(view, core, account, provider, true, hint);
        };
        // Any process failure marks this account failed. BrowserProcessExited sets browserExited
        // and RenderProcessUnresponsive clears it; other kinds leave it as it was.
        core.ProcessFailed += (_, e) =>
        {
            failedViews.Add(account.Id);
            if (e.ProcessFailedKind is CoreWebView2ProcessFailedKind.BrowserProcessExited or
                CoreWebView2ProcessFailedKind.RenderProcessUnresponsive) browserExited = (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited);
            status.Text = "Two or more views stopped together. Select Reload to restore InboxCabin and all saved sessions.";
        };
        // The unread count is parsed from the page title every time the title changes.
        core.DocumentTitleChanged += async (_, _) => accountState.SetUnread(account.Id, BrowserPolicy.UnreadCount(core.DocumentTitle));
        // Clipboard read permission is set back to Default for each mail origin, so no state
        // stored earlier carries over. Runtimes that reject the call throw, and those errors are
        // ignored.
        foreach (string origin in BrowserPolicy.MailOrigins)
            try { await core.Profile.SetPermissionStateAsync(CoreWebView2PermissionKind.ClipboardRead, origin, CoreWebView2PermissionState.Default); }
            catch (COMException) { }
            catch (NotImplementedException) { }
        // A request is allowed when the Gmail rules allow it, when it asks for camera, microphone
        // or location from a trusted page, or when the Microsoft password entry step requires it.
        // Otherwise camera, microphone and location fall back to Default, which leaves the
        // decision to the browser's own prompt, and every other kind is denied.
        core.PermissionRequested += async (s, e) =>
        {
            var deferral = e.GetDeferral();
            try
            {
                var cwv2 = (CoreWebView2)s;
                bool trustedMailPage;
                // A page is trusted in an auth popup, on a mail host, during a sign-out or resume,
                // or for a clipboard read from the expected gateway. A source that is not a valid
                // URI makes the page untrusted instead of throwing out of the handler.
                try { trustedMailPage = authenticationPopup ||
                        (e.Kind == CoreWebView2PermissionKind.ClipboardRead &&
                         BrowserPolicy.IsExpectedAuthenticationGateway(e.Uri, account.Provider, false)) ||
                        BrowserPolicy.IsMailHost(new Uri(cwv2.Source)) || signingOut || resumingPersonal; }
                catch (UriFormatException) { trustedMailPage = false; }
                bool grant = MicrosoftSessionEntry.RequiresPassword(e.Kind, e.State, e.Uri, cwv2.Source, account.Email, account.Provider, AutomaticSignInUsernameAccepted);
                if (grant) AutoMailDiagnostics.Mark(account.Id, "microsoft-password-entry", AutomaticSignInHint);
                bool mediaOrLocation = e.Kind == CoreWebView2PermissionKind.Geolocation ||
                    e.Kind == CoreWebView2PermissionKind.Camera ||
                    e.Kind == CoreWebView2PermissionKind.Microphone;
                e.State = GmailSessionEntry.AllowsPermission(e.Kind, e.Uri, cwv2.Source, account.Email, account.Provider, trustedMailPage) ||
                    (mediaOrLocation && trustedMailPage) || grant
                        ? CoreWebView2PermissionState.Allow
                        : mediaOrLocation ? CoreWebView2PermissionState.Default : CoreWebView2PermissionState.Deny;
            }
            finally { CompleteBrowserDeferral(deferral); }
        };
        // Each download is redirected to a unique file name with the original extension, and it is
        // tracked only when a path was assigned.
        core.DownloadStarting += (_, e) => { e.ResultFilePath = UniqueDownload(Path.GetExtension(e.ResultFilePath)); if (e.ResultFilePath != null) _ = DisplayDownloadAsync(view, e.DownloadOperation, account, e.ResultFilePath); };
        core.WindowCloseRequested += (_, _) => {
            // ownsPopup is true when there is no popup or this view is the popup's content. A
            // close request from some other auth gateway therefore cannot clear mailPopup or
            // trigger SelectAsync. Views whose address starts with this account's home URL are
            // reloaded before the popup closes.
            bool ownsPopup = popup == null || ReferenceEquals(popup.Content, view);
            foreach (var pair in views.ToArray()) if (pair.Value.CoreWebView2?.Source.StartsWith(
                Home(account), StringComparison.OrdinalIgnoreCase) == true) pair.Value.CoreWebView2?.Reload();
            if (popup != null) popup.Close();
            // WindowCloseRequested can arrive for a native authentication gateway
            // that is not this login popup. It must never consume the launch or
            // later close the user's authenticated mailbox window.
            if (ownsPopup && mailPopup) { mailPopup = false; _ = SelectAsync(account); }
        };
        // New window requests are always marked handled, so the runtime never opens a window of
        // its own. Only automatic requests to the provider's auth host, from a view that is not
        // account mail and while access is allowed, start an authentication flow in this view.
        core.NewWindowRequested += (_, e) => { e.Handled = true;
            if (AccountMail(account, opener) || (requiredUpdateVersion != null ||
            (subscription != null && !subscription.HasAccess)) ||
            !BrowserPolicy.IsProviderAuthenticationHost(e.Uri, account.Provider) || e.IsUserInitiated) return;
            _ = Dispatcher.InvokeAsync(async () => { authenticationPopup = true; await PrepareProviderAuthenticationAsync(account, e.Uri, false); }); };
    }

    /// <summary>
    /// These two exception types are swallowed, so the finally blocks that call this never throw
    /// out of an async event handler.
    /// </summary>
    private static void CompleteBrowserDeferral(CoreWebView2Deferral deferral)
    {
        try { deferral.Complete(); }
        catch (Exception exception) when (exception is InvalidOperationException or COMException) { }
    }

    /// <summary>
    /// Swaps the account with the one delta places away; moves out of range do nothing. With three
    /// accounts and the id at index 2, delta +1 gives target 3, which equals Count, so nothing
    /// changes, while delta −1 swaps indices 2 and 1. The reordered copy is committed together with
    /// pending removals and the current selection, then the rail is redrawn.
    /// </summary>
    private void MoveAccount(Guid id, int delta)
    {
        int index = accounts.FindIndex(a => a.Id == id), target = index + delta;
        if (index < 0 || target < 0 || target >= accounts.Count) return;
        var reordered = accounts.ToList();
        (reordered[index], reordered[target]) = (reordered[target], reordered[index]);
        catalog.CommitLists(accountState, reordered, accountState.PendingRemoval, selected?.Id);
        RenderRail();
    }

    private void ShowBugReport() => CreateBugReportDialog().ShowDialog();

    /// <summary>
    /// Field adds a label and a text box in call order, so the email, subject and body fields
    /// appear from top to bottom with limits of 254, 150 and 4000 characters. Send validates the
    /// input, posts a BugReport as JSON and shows a green or red notice under the button.
    /// </summary>
    private Window CreateBugReportDialog()
    {
        var (dialog, panel) = PortableDialog(this, "Report Bug"); dialog.Width = 580;
        TextBox Field(string label, int maxLength)
        {
            panel.Children.Add(BackupTransferView.Label(label));
            var box = new TextBox { MaxLength = maxLength, Margin = new(0, 4, 0, 12) };
            panel.Children.Add(box);
            return box;
        }
        panel.Margin = new(28); TextBox email = Field("Your email", 254), subject = Field("Subject", 150), body = Field("What happened?", 4000);
        email.Text = selected?.Email ?? ""; body.AcceptsReturn = true; body.TextWrapping = TextWrapping.Wrap;
        body.Height = 170; body.VerticalContentAlignment = VerticalAlignment.Top;
        body.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        var support = BackupTransferView.Label("You can email bugs with screenshots directly to support@mailbox-help.example.", 14, "#506784");
        support.Margin = new(0, 0, 0, 8); panel.Children.Add(support);
        var safety = BackupTransferView.Label("Please do not include passwords or private email contents.", 12, "#637CAB");
        safety.Margin = new(0, 0, 0, 20);
        panel.Children.Add(safety);
        var send = ShellVisuals.Action("Send", "mail", true); send.Height = 44; panel.Children.Add(send);
        var result = BackupTransferView.Label("", 14, "#21633B");
        var notice = new Border { Child = result, CornerRadius = new(8), Padding = new(14), Margin = new(0, 16, 0, 0),
            BorderThickness = new(1), Visibility = Visibility.Collapsed };
        panel.Children.Add(notice);
        send.Click += async (_, _) => {
            // Validation needs an extracted address, a parseable email and a non-empty trimmed
            // subject and body. Only the extracted address is sent and quoted back to the user.
            string? address = LicenseProtocol.AddressPart(email.Text.Trim());
            if (address == null || !LicenseProtocol.TryParseEmail(email.Text.Trim(), out _) ||
                subject.Text.Trim().Length == 0 || body.Text.Trim().Length == 0)
            {
                result.Text = "Please enter a valid email, subject and details.";
                notice.BorderBrush = ShellVisuals.Brush("#DC627A");
                notice.Background = ShellVisuals.Brush("#FFF1F2");
                SetPortableTextColor(result, "#891F34");
                notice.Visibility = Visibility.Visible;
                return;
            }
            // The button stays disabled while the post is running, so a report cannot be sent
            // twice; the finally block restores it.
            send.IsEnabled = false; send.Content = "Sending…";
            try
            {
                // A timeout surfaces as a cancellation exception, which the general catch turns
                // into the retry message.
                using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
                var response = await http.PostAsJsonAsync(AppSecrets.SupportEmailEndpoint(
                    Environment.GetEnvironmentVariable(AppSecrets.EmailReceiptConfigurationVariable),
                    EntitlementStore.LoadToken(root)), new BugReport(address, subject.Text.Trim(), body.Text.Trim()));
                if (!response.IsSuccessStatusCode)
                {
                    // An Unauthorized response carries the server's text as the exception message,
                    // and the catch compares it with CustomerAccessRequired. Every other failure
                    // status leaves the default message and shows the generic retry text.
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        throw new InvalidOperationException(await response.Content.ReadAsStringAsync());
                    throw new InvalidOperationException();
                }
                result.Text = "Sent. We will reply to " + address + ".";
                notice.BorderBrush = ShellVisuals.Brush("#31C55E");
                notice.Background = ShellVisuals.Brush("#ECFDF3");
                SetPortableTextColor(result, "#14754A");
                notice.Visibility = Visibility.Visible;
                // Only subject and body are cleared after success; the email stays for the next
                // report.
                subject.Clear(); body.Clear();
            }
            catch (InvalidOperationException exception)
            {
                result.Text = exception.Message == "CustomerAccessRequired"
                    ? "Please sign in to your InboxCabin account again to send this report."
                    : "That could not be sent just now. Please try again.";
                notice.BorderBrush = ShellVisuals.Brush("#DC627A");
                notice.Background = ShellVisuals.Brush("#FFF1F2");
                SetPortableTextColor(result, "#891F34");
                notice.Visibility = Visibility.Visible;
            }
            catch
            {
                result.Text = "That could not be sent just now. Please try again.";
                notice.BorderBrush = ShellVisuals.Brush("#DC627A");
                notice.Background = ShellVisuals.Brush("#FFF1F2");
                SetPortableTextColor(result, "#891F34");
                notice.Visibility = Visibility.Visible;
            }
            finally { send.IsEnabled = true; send.Content = "Send"; }
        };
        return dialog;
    }

    /// <summary>
    /// A missing entry, or data that deserializes to null, gives a default connection. Unreadable
    /// data gives a disabled connection and a status message. The periodic backup tick is wired
    /// only when TransferFeatures.Enabled is false.
    /// </summary>
    private void StartCloudAccount()
    {
        try { cloud = store.Read("cloud-account.v1") is { } packed ? JsonSerializer.Deserialize<CloudConnection>(packed) ?? new() : new(); }
        catch { cloud = new(false); cloudStatus = "Cloud settings could not be loaded. Reconnect without changing your local mailboxes."; }
        if (TransferFeatures.Enabled) return;
        cloudTimer.Tick += async (_, _) => await BackupCloudAsync(); cloudTimer.Start();
    }
    /// <summary>
    /// The store is written before the field, so a failed write leaves cloud unchanged.
    /// </summary>
    private void SaveCloud(CloudConnection next) { store.Write("cloud-account.v1", JsonSerializer.SerializeToUtf8Bytes(next)); cloud = next; }

    /// <summary>
    /// Fetches the connected website account and refuses to continue if its id differs from the
    /// stored UserId; only the email is updated.
    /// </summary>
    private async Task RefreshCloudIdentity()
    {
        var identity = await CloudApi<JsonElement>("/api/desktop/account");
        var account = JsonSerializer.Deserialize<CloudUser>(identity.GetProperty("user"), CloudJson)!;
        if (cloud.UserId != account.Id) throw new InvalidOperationException("Account mismatch. Reconnect your account.");
        SaveCloud(cloud with { Email = account.Email });
    }
    /// <summary>
    /// Version 1 snapshot: each account's display and provider fields plus its manual login when
    /// one is stored, and the preferences with DownloadFolder removed, since a restore keeps the
    /// local folder.
    /// </summary>
    private byte[] CloudPlaintext() => JsonSerializer.SerializeToUtf8Bytes(new CloudSnapshot(1,
        accounts.Select(a => new CloudMailbox(a.Id, a.Name, a.Provider, a.Email, a.CustomName, a.SavePasswords, a.PlaceholderColor,
            store.Read("manual-login:" + a.Id.ToString("N")) is { } packed ? JsonSerializer.Deserialize<SavedLogin>(packed) : null)).ToList(),
        preferences with { DownloadFolder = null }));

    /// <summary>
    /// All buttons share state through cloud and SaveCloud. The status line is filled from
    /// cloudStatus when the dialog opens. refreshReadiness is declared early so that earlier
    /// handlers can call it; it is assigned before ShowDialog, so it is never null when they run.
    /// </summary>
    private void ShowCloudAccount(Window owner)
    {
        var dialog = new Window { Owner = owner, Title = "Primary account & encrypted backup", Width = 610, Height = 690,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Icon = BrandArt.AppImage() };
        var panel = new StackPanel { Margin = new Thickness(24) };
        dialog.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        TextBlock Text(string value)
        {
            var block = BackupTransferView.Label(value);
            panel.Children.Add(block);
            return block;
        }
        Text("Bring your InboxCabin to another computer");
        Text("1. On your original PC, connect your account, save a recovery key, and back up. 2. On the new PC, connect the same verified account and restore with that key. Your license activates the software; it does not unlock private passwords.");
        var identity = Text("Primary email: " + (cloud.Email ?? "Not connected"));
        Func<Task>? refreshReadiness = null;
        Text("Your primary email is verified by the InboxCabin website. Change it in My account on the website. Mailbox labels do not change it.");
        var enabled = new CheckBox { Content = "Enable encrypted cloud backup", IsChecked = cloud.Enabled, Margin = new(0, 8, 0, 8) };
        panel.Children.Add(enabled);
        Text("Backs up mailbox names, order, appearance and logins saved using View saved logins. Provider sessions, browser-managed passwords, images, messages and download files do not sync. On another PC you still complete provider sign-in/MFA. With backup off, add your mailboxes and passwords again on that PC.");
        var message = Text(cloudStatus);
        var readiness = Text("");
        enabled.Click += async (_, _) => { if (refreshReadiness != null) await refreshReadiness(); };
        var connectionCode = new TextBox { IsReadOnly = true, Visibility = Visibility.Collapsed, FontSize = 22, Margin = new(0, 8, 0, 8) };
        panel.Children.Add(connectionCode);
        var copyCode = new Button { Content = "Copy connection code", Visibility = Visibility.Collapsed };
        panel.Children.Add(copyCode);
        // Prefers the saved pending code, so the copied link still works after the dialog is
        // reopened.
        copyCode.Click += (_, _) => { Clipboard.SetText(CloudLink.SignInUrl(IsDevelopmentBuild,
            cloud.PendingConnectionCode ?? connectionCode.Text)); copyCode.Content = CloudLink.CopiedButtonText; };
        var connect = new Button { Content = "Connect primary account", Margin = new(0, 5, 0, 5) };
        panel.Children.Add(connect);
        // Saves the checkbox state and the installation id first. A device without an id requests
        // a verification code; a paired device attests, refreshes its identity, and then,
        // depending on CloudPurpose, either backs up at once or shows usage warnings.
        connect.Click += async (_, _) => {
            var current = cloud with { Enabled = enabled.IsChecked == true };
            // The parent installation id is filled only once and kept from then on.
            if (current.ParentInstallationId == null) current = current with { ParentInstallationId = InstallationIdentity.LoadLocal(store) };
            SaveCloud(current);
            try
            {
                if (cloud.DeviceId == null)
                {
                    var request = await CloudApi<JsonElement>("/api/desktop/device/request", new DeviceRequest(cloud.DevicePublicKey!, cloud.ParentInstallationId!), false);
                    message.Text = cloudStatus = "Confirm this code in your browser:";
                    connectionCode.Text = request.GetProperty("verificationCode").GetString() ?? "";
                    connectionCode.Visibility = copyCode.Visibility = Visibility.Visible;
                    // Saving the code as PendingConnectionCode keeps the copy button working after
                    // the dialog is closed and opened again.
                    SaveCloud(cloud with { PendingConnectionCode = connectionCode.Text });
                } else
                {
                    await CloudApi<JsonElement>("/api/desktop/device/attest", new DeviceAttestation(
                        cloud.ParentInstallationId!, cloud.DeviceAttestationType ?? DeviceAttestationService.MethodName, cloud.DeviceAttestation));
                    cloudStatus = "Connected."; await RefreshCloudIdentity(); enabled.IsChecked = true;
                    if (CloudPurpose == CloudSheetPurpose.Send) await BackupCloudAsync();
                    else if (CloudPurpose == CloudSheetPurpose.Warning && !CloudUsageAvailable(cloud)) try
                    {
                        var warnings = (await CloudApi<JsonElement>("/api/desktop/warnings", null, false)).GetProperty("items");
                        foreach (var warning in warnings.EnumerateArray())
                        {
                            var kind = warning.GetProperty("kind").GetString();
                            if (kind is not ("usageLimitWarning" or "usageLimitReached")) continue;
                            string body = warning.GetProperty("body").GetString() ?? "Your hosted rule usage needs attention.";
                            MessageBox.Show(body, warning.GetProperty("title").GetString() ?? "InboxCabin website notice",
                                MessageBoxButton.OK, kind == "usageLimitReached" ? MessageBoxImage.Warning : MessageBoxImage.Information);
                        }
                    } catch { }
                    readiness.Text = "Checking local and cloud protection…";
                    await refreshReadiness!();
                }
            } catch (Exception exception) { message.Text = cloudStatus = BackupTransferRecovery.Sanitized(exception.Message); }
            // Once a device is paired, assigning DialogResult closes the dialog, true only when
            // backup is on; a device still waiting for its code keeps the dialog open. The catch
            // absorbs the error that WPF raises when the window is not shown modally.
            if (cloud.DeviceId != null) try { dialog.DialogResult = cloud.Enabled; } catch { }
        };
        Text("Recovery key: save it in your password manager. It never goes to our server. Email access alone cannot decrypt your saved passwords, and we cannot recover a lost key.");
        Text("Recovery key from your original computer (needed only to restore)");
        var recovery = new PasswordBox { Margin = new(0, 5, 0, 8) };
        panel.Children.Add(recovery);
        // Enabled only when a key existed at the time the dialog opened.
        var copyRecovery = new Button { Content = "Copy this computer's recovery key", Margin = new(0, 4, 0, 8), IsEnabled = cloud.RecoveryKey != null };
        panel.Children.Add(copyRecovery);
        copyRecovery.Click += (_, _) => { Clipboard.SetText(cloud.RecoveryKey ?? ""); MessageBox.Show(dialog, "The recovery key was copied. Store it somewhere private before leaving this computer."); };
        var create = new Button { Content = "Set up a new encrypted backup" };
        panel.Children.Add(create);
        // Only the stored key is removed, saved together with the checkbox state; backups and
        // restores done before this are not touched.
        create.Click += (_, _) => { var current = cloud with { Enabled = enabled.IsChecked == true };
            current = current with { RecoveryKey = null }; SaveCloud(current); cloudStatus = "A fresh key will be created when you back up."; };
        var restore = new Button { Content = "Restore using recovery key", Margin = new(0, 8, 0, 8) };
        panel.Children.Add(restore);
        // Downloads the envelope, decrypts it with the key derived from the typed recovery key,
        // remaps provider ids, asks for confirmation, writes logins, records the revision,
        // replaces the account list, runs profile cleanup and restarts.
        restore.Click += async (_, _) => {
            try
            {
                var remote = (await CloudApi<RemoteBackupEnvelope?>("/api/desktop/backup"))?.Envelope ?? throw new InvalidOperationException("No Inbox Cabin backup was found.");
                // A failure in download, decryption or parsing falls to the outer catch before
                // anything is written, so local data stays as it was.
                var decrypted = new CloudSnapshotProtocol(CloudCrypto.Key(recovery.Password)).Decrypt(new SnapshotEnvelope(
                    remote.Envelope.Version, remote.Envelope.Revision, remote.Envelope.CreatedAt, remote.Envelope.Salt,
                    remote.Envelope.Nonce, remote.Envelope.Ciphertext, remote.Envelope.Tag));
                var snapshot = JsonSerializer.Deserialize<CloudSnapshot>(decrypted) ?? throw new InvalidOperationException("The backup could not be read.");
                // Each restored mailbox gets its provider id recomputed from this PC's catalog by
                // stable id.
                var restored = snapshot.Accounts.Select(i => i.WithProviderId(catalog.IdentityKeyForStableId(i.Id)))
                    .Select(i => new { Account = i, Login = i.Login }).ToList();
                if (restored.Count > 0 && accountState.Privacy.EncryptLocalAccounts)
                    if (MessageBox.Show(dialog, "Windows account encryption is on. Restore these mailboxes to this PC and leave cloud backup off?",
                        "Restore encrypted account data", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                if (restored.Count == 0 && MessageBox.Show(dialog, "This backup contains no mailboxes. Replace this PC's empty mailbox list?", "Restore empty list", MessageBoxButton.YesNo)
                    != MessageBoxResult.Yes) return;
                string?[] oldLogins = accounts.Select(a => store.Read(LoginStorageKey(a.Id)) is { } v ? Encoding.Unicode.GetString(v) : null).ToArray();
                foreach (var item in restored)
                {
                    if (item.Login == null) continue;
                    // Logins are written before the account list is replaced, as UTF-16 JSON under
                    // LoginStorageKey; entries without a login keep whatever is stored now.
                    store.Write(LoginStorageKey(item.Account.Id), Encoding.Unicode.GetBytes(JsonSerializer.Serialize(item.Login)));
                }
                store.Write(CloudRevisionKey, JsonSerializer.SerializeToUtf8Bytes(remote));
                // The login generation is raised by one, so the restored list gets a generation
                // above the current one.
                int restoredGeneration = accountState.LoginGeneration + 1;
                // The snapshot's preferences are applied, but this PC's DownloadFolder is kept.
                accountState.RestoreCloudSnapshot(restored.Select(i => i.Account), restored.Count == 0, restoredGeneration, snapshot.Preferences with { DownloadFolder = preferences.DownloadFolder });
                identity.Text = "Primary email: " + (cloud.Email ?? "Not connected");
                cloudStatus = "Restored on this PC. Saved web logins and persistent preferences did not replace another PC's sessions or hardware settings.";
                await refreshReadiness!();
                // Cleanup runs between BeginProfileMutation and EndProfileMutation; the finally
                // block ends the mutation even if cleanup throws.
                catalog.BeginProfileMutation();
                try
                {
                    var cleanup = new SessionCleanup();
                    await cleanup.HardBoundaryAsync(null);
                }
                finally { catalog.EndProfileMutation(); }
                // A cleanup timeout cannot delete a busy mailbox profile directory;
                // that profile is quarantined. Show only the normal post-restore notice.
                MessageBox.Show(dialog, "Restored.", "Cloud backup", MessageBoxButton.OK, MessageBoxImage.Information);
                // Restart runs before the dialog result is set, and an error from closing the
                // dialog is ignored.
                Restart(); try { dialog.DialogResult = true; } catch { }
            }
            catch (Exception exception) { message.Text = cloudStatus = BackupTransferRecovery.Sanitized(exception.Message); }
        };
        var backup = new Button { Content = "Back up now" };
        panel.Children.Add(backup);
        // The checkbox state is saved first, so BackupCloudAsync sees the current choice.
        backup.Click += async (_, _) => { SaveCloud(cloud with { Enabled = enabled.IsChecked == true }); await BackupCloudAsync(); };
        // Only an ordinary stored password transfers. A passkey, QR/app code,
        // one-time value or MFA step cannot and must not be guessed for another device.
        Text("Passwords included in backup");
        Text("Only logins saved in InboxCabin's password panel transfer. Passwords saved by the embedded browser stay on this PC. Save any missing logins below before you leave.");
        var loginList = new StackPanel();
        panel.Children.Add(loginList);
        // Backup counts as connected only when it is enabled and both an access token and a
        // recovery key exist. The text turns green only when Windows sign-in is also required.
        refreshReadiness = async () =>
        {
            bool connected = cloud.Enabled && cloud.AccessToken != null && cloud.RecoveryKey != null;
            bool protecting = connected && accountState.Privacy.RequireWindowsSignIn;
            readiness.Foreground = protecting ? Brushes.DarkGreen : Brushes.DarkRed;
            readiness.Text = connected ? await CloudBackupReadinessText(store, root, accounts, protecting)
                : "Protected backup is off. Turn it on and connect before using this account on another PC.";
        };
        dialog.Loaded += async (_, _) =>
            await refreshReadiness();
        // Identity and connected computers are website-managed, not mailbox UI.
        var manage = new Button { Content = "Manage primary email and connected computers", Margin = new(0, 8, 0, 8) };
        panel.Children.Add(manage);
        manage.Click += (_, _) =>
            OpenExternal(WebsiteLinks.WebAccount);
        // Any dialog close can otherwise appear as a successful pairing even when
        // the user cancelled. Only a completed device result enables synchronization.
        dialog.Closed += (_, _) => { try
        {
            // Unless pairing finished, closing reverts Enabled to the persisted CloudEnabledKey
            // value, and a missing or unparsable value reads as false.
            if (dialog.DialogResult != true || cloud.DeviceId == null)
                SaveCloud(cloud with { Enabled = bool.TryParse(store.ReadText(CloudEnabledKey), out bool saved) && saved });
        } catch { } };
        dialog.ShowDialog();
    }
}
