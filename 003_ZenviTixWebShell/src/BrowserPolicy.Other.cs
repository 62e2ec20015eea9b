/*
 * Decides which URLs belong to a mailbox. Mail pages must be HTTPS on the default port at one of
 * six fixed hosts, and sign-in pages add a few provider login hosts. These checks gate popups,
 * blob views and clipboard reads. BrowserProbe lets a caller poll an async browser request without
 * overlapping calls, and drops results that arrive after the page source changed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace ZenviTix.WebShell;

public static class BrowserPolicy
{
    // Main-frame history stays inside the account's own mailbox origin.
    public static readonly string[] MailOrigins =
    [
        "https://mail.google.com",
        "https://outlook.cloud.microsoft",
        "https://outlook.office.com",
        "https://outlook.office365.com",
        "https://outlook.live.com",
        "https://mail.yahoo.com"
    ];

    // Only Yahoo's narrow default-HTTPS account selector may become its
    // persistent mailbox. Other provider authentication still returns to Yahoo.
    public static bool KeepYahooPopupInMailbox(string provider, string target)
    {
        var yahoo = provider == "Yahoo" && IsHttps(target) && new Uri(target).IsDefaultPort;
        if (yahoo) { var host = new Uri(target).Host; yahoo = host is "login.yahoo.com" or "mail.yahoo.com"; }
        return yahoo;
    }

    public static string ProfileName(Guid id)
    {
        if (id == Guid.Empty) throw new ArgumentException("An account ID is required.");
        // Gives mail_ followed by the 32 hex digits of the ID without hyphens, one profile name
        // per account.
        return "mail_" + id.ToString("N");
    }

    public static bool IsHttps(string value)
        => Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && uri.UserInfo.Length == 0;

    public static bool IsProvider(string provider)
        => provider is "Google" or "MicrosoftWork" or "MicrosoftPersonal" or "Yahoo" or "Other";

    public static bool IsWebLink(string value)
        => Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http" && uri.UserInfo.Length == 0;

    public static bool ExternalPopup(string opener, string target)
        => IsMail(opener) && IsWebLink(target) && !IsProviderPage(target);

    public static bool IsMail(string value)
        => IsHttps(value) && new Uri(value).IsDefaultPort &&
           ((ReadOnlySpan<string>)["mail.google.com", "outlook.cloud.microsoft", "outlook.office.com", "outlook.office365.com", "outlook.live.com", "mail.yahoo.com"])
               .Contains(new Uri(value).Host);

    // A logged-in provider can open an account-bound Blob primary view.
    public static bool IsAccountBlob(string source, string target)
    {
        if (target?.StartsWith("blob:https://", StringComparison.Ordinal) != true ||
            !IsMail(target[5..])) return false;
        var origin = new Uri(target[5..]).GetLeftPart(UriPartial.Authority);
        var sourceValue = source?.StartsWith("blob:", StringComparison.Ordinal) == true
            ? source[5..] : source;
        return IsMail(sourceValue) && new Uri(sourceValue).GetLeftPart(UriPartial.Authority) == origin;
    }

    // Only the exact nested editor inside its own mailbox may read this PC's
    // clipboard; a page's native "Allow" prompt is not required.
    public static bool AllowMailPaste(string topLevel, string requester)
        => IsMail(topLevel) &&
           IsMail(requester) &&
           new Uri(topLevel).GetLeftPart(UriPartial.Authority) ==
           new Uri(requester).GetLeftPart(UriPartial.Authority);

    // Accounts our provider popup window may use for OAuth and enterprise
    // approval, while everything else remains outside ZenviTix.
    public static bool IsProviderPage(string value)
    {
        if (!IsHttps(value) || !new Uri(value).IsDefaultPort) return false;
        var host = new Uri(value).Host;
        return IsMail(value) ||
               host is "accounts.google.com" or "login.microsoftonline.com"
                    or "login.live.com" or "account.live.com" or "login.yahoo.com";
    }

    /// <summary>
    /// Only a user-initiated, non-redirected popup from a mail page to an HTTP or HTTPS link
    /// outside the provider pages leaves the app.
    /// </summary>
    public static bool OpenExternally(string source, string target, bool userInitiated, bool redirected)
        => userInitiated && !redirected && ExternalPopup(source, target);
}

internal sealed class BrowserProbe
{
    /// <summary>
    /// Only one request is in flight at a time, and source records the page source it was started
    /// for.
    /// </summary>
    private Task<string>? pending; private string? source;
    internal string? Read(string currentSource, Func<Task<string>> request)
    {
        if (pending is null)
        {
            source = currentSource; pending = request();
            // Reads the exception of a faulted request, so it is observed even if no later Read
            // collects it.
            pending.ContinueWith(t => _ = t.Exception, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
        if (!pending.IsCompleted) return null;
        // Clears pending before reading the result, so a faulted request rethrows here and the
        // next call starts a fresh request.
        var finished = pending; pending = null; var value = finished.GetAwaiter().GetResult();
        // A result for a source that changed in the meantime is discarded. The caller gets null,
        // and its next call starts a new request.
        return source == currentSource ? value : null;
    }
}
