/*
 * Holds shared state for the shell window's cloud and backup features. This includes flags for
 * busy operations, a lazily created WebView2 environment, per-window and per-account lookups,
 * cloud connection data, and one HttpClient and JSON options object shared by every cloud request.
 */
namespace ZenviTix.WebShell;

using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using ZenviTix.Infrastructure;
using ZenviTix.Licensing;
using Microsoft.Web.WebView2.Core;

public sealed partial class WebShellWindow
{
    /// <summary>
    /// True while a backup or restore runs; CreatePortableBackup refuses to start while it is set.
    /// </summary>
    private bool portableBusy;
    private Task<CoreWebView2Environment>? environment;
    private readonly HashSet<Guid> failedViews = [];
    private readonly Dictionary<Window, Guid> popupAccounts = [];
    private readonly Dictionary<Guid, string> websiteTitles = [];
    private CloudConnection cloud;
    private bool cloudBusy;
    private string? cloudStatus;
    private readonly System.Windows.Threading.DispatcherTimer cloudTimer;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching.
    /// </summary>
    private static readonly JsonSerializerOptions CloudJson = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Static, so every instance reuses one client; each request is cut off after two minutes.
    /// </summary>
    private static readonly HttpClient CloudHttp = new() { Timeout = TimeSpan.FromMinutes(2) };
    /// <summary>
    /// The first call starts CreateEnvironmentAsync and caches its task, so later callers await
    /// that same task instead of creating another environment.
    /// </summary>
    private Task<CoreWebView2Environment> GetEnvironmentAsync() => environment ??= CreateEnvironmentAsync();
}
