namespace ZenviTix.WebShell;

public static class BrowserPolicy
{
    public static readonly string[] MailOrigins = ["https://mail.google.com", "https://outlook.cloud.microsoft", "https://outlook.office.com", "https://outlook.office365.com", "https://outlook.live.com", "https://mail.yahoo.com"];
    public static bool KeepYahooPopupInMailbox(string provider, string target) =>
        provider == "Yahoo" && IsHttps(target) && new Uri(target).IsDefaultPort && new Uri(target).Host is "login.yahoo.com" or "mail.yahoo.com";
    public static string ProfileName(Guid id)
    {
        if (id == Guid.Empty) throw new ArgumentException("An account ID is required.");
        return "mail_" + id.ToString("N");
    }
    public static bool IsHttps(string? value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && uri.UserInfo.Length == 0;
    public static bool IsProvider(string provider) => provider is "Google" or "MicrosoftWork" or "MicrosoftPersonal" or "Yahoo" or "Other";

    // An ordinary credential-free http or https address.
    public static bool IsWebLink(string? value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) &&
        uri.UserInfo.Length == 0;

    // Only a mail page may open an external popup, and only to a credential-free
    // web page that is not itself a provider page.
    public static bool ExternalPopup(string? opener, string? target) =>
        IsMail(opener) &&
        IsWebLink(target) &&
        !IsProviderPage(target);
    public static bool IsMail(string? value) => IsHttps(value) && new Uri(value!).IsDefaultPort &&
        new Uri(value!).Host is "mail.google.com" or "outlook.cloud.microsoft" or "outlook.office.com" or "outlook.office365.com" or "outlook.live.com" or "mail.yahoo.com";

    // A blob created by a mail page, opened from that same mail origin, is not
    // an external link.
    public static bool IsAccountBlob(string? source, string? target)
    {
        if (target is null || !target.StartsWith("blob:https://", StringComparison.Ordinal) || !IsMail(target[5..])) return false;
        var host = new Uri(target[5..]).GetLeftPart(UriPartial.Authority);
        var sourceUri = source?.StartsWith("blob:", StringComparison.Ordinal) == true ? source[5..] : source;
        return IsMail(sourceUri) && new Uri(sourceUri!).GetLeftPart(UriPartial.Authority) == host;
    }

    // Paste is allowed only when the requester is the same mail origin as the
    // top-level page.
    public static bool AllowMailPaste(string? topLevel, string? requester) =>
        IsMail(topLevel) && IsMail(requester) && new Uri(topLevel!).GetLeftPart(UriPartial.Authority) == new Uri(requester!).GetLeftPart(UriPartial.Authority);

    /// <summary>True for a provider's sign-in page (Google, Microsoft, Yahoo)
    /// or a mail page, served over https on the default port.</summary>
    public static bool IsProviderPage(string? value) =>
        IsHttps(value) &&
        new Uri(value!).IsDefaultPort &&
        (new Uri(value!).Host is "accounts.google.com" or "login.microsoftonline.com" or "login.live.com" or "account.live.com" or "login.yahoo.com" || IsMail(value));

    public static bool OpenExternally(string? source, string? target, bool userInitiated, bool redirected) =>
        userInitiated && !redirected && ExternalPopup(source, target);
}
