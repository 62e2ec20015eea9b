using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using ZenviTix.Infrastructure;
using ZenviTix.Licensing;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Key = System.Windows.Input.Key;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;

namespace ZenviTix.WebShell;

public sealed partial class WebShellWindow : Window
{
    async Task<CoreWebView2Environment> CreateEnvironmentAsync()
    {
        var env = await CoreWebView2Environment.CreateAsync(userDataFolder: AppPaths.BrowserData(root),
            options: new CoreWebView2EnvironmentOptions { AllowSingleSignOnUsingOSPrimaryAccount = false });
        env.NewBrowserVersionAvailable += (_, _) =>
        {
            if (!closing) status.Text = "A browser security update is ready. Finish drafts and downloads, then close and reopen InboxCabin.";
        };
        env.BrowserProcessExited += (_, _) =>
        {
            if (closing || this.environment?.IsCompletedSuccessfully != true ||
                !ReferenceEquals(this.environment.Result, env)) return;
            this.environment = null;
            if (views.Count == 0) return;
            browserExited = true;
            foreach (var id in views.Keys) failedViews.Add(id);
            status.Text = "The browser stopped. Select Reload to reopen your saved sessions. Unsaved page content may be lost.";
        };
        return env;
    }

    WebView2 CreateView(WebAccount account) => new()
    {
        CreationProperties = new CoreWebView2CreationProperties
        {
            UserDataFolder = AppPaths.BrowserData(root),
            ProfileName = BrowserPolicy.ProfileName(account.Id),
            IsInPrivateModeEnabled = false
        },
        Visibility = Visibility.Collapsed
    };

    async Task SelectAsync(WebAccount account)
    {
        if (closing || accounts.All(a => a.Id != account.Id)) return;
        if (requiredUpdateVersion is not null ||
            subscription is not null && subscription.Current is null) { ApplyEntitlementState(); return; }
        account = accounts.First(a => a.Id == account.Id);
        sessionRecovery.Visibility = Visibility.Collapsed;
        selected = account; title.Text = DisplayName(account);
        selectionSaveTimer.Stop(); selectionSaveTimer.Start(); RenderRail();
        foreach (var child in viewport.Children) ((UIElement)child).Visibility = Visibility.Collapsed;
        if (views.TryGetValue(account.Id, out var existing))
        {
            existing.Visibility = Visibility.Visible; RefreshSignInTools();
            status.Text = failedViews.Contains(account.Id) ? "This mailbox needs recovery. Choose Reload when ready." :
                "Website session retained for this mailbox."; return;
        }
        if (browserExited) { status.Text = "The browser stopped. Choose Reload to restore your saved sessions."; return; }
        var view = CreateView(account); views.Add(account.Id, view); viewport.Children.Add(view); view.Visibility = Visibility.Visible;
        status.Text = "Opening the provider website…";
        try
        {
            await view.EnsureCoreWebView2Async(await GetEnvironmentAsync());
            if (closing || !views.TryGetValue(account.Id, out var current) || !ReferenceEquals(current, view)) return;
            await Configure(view, account); view.CoreWebView2.Navigate(providerDirectory.Home(account));
        }
        catch
        {
            if (closing) return;
            if (views.TryGetValue(account.Id, out var failed) && ReferenceEquals(failed, view)) views.Remove(account.Id);
            viewport.Children.Remove(view);
            view.Dispose();
            if (environment?.IsFaulted == true) environment = null;
            if (selected?.Id == account.Id)
                status.Text = "The web view could not start. Check the Edge WebView2 Runtime, then select this mailbox to retry. Saved data is unchanged.";
        }
    }

    async Task OpenStartupMailboxesAsync()
    {
        if (closing || openingStartupMailboxes || accounts.Count == 0 ||
            requiredUpdateVersion is not null ||
            subscription is not null && subscription.Current is null) return;
        openingStartupMailboxes = true;
        try
        {
            if (selected is null) await SelectAsync(accounts.FirstOrDefault(a => a.Id == accountState.SelectedId) ?? accounts[0]);
            foreach (var account in accounts.ToArray())
            {
                if (closing || browserExited || requiredUpdateVersion is not null ||
                    subscription is not null && subscription.Current is null) break;
                if (views.ContainsKey(account.Id) || accounts.All(a => a.Id != account.Id)) continue;
                var view = CreateView(account);
                views.Add(account.Id, view);
                viewport.Children.Add(view);
                try
                {
                    await view.EnsureCoreWebView2Async(await GetEnvironmentAsync());
                    if (closing || !views.TryGetValue(account.Id, out var current) ||
                        !ReferenceEquals(current, view)) continue;
                    await Configure(view, account);
                    view.CoreWebView2.Navigate(providerDirectory.Home(account));
                }
                catch
                {
                    if (closing) return;
                    if (views.TryGetValue(account.Id, out var failed) &&
                        ReferenceEquals(failed, view)) views.Remove(account.Id);
                    viewport.Children.Remove(view);
                    view.Dispose();
                    if (environment?.IsFaulted == true) environment = null;
                    if (selected?.Id == account.Id)
                        status.Text = "This mailbox could not start. Select it again to retry. Saved data is unchanged.";
                }
            }
        }
        finally { openingStartupMailboxes = false; }
    }

