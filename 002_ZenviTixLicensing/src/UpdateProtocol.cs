/*
 * Verifies a signed update announcement and returns its ReleaseNotice only if every check passes,
 * and null otherwise. The decoded payload bytes must match an RSA-PSS SHA-256 signature under a
 * key of at least 3072 bits. The same bytes are then parsed as JSON and checked for product,
 * channel, a newer version, size, hash format, time window and a fixed download URL. The listed
 * exception types also yield null.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ZenviTix.Licensing;

public static class UpdateProtocol
{
    public static ReleaseNotice? Verify(SignedLicense signed, string publicKey, Version installed, DateTimeOffset now)
    {
        try
        {
            // Length caps on the Base64 strings run before any decoding or cryptography.
            if (signed == null 
                || signed.Payload.Length > 8192 
                || signed.Signature.Length > 2048) return null;
            using var key = RSA.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            var bytes = Convert.FromBase64String(signed.Payload);
            if (key.KeySize < 3072 
                || !key.VerifyData(bytes, Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) return null;
            var notice = JsonSerializer.Deserialize<ReleaseNotice>(bytes);
            // The advertised version must be strictly newer, so installed 2.1 with advertised 2.1
            // fails. IssuedAt may lead now by up to five minutes, and the lifetime may be at most
            // two days.
            if (notice == null || notice.Product != "zenvitix-desktop" || notice.Channel != "Licensed" || !Version.TryParse(notice.Version, out var advertised) || advertised <= installed || notice.Size <= 0 || notice.Size > 1_073_741_824 || notice.Sha256.Length != 64 || notice.Sha256.Any(c => !Uri.IsHexDigit(c)) || notice.IssuedAt > now.AddMinutes(5) || notice.ExpiresAt <= now || notice.ExpiresAt - notice.IssuedAt > TimeSpan.FromDays(2)) return null;
            if (!Uri.TryCreate(notice.Url, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.Host != "downloads.example" || uri.AbsolutePath != "/download/windows" || uri.Port != 443 || uri.UserInfo != "" || uri.Query != "" || uri.Fragment != "") return null;
            // MinimumVersion is optional, but if given it must parse and must not exceed the
            // advertised version.
            if (notice.MinimumVersion != null && (!Version.TryParse(notice.MinimumVersion, out var minimum) || minimum > advertised || minimum < new Version(0, 0, 0))) return null;
            return notice;
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or JsonException or ArgumentException or NullReferenceException) { return null; }
    }
}
