/*
 * Helper classes behind the workspace window handle the transfer code, the transfer status, the
 * choice of an account to email from, and the window's timers, shortcuts, startup and shutdown.
 * Each helper keeps references back to its window or session and reads or sets the window's shared
 * flags (closing, checkingSubscription, startupOpened, shutdownComplete), which keep handlers from
 * overlapping or running after shutdown begins. Shutdown runs in two passes: the first Closing
 * event is cancelled while the browsers are torn down, and a queued second Close then goes through
 * once shutdownComplete is set.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ZenviTix.Infrastructure;
using Microsoft.Web.WebView2.Core;

namespace ZenviTix.WebShell;

public sealed partial class WebShellWindow : Window
{
    private sealed partial class BackupTransferSession
    {
        public BackupTransferView view = null!;
        public WebShellWindow transfers = null!;
        public Window owner = null!;
        public string? currentCode;

        /// <summary>
        /// Does nothing when no code exists or the print dialog is cancelled. Any exception from
        /// the dialog or from printing is swallowed and turned into a message.
        /// </summary>
        public void PrintToPhysical(object? _, RoutedEventArgs __)
        {
            try
            {
                if (currentCode is null)
                {
                    return;
                }
                var dialog = new System.Windows.Controls.PrintDialog();
                if (dialog.ShowDialog() != true)
                {
                    return;
                }
                // The whole printout is one paragraph. FlowDocument implements
                // IDocumentPaginatorSource, so the cast below yields the paginator that
                // PrintDocument needs.
                var document = new System.Windows.Documents.FlowDocument(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run("InboxCabin transfer code: " + currentCode + "\nExpires in twenty minutes. Keep InboxCabin open on the old computer and enter this private code on your new computer. It restores your license, inbox setup, and app-saved logins.")))
                {
                    FontSize = 20,
                    PagePadding = new System.Windows.Thickness(50)
                };
                dialog.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)document).DocumentPaginator, "InboxCabin transfer code");
            }
            catch
            {
                view.Message.Text = "Printing was unavailable. You can copy the code instead.";
            }
        }
        /// <summary>
        /// Runs as an async void event handler and returns at once when there is no code. The
        /// message text block is passed along so the email helper can report to the same place.
        /// </summary>
        public async void OpenPrivateEmail(object _, RoutedEventArgs __)
        {
            if (currentCode is null) return;
            await transfers.OpenTransferEmail(owner, currentCode, view.Message);
        }
    }

    /// <summary>
    /// Carries what each status call needs. Cancel matches the EventHandler shape, so attaching it
    /// to an event lets that event cancel stop.Token and abort a status call in flight.
    /// </summary>
    private sealed class TransferStatusRequest
    {
        public CancellationTokenSource stop = null!;
        public string? sessionId;
        public BackupTransferSession session = null!;

        internal void Cancel(object? sender, EventArgs e) => stop.Cancel();

        /// <summary>
        /// Both read methods send the same "status" request for sessionId and are cancelled by the
        /// same token.
        /// </summary>
        internal async Task<TransferDescriptor> ReadStatusAsync()
        {
            return await session.transfers.TransferCall("status", new { sessionId }, stop.Token);
        }

        internal async Task<TransferDescriptor> ReadFinalStatusAsync()
        {
            return await session.transfers.TransferCall("status", new { sessionId }, stop.Token);
        }
    }

    private sealed class TransferCountdown
    {
        public TransferDescriptor state = null!;
        public TransferStatusRequest request = null!;

        /// <summary>
        /// The remaining time is clamped at zero. For example, an ExpiresAt 90,000 ms after now
        /// shows "01:30", and a past expiry shows "00:00". The mm\:ss format drops any hours.
        /// </summary>
        internal void UpdateCountdown()
        {
            request.session.view.Countdown.Text = "Expires in " + TimeSpan.FromMilliseconds(Math.Max(0L, state.ExpiresAt - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())).ToString("mm\\:ss");
        }
    }

    private sealed class TransferEmailChoice
    {
        public string code = null!;
        public WebAccount? chosen;
        public Window picker = null!;
        public bool closed;
        public Microsoft.Web.WebView2.Wpf.WebView2 view = null!;
        public WebShellWindow window = null!;
        public Window child = null!;

        /// <summary>
        /// An account is usable only if its provider yields a compose URL for this code.
        /// </summary>
        internal bool CanCompose(WebAccount account)
        {
            return TransferEmail.ComposeUrl(account.Provider, code) is not null;
        }

        /// <summary>
        /// Sets closed, disposes the embedded view and stops tracking the child window in both of
        /// the window's popup collections.
        /// </summary>
        internal void ChildClosed(object? sender, EventArgs e)
        {
            closed = true;
            view.Dispose();
            window.popups.Remove(child);
            window.popupAccounts.Remove(child);
        }
    }

    private sealed class TransferEmailChoiceRow
    {
        public WebAccount account = null!;
        public TransferEmailChoice choice = null!;

        /// <summary>
        /// Setting DialogResult on the picker closes it, and its ShowDialog returns true with
        /// chosen already filled in.
        /// </summary>
        internal void Choose(object? sender, RoutedEventArgs e)
        {
            choice.chosen = account;
            choice.picker.DialogResult = true;
        }
    }

    private sealed class WindowLifecycle
    {
        public WebShellWindow window = null!;
        public SubscriptionClient? subscription;

        internal async void SubscriptionTimer_Tick(object? sender, EventArgs e)
        {
            // Skips the tick after shutdown starts, when no client exists, or while an earlier
            // check is still running. closing is checked again after each await because shutdown
            // can begin in between.
            if (window.closing || subscription is null || window.checkingSubscription) return;
            window.checkingSubscription = true;
            try
            {
                await subscription.RefreshAsync(null, false);
                if (!window.closing) window.ApplyEntitlementState();
                if (!window.closing) await subscription.ReportActivityAsync();
            }
            catch
            {
                // A failed refresh leaves the mailboxes as they are and only reports the failure.
                // The finally block always clears the flag so later ticks can run.
                if (!window.closing) window.status.Text = "Subscription check could not finish. Your open mailboxes are unchanged.";
            }
            finally
            {
                window.checkingSubscription = false;
            }
        }

        internal void CloudAccount_Click(object? sender, RoutedEventArgs e)
        {
            window.ShowCloudAccount(window);
        }

        internal async void Window_PreviewKeyDown(object? sender, KeyEventArgs e)
        {
            // With Alt held, WPF reports Key.System, and the real key is in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Alt) && key is >= Key.D1 and <= Key.D9)
            {
                // Ctrl+Alt+3 gives index 2, the third account. A digit beyond the account count is
                // left unhandled.
                var index = key - Key.D1;
                if (index < window.accounts.Count)
                {
                    e.Handled = true;
                    await window.SelectAsync(window.accounts[index]);
                }
                return;
            }
            // && binds tighter than ||, so F5 reloads whatever modifiers are held, while R reloads
            // only with Control alone.
            if (key == Key.F5 || key == Key.R && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                await window.ReloadSelectedAsync();
            }
        }

        internal async void IdentityTimer_Tick(object? sender, EventArgs e)
        {
            await window.RefreshUnreadAsync();
            window.RefreshSessionRecovery();
            await window.ReconcileAccountEmailFromPageAsync();
        }

        internal void SelectionSaveTimer_Tick(object? sender, EventArgs e)
        {
            // Stopping the timer makes each start produce exactly one save, so bursts of selection
            // changes are collapsed into one write.
            window.selectionSaveTimer.Stop();
            window.Save();
        }

        internal async void OpenStartup(object? sender, EventArgs e)
        {
            // The flag makes startup run once even if this handler is raised again.
            if (window.startupOpened) return;
            window.startupOpened = true;
            window.ApplyEntitlementState();
            await window.RemoveQueuedAccountsAsync();
            await window.OpenStartupMailboxesAsync();
            // The directory refresh is not awaited. Update checks are skipped if shutdown began
            // during the earlier awaits.
            _ = window.RefreshProviderDirectoryAsync();
            if (!window.closing) window.StartUpdateChecks();
        }

        internal async void Window_Closing(object? sender, CancelEventArgs e)
        {
            // Only the second, queued Close gets past this line.
            if (window.shutdownComplete) return;
            e.Cancel = true;
            // Repeated close requests during shutdown stay cancelled and are ignored.
            if (window.closing) return;
            // If the user declines, nothing is saved and the window stays open.
            if (window.views.Count > 0 && MessageBox.Show(window, "Close InboxCabin? Finish your drafts and downloads first. Website sign-ins will stay saved.", "Close InboxCabin", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            window.Save();
            window.closing = true;
            window.identityTimer.Stop();
            window.selectionSaveTimer.Stop();
            window.subscriptionTimer.Stop();
            window.cloudTimer.Stop();
            window.IsEnabled = false;
            window.status.Text = "Finishing saved website sessions…";
            try
            {
                CoreWebView2Environment? completed = null;
                if (window.environment is not null)
                {
                    try
                    {
                        // Waits at most 5 seconds for the environment. On timeout or failure,
                        // completed stays null and shutdown continues.
                        completed = await window.environment.WaitAsync(TimeSpan.FromSeconds(5));
                    }
                    catch { }
                }
                // CloseBrowsers is passed as the teardown callback, with an 8-second limit.
                await BrowserShutdown.CloseAsync(completed, CloseBrowsers, TimeSpan.FromSeconds(8));
            }
            catch (COMException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            finally
            {
                // Setting the flag before re-invoking Close lets the next Closing pass through.
                // Queuing Close through the dispatcher runs it after this handler has returned.
                window.shutdownComplete = true;
                _ = window.Dispatcher.BeginInvoke(new Action(window.Close));
            }
        }

        internal void CloseBrowsers()
        {
            // The popups are copied first because closing one can run handlers, such as
            // ChildClosed, that remove it from window.popups during the loop.
            foreach (var popup in window.popups.ToArray()) popup.Close();
            foreach (var item in window.views.Values) item.Dispose();
            window.views.Clear();
        }
    }

    private sealed partial class PopupSession
    {
        /// <summary>
        /// Holds the window, account, core and flags for one popup browser window.
        /// </summary>
        public WebShellWindow window = null!;
        public Window popup = null!;
        public WebAccount account = null!;
        public CoreWebView2 core = null!;
        public string? initialBlob;
        public bool resumingPersonal;
        public bool signingOut;
        public bool mailPopup;
        public bool authenticationPopup;
        public string? opener;
        public Microsoft.Web.WebView2.Wpf.WebView2 view = null!;
    }
}
