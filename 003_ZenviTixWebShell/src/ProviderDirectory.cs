/*
 * Keeps a table of webmail home addresses per mail provider, checks user-entered addresses against
 * strict public-HTTPS rules, and picks the home and login addresses for an account. A signed-off
 * provider manifest, fetched as at most 32768 bytes of JSON, can replace table entries through
 * Apply. Apply checks every entry before changing anything, so a manifest is applied whole or not
 * at all. Revision and UpdateRequired record what the last accepted manifest did.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZenviTix.WebShell;

public sealed class ProviderDirectory {
    /// <summary>
    /// Apply can overwrite these entries, so Home can return manifest values rather than these
    /// defaults.
    /// </summary>
    private readonly Dictionary<string, string> homes = new() {
        ["Google"] = "https://mail.google.com/",
        ["MicrosoftWork"] = "https://outlook.office.com/mail/",
        ["MicrosoftPersonal"] = "https://outlook.live.com/mail/",
        ["Yahoo"] = "https://mail.yahoo.com/",
    ["Zoho"] = "https://mail.zoho.com/zm/",
        ["GoDaddyTitan"] = "https://email.godaddy.com/"
    };
    public long Revision { get; private set; }
    public bool UpdateRequired { get; private set; }
    /// <summary>
    /// For "Other", an account with a RouteId uses that route's table entry, and one without uses
    /// its own WebmailUrl. An id missing from the table throws KeyNotFoundException.
    /// </summary>
    string ResolveHome(WebAccount account) => account.Provider == "Other"
     ? !ValidOther(account.WebmailUrl, account.LoginOrigin) ? throw new InvalidDataException("Invalid webmail address.")
         : account.RouteId == null ? account.WebmailUrl! : homes[account.RouteId]
     : homes[account.Provider];
    public string Home(WebAccount account) => (account, ResolveHome(account)) is (
     {
      Provider: "Other", RouteId: "Zoho", LoginOrigin: "https://accounts.zoho.com"
     }, "https://mail.zoho.com/")
     ? "https://mail.zoho.com/zm/"
     : ResolveHome(account);
    public static bool PublicHttps(string? value) => value is { Length: <= 2048 }
     && Uri.TryCreate(value, UriKind.Absolute, out var u)
     && u is { Scheme: "https", IsDefaultPort: true, UserInfo.Length: 0, Query.Length: 0, Fragment.Length: 0, HostNameType: UriHostNameType.Dns } && u.Host.Contains('.') && !u.IsLoopback
         && !u.Host.EndsWith(".local", StringComparison.OrdinalIgnoreCase) && !u.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)
         && !u.Host.EndsWith(".internal", StringComparison.OrdinalIgnoreCase) && !IPAddress.TryParse(u.Host, out _);
    public static bool ValidOther(string? home, string? origin) => PublicHttps(home) && PublicHttps(origin) && new Uri(origin!).GetLeftPart(UriPartial.Authority) == origin;
    public static bool ValidAccount(WebAccount a) => BrowserPolicy.IsProvider(a.Provider) && (a.Provider != "Other" || (ValidOther(a.WebmailUrl, a.LoginOrigin)
        && (a.RouteId == null || (a.RouteId is "Zoho" or "GoDaddyTitan") && Hosts[a.RouteId].Contains(new Uri(a.WebmailUrl!).Host))));
    /// <summary>
    /// These keys are also the only ids a manifest may name, and their count caps its size.
    /// </summary>
    static readonly Dictionary<string, string[]> Hosts = new() {
        ["Google"] = new[] { "mail.google.com" },
        ["MicrosoftWork"] = new[]{"outlook.office.com","outlook.cloud.microsoft"},
        ["MicrosoftPersonal"] = new[] { "outlook.live.com" },
        ["Yahoo"] = new[] { "mail.yahoo.com", "login.yahoo.com" },
    ["Zoho"] = new[] { "mail.zoho.com", "www.zoho.com" },
        ["GoDaddyTitan"] = new[] { "email.godaddy.com" }
    };
    /// <summary>
    /// Zoho and GoDaddyTitan as direct providers reach the default arm and throw.
    /// </summary>
    public static string LoginFor(WebAccount a) => a.Provider switch {
        "Google" => "https://accounts.google.com",
        "Yahoo" => "https://login.yahoo.com",
        "MicrosoftPersonal" => "https://login.live.com",
        "MicrosoftWork" => "https://login.microsoftonline.com",
        "Other" when ValidOther(a.WebmailUrl, a.LoginOrigin) => a.LoginOrigin!,
        _ => throw new InvalidDataException("Unknown provider.")
    };
    public bool Apply(ProviderManifest m, DateTimeOffset now, System.Version appVersion) {
        // The revision must increase, and the expiry must fall within the next 32 days.
        if (m.Schema != 1 || m.Revision <= Revision || m.ExpiresAt <= now || m.ExpiresAt > now.AddDays(32) || m.Providers == null || m.Providers.Count > Hosts.Count
            || m.Providers.Any(p => p == null) || m.Providers.Select(p => p.Id).Distinct().Count() != m.Providers.Count) return false;
        foreach (var p in m.Providers)if (!Hosts.TryGetValue(p.Id, out var hosts) || !PublicHttps(p.HomeUrl) || !hosts.Contains(new Uri(p.HomeUrl).Host)
         || p.MinimumAppVersion != null && !System.Version.TryParse(p.MinimumAppVersion, out _)) return false;
        // A provider needing a newer app keeps its old home and sets UpdateRequired, which nothing
        // here clears.
        foreach (var p in m.Providers)if (p.MinimumAppVersion != null && System.Version.Parse(p.MinimumAppVersion) > appVersion) UpdateRequired = true; else homes[p.Id] = p.HomeUrl;
        Revision = m.Revision; return true;
    }
    public static async Task<ProviderManifest?> FetchAsync(Uri endpoint) {
        // Redirects are off, so the response can only come from this host.
        if (!PublicHttps(endpoint.AbsoluteUri) || endpoint.Host != "zendaza.example") return null;
        var handler = new HttpClientHandler { AllowAutoRedirect = false };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) };
        using var response = await http.GetAsync(endpoint, HttpCompletionOption.ResponseHeadersRead);
        // A missing Content-Length makes the comparison false, so the read loop enforces the
        // limit.
        if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > 32768) return null;
        using var stream = await response.Content.ReadAsStreamAsync();
        using var output = new MemoryStream(); var buffer = new byte[4096]; int n;
        while ((n = await stream.ReadAsync(buffer)) > 0) { if (output.Length + n > 32768) return null; output.Write(buffer, 0, n); }
        return JsonSerializer.Deserialize<ProviderManifest>(output.ToArray(), new JsonSerializerOptions { MaxDepth = 8 });
    }
}