    async Task ReloadSelectedAsync()
    {
        if (requiredUpdateVersion is not null ||
            subscription is not null && subscription.Current is null)
        {
            ApplyEntitlementState(); ShowSubscription(); return;
        }
        if (selected is null) return;
        if (MessageBox.Show(this, "Reload this mailbox? Finish any unsaved draft first.", "Reload mailbox",
            MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        try
        {
            if (browserExited)
            {
                foreach (var popup in popups.ToArray()) popup.Close();
                foreach (var view in views.Values)
                {
                    viewport.Children.Remove(view);
                    view.Dispose();
                }
                views.Clear();
                failedViews.Clear();
                browserExited = false;
            }
            if (views.TryGetValue(selected.Id, out var existing) && existing.CoreWebView2 is not null)
            {
                existing.Reload();
                failedViews.Remove(selected.Id);
                return;
            }
            await SelectAsync(selected);
        }
        catch
        {
            status.Text = "Recovery could not finish. Close and reopen InboxCabin after finishing any other drafts. Profiles have not been reset.";
        }
    }

    void OpenExternal(string value)
    {
        // Accept only absolute web URLs; documents/folders stay outside browser actions.
        if (!BrowserPolicy.IsWebLink(value)) return;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(value) { UseShellExecute = true }); }
        catch { status.Text = "Windows could not open that link in your default browser."; }
    }

    // Completing a deferral during or after WebView2 teardown, or a second
    // time, can throw. A late completion must never take down the application.
    static void CompleteBrowserDeferral(CoreWebView2Deferral deferral)
    {
        try { deferral.Complete(); }
        catch (InvalidOperationException) { }
        catch (COMException) { }
    }

    void MoveAccount(Guid id, int delta)
    {
        var old = accounts.FindIndex(a => a.Id == id);
        var next = old + delta;
        if (old < 0 || next < 0 || next >= accounts.Count) return;
        var list = accounts.ToList(); (list[old], list[next]) = (list[next], list[old]);
        catalog.CommitLists(accountState, list, accountState.PendingRemoval, selected?.Id); RenderRail();
    }

    void ShowBugReport() => CreateBugReportDialog().ShowDialog();

    Window CreateBugReportDialog()
    {
        var (dialog, panel) = PortableDialog(this, "Report Bug");
        dialog.Width = 580; panel.Margin = new Thickness(28);
        TextBox Field(string label, int maxLength)
        {
            panel.Children.Add(BackupTransferView.Label(label));
            var box = new TextBox { MaxLength = maxLength, Margin = new(0, 4, 0, 12) };
            panel.Children.Add(box);
            return box;
        }
        var email = Field("Your email", 254);
        email.Text = selected?.Email ?? "";
        var subject = Field("Subject", 150);
        var body = Field("What happened?", 4000);
        body.AcceptsReturn = true; body.TextWrapping = TextWrapping.Wrap; body.Height = 170;
        body.VerticalContentAlignment = VerticalAlignment.Top;
        body.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        var warning = BackupTransferView.Label("You can email bugs with screenshots directly to support@helpdesk.example.",
            14, "#506784", false);
        warning.Margin = new Thickness(0, 0, 0, 8);
        panel.Children.Add(warning);
        warning = BackupTransferView.Label("Please do not include passwords or private email contents.",
            12, "#637CAB", false);
        warning.Margin = new Thickness(0, 0, 0, 20);
        panel.Children.Add(warning);
        var send = ShellVisuals.Action("Send", "mail", true);
        send.Height = 44; panel.Children.Add(send);
        var result = BackupTransferView.Label("", 14, "#21633B", false);
        var notice = new Border { Child = result, CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14), Margin = new Thickness(0, 16, 0, 0),
            BorderThickness = new Thickness(1), Visibility = Visibility.Collapsed };
        panel.Children.Add(notice);
        send.Click += new BugReportForm { email = email, subject = subject, body = body, send = send, result = result, notice = notice }.SendReport;
        return dialog;
    }

    void StartCloudAccount()
    {
        try
        {
            cloud = store.Read("cloud-account.v1") is { } raw
                ? JsonSerializer.Deserialize<CloudConnection>(raw) ?? new CloudConnection(true, null, default, null, null, 0, null, null)
                : new CloudConnection(true, null, default, null, null, 0, null, null);
        }
        catch
        {
            cloud = new CloudConnection(false, null, default, null, null, 0, null, null);
            cloudStatus = "Cloud settings could not be loaded. Reconnect without changing your local mailboxes.";
        }
        if (TransferFeatures.Enabled) return;
        cloudTimer.Tick += async (_, _) => await BackupCloudAsync();
        cloudTimer.Start();
    }

    void SaveCloud(CloudConnection next)
    {
        store.Write("cloud-account.v1", JsonSerializer.SerializeToUtf8Bytes(next));
        cloud = next;
    }

    async Task RefreshCloudIdentity()
    {
        var result = await CloudApi<JsonElement>("/api/desktop/account");
        var user = result.GetProperty("user").Deserialize<CloudUser>(CloudJson)!;
        if (cloud.UserId != user.Id) throw new InvalidOperationException("Account mismatch. Reconnect your account.");
        SaveCloud(cloud with { Email = user.Email });
    }

    byte[] CloudPlaintext() => JsonSerializer.SerializeToUtf8Bytes(new CloudSnapshot(1,
        accounts.Select(a => new CloudMailbox(a.Id, a.Name, a.Provider, a.Email, a.CustomName, a.SavePasswords, a.PlaceholderColor,
            store.Read("manual-login:" + a.Id.ToString("N")) is { } login
                ? JsonSerializer.Deserialize<SavedLogin>(login)
                : null)).ToList(),
        preferences with { DownloadFolder = null }));
}
