/*
 * Records for a revisioned, expiring manifest listing provider routes with optional minimum app
 * versions.
 */
using System.Runtime.CompilerServices;

namespace ZenviTix.WebShell;

public sealed record ProviderRoute(
    string Id,
    string HomeUrl,
    string? MinimumAppVersion = null);

public sealed record ProviderManifest(
    int Schema,
    long Revision,
    DateTimeOffset ExpiresAt,
    List<ProviderRoute> Providers);
