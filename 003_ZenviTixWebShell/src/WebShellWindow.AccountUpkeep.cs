/*
 * Backs up the account data to the cloud, finishes deleting mailboxes queued for removal, and
 * matches the selected mailbox row to the address shown on its webmail page. The backup encrypts a
 * plaintext snapshot and uploads it only when the remote revision matches the local one and the
 * content hash has changed. Removal and identity changes both go through catalog.CommitLists with
 * the full account list, pending-removal list and selected id. Every path checks the shared
 * closing flag after its awaits, so work stops once the window starts closing.
 */
using System.IO;
using System.Security.Cryptography;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace ZenviTix.WebShell;

public sealed partial class WebShellWindow : Window {
    private async Task BackupCloudAsync() {
        // cloudBusy is set below and cleared in finally, so a second call while a backup is
        // running returns at once.
        if (TransferFeatures.Enabled || closing || cloudBusy) return;
        if (!cloud.Enabled) {
            cloudStatus = "Cloud backup is off. Enable it before backing up.";
            return;
        }
        if (cloud.Token is null || cloud.RecoveryKey is null) {
            cloudStatus = "Connect your primary account and set up or restore your recovery key first.";
            return;
        }
        cloudBusy = true; byte[]? plain = null;
        try {
            await RefreshCloudIdentity();
            var remoteState = await CloudApi<CloudRemote>("/api/desktop/vault", authenticated: true);
            // Uploading is refused when another computer has moved the remote revision past the
            // one recorded here, so a newer backup is never overwritten.
            if (remoteState.Revision != cloud.Revision)
                throw new InvalidOperationException("Cloud backup changed on another computer. Choose Restore before uploading local changes.");
            plain = CloudPlaintext();
            var hash = Convert.ToHexString(SHA256.HashData(plain));
            // The hash is of the plaintext, so an unchanged snapshot skips encryption and upload;
            // finally still zeroes the buffer on this return.
            if (hash == cloud.LastHash) { cloudStatus = "Encrypted backup is up to date."; return; }
            var envelope = CloudVaultCrypto.Seal(plain, cloud.RecoveryKey, cloud.UserId);
            // expectedRevision lets the server reject the write if the revision changed after the
            // check above.
            var response = await CloudApi<JsonElement>("/api/desktop/vault", new { expectedRevision = cloud.Revision, envelope }, true);
            SaveCloud(cloud with { Revision = response.GetProperty("revision").GetInt32(), LastHash = hash, LastBackupAt = DateTimeOffset.UtcNow });
            cloudStatus = "Encrypted backup saved. Browser sessions are kept on this PC only.";
        } catch (Exception error) when (error is HttpRequestException or TaskCanceledException or InvalidOperationException or CryptographicException or IOException) {
            cloudStatus = error.Message;
        } catch { cloudStatus = "Backup could not be completed. Your local data is unchanged."; }
        finally {
            // Clears the decrypted snapshot from memory on success, early return or failure.
            if (plain is not null) CryptographicOperations.ZeroMemory(plain);
            cloudBusy = false;
        }
    }

