/*
 * Removes one mailbox after the user confirms. It commits the account lists with the mailbox moved
 * to pending removal, then drops its cached images, titles and failure flags, closes its popups
 * and disposes its browser view. It finishes pending removals before redrawing the rail. Selection
 * then falls to the first remaining mailbox, or the viewport is left empty.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Runtime.InteropServices;

namespace ZenviTix.WebShell;

public sealed partial class WebShellWindow : Window
{
    private async Task RemoveAccountAsync(Guid id)
    {
        var account = accounts.FirstOrDefault(a => a.Id == id);
        if (account is null || MessageBox.Show(this, $"Remove {DisplayName(account)} from this PC? Its local website session and saved passwords will be deleted. Finish its drafts and downloads first. Other mailboxes and server mail are unaffected.", "Remove mailbox", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // The lists are committed before any view is torn down. The selection is passed as null
        // when the removed mailbox was the selected one.
        catalog.CommitLists(accountState, accounts.Where(a => a.Id != id), accountState.PendingRemoval.Append(account), selected?.Id == id ? null : selected?.Id);
        accountImages.Remove(id); websiteTitles.Remove(id); failedViews.Remove(id);
        if (selected?.Id == id) selected = null;
        foreach (var popup in popupAccounts.Where(p => p.Value == id).Select(p => p.Key).ToArray()) popup.Close();
        // The view is disposed before RemoveQueuedAccountsAsync runs, so no live view of this
        // mailbox remains while that work runs.
        if (views.Remove(id, out var view)) { viewport.Children.Remove(view); view.Dispose(); }
        await RemoveQueuedAccountsAsync();
        RenderRail();
        if (selected is null && accounts.Count > 0) await SelectAsync(accounts[0]);
        else if (selected is null) { if (TransferFeatures.Enabled && !viewport.Children.OfType<TransferWelcomeView>().Any()) AddTransferWelcome(); title.Text = ""; foreach (UIElement c in viewport.Children) c.Visibility = Visibility.Visible; }
    }
}
