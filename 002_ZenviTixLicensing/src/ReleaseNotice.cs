/*
 * Immutable release description with product, version, channel, download URL, SHA-256 hash, size
 * and validity window.
 */
namespace ZenviTix.Licensing;

public sealed record ReleaseNotice(string Product, string Version, string Channel, string Url, string Sha256, long Size, DateTimeOffset IssuedAt, DateTimeOffset ExpiresAt, string? MinimumVersion = null);
