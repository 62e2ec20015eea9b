/*
 * Removes one mailbox after the user confirms. It commits the new lists to the catalog, then drops
 * the account's cached images, titles, failure flags, popups and view. It processes the removal
 * queue, redraws the rail, and picks a new selection or shows the empty state.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;
using ZenviTix.Licensing;

namespace ZenviTix.WebShell;

public sealed partial class WebShellWindow : Window
{
    private async Task RemoveSelectedAsync(Guid id)
    {
        var account = accounts.FirstOrDefault(item => item.Id == id);
        if (account == null || MessageBox.Show(this, $"Remove {DisplayName(account)} from this PC? Its local website session and saved passwords will be deleted. Finish its drafts and downloads first. Other mailboxes and server mail are unaffected.",
            "Remove mailbox", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
        {
            return;
        }
        // The catalog gets the remaining accounts, the removal queue with this account appended,
        // and the selection to keep: null if this account was selected.
        catalog.CommitLists(accountState,
            accounts.Where(item => item.Id != id),
            accountState.PendingRemoval.Append(account),
            selected?.Id == id ? null : selected?.Id);
        accountImages.Remove(id);
        websiteTitles.Remove(id);
        failedViews.Remove(id);
        if (selected?.Id == id)
        {
            selected = null;
        }
        // Matching popups are copied to an array before any of them closes.
        foreach (var popup in popupAccounts.Where(p => p.Value == id).Select(p => p.Key).ToArray())
        {
            popup.Close();
        }
        if (views.Remove(id, out var view))
        {
            viewport.Children.Remove(view);
            view.Dispose();
        }
        await RemoveQueuedAccountsAsync();
        RenderRail();
        // If no accounts remain, the title is cleared and all viewport children are shown.
        if (selected == null && accounts.Count > 0)
        {
            await SelectAsync(accounts[0]);
        }
        else if (selected == null)
        {
            if (TransferFeatures.Enabled && !viewport.Children.OfType<TransferWelcomeView>().Any()) AddTransferWelcome();
            title.Text = "";
            foreach (UIElement child in viewport.Children) child.Visibility = Visibility.Visible;
        }
    }
}