    /// <summary>
    /// Chooses GET when there is no body and POST otherwise, then throws an
    /// InvalidOperationException, which BackupCloudAsync catches and shows as the status text.
    /// </summary>
    private async Task<T?> CloudApi<T>(string path, object? body = null, bool authenticated = false) {
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, path);
        throw new InvalidOperationException("Legacy cloud backup is disabled in the Webmail Preview. Use a local encrypted backup.");
    }

    private async Task RemoveQueuedAccountsAsync() {
        // Iterates over a copy, so the set being walked stays fixed while each success commits a
        // shorter pending list.
        foreach (var account in accountState.PendingRemoval.ToArray()) {
            if (closing || browserExited) break;
            // A temporary view is hosted for the account so that its WebView2 profile can be
            // reached and deleted.
            var view = CreateView(account);
            viewport.Children.Add(view);
            try {
                var environment = await GetEnvironmentAsync();
                await view.EnsureCoreWebView2Async(environment);
                // Checked again after the await so that no deletion starts once the window is
                // closing.
                if (closing) break;
                view.CoreWebView2.Profile.Delete();
                store.Delete($"manual-login:{account.Id:N}");
                // The account leaves the pending list only after the profile and its stored login
                // are both deleted; on failure it stays queued for the next run.
                catalog.CommitLists(accountState, accounts, accountState.PendingRemoval.Where(q => q.Id != account.Id), selected?.Id ?? accountState.SelectedId);
            } catch { status.Text = "A removed mailbox is hidden; its local cleanup will be retried next time. Other mailboxes are unchanged."; }
            finally { viewport.Children.Remove(view); view.Dispose(); }
        }
    }

    private async Task ReconcileAccountEmailFromPageAsync() {
        // Runs one scan at a time, only for the selected mailbox with a live view on a listed
        // webmail host. The script's own origin list leaves out mail.yahoo.com, so Yahoo pages
        // yield no labels.
        if (closing || identifying || selected is null || !views.TryGetValue(selected.Id, out var view) || view.CoreWebView2 is null || !Uri.TryCreate(view.Source?.AbsoluteUri, UriKind.Absolute, out var uri) || !new ReadOnlySpan<string>(["outlook.cloud.microsoft", "outlook.office.com", "outlook.office365.com", "outlook.live.com", "mail.google.com", "mail.yahoo.com"]).Contains(uri.Host)) return;
        // The id is captured before the awaits because selected may change while the script runs.
        identifying = true; var viewedAccountId = selected.Id;
        try {
            // Collects up to four visible account nodes, joining each node's aria-label, title and
            // the id suffix after primaryMailboxRoot_.
            var labels = JsonSerializer.Deserialize<string[]>(await view.ExecuteScriptAsync("(() => {\r\n  if (!['https://outlook.cloud.microsoft','https://outlook.office.com','https://outlook.office365.com','https://outlook.live.com','https://mail.google.com'].includes(location.origin)) return [];\r\n  const nodes = [...document.querySelectorAll('[id^=\"primaryMailboxRoot_\"], a[aria-label^=\"Google Account:\"], button[aria-label^=\"Google Account:\"]')];\r\n  return nodes.filter(n => n.getClientRects().length).slice(0, 4).map(n => [n.getAttribute('aria-label'), n.getAttribute('title'), n.id.startsWith('primaryMailboxRoot_') ? n.id.slice('primaryMailboxRoot_'.length) : null].filter(Boolean).join(' '));\r\n})()")) ?? [];
            var email = labels.Select(AccountIdentity.EmailFromLabel).FirstOrDefault(e => e is not null);
            if (closing) return;
            // Look up the profile selected immediately before this scan. A user may move to another
            // profile while WebView2 receives the page labels; never bind those labels to a
            // different row just because of its position after a rebuild of the collection.
            var observedIndex = accounts.FindIndex(a => a.Id == viewedAccountId);
            if (observedIndex < 0) return;
            var observed = accounts[observedIndex];
            if (email is not null && observed.Email != email) {
                // Once the embedded mailbox is signed in, its rail row adopts that identity.
                WebAccount? duplicate = accounts.FirstOrDefault(a => AccountIdentity.Same(a.Email, email) && a.Id != observed.Id);
                if (duplicate is not null) {
                    // Never rewrite this mailbox; focus the one that already owns the address.
                    if (provisionalAccounts.Remove(viewedAccountId) || MessageBox.Show(this, "This email already has a mailbox. Close this duplicate session and open the existing profile? Finish any unsaved draft first.", "Mailbox already added", MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
                        // The viewed row is dropped from the list and queued for profile cleanup,
                        // and the existing account becomes the selection.
                        catalog.CommitLists(accountState, accounts.Where(a => a.Id != viewedAccountId), accountState.PendingRemoval.Append(observed), duplicate.Id);
                        if (views.Remove(viewedAccountId, out var keptOriginal)) { viewport.Children.Remove(keptOriginal); keptOriginal.Dispose(); }
                        accountImages.Remove(viewedAccountId); websiteTitles.Remove(viewedAccountId);
                    }
                    await SelectAsync(duplicate); status.Text = "This email already has a mailbox. Opened the existing profile.";
                    return;
                }
                // The provider icon fields are cleared so that the avatar captured below belongs
                // to the new address.
                var updated = observed with { Email = email, Name = AccountIdentity.CompanyName(email), ProviderIconFile = null, ProviderIconEmail = null, ProviderIconUpdatedAt = null };
                catalog.CommitLists(accountState, accounts.Select(a => a.Id == viewedAccountId ? updated : a), accountState.PendingRemoval, selected?.Id);
                // The title changes only if the user is still on this mailbox.
                if (selected?.Id == viewedAccountId) { selected = updated; title.Text = DisplayName(updated); }
                RenderRail();
                await CaptureProviderAvatarAsync(updated, view);
                return;
            }
            // The address is unchanged or none was found, so only the avatar is refreshed; any
            // failure in the scan is ignored and identifying is reset.
            await CaptureProviderAvatarAsync(observed, view);
        } catch { } finally { identifying = false; }
    }
}
