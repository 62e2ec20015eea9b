/*
 * Encrypts and decrypts cloud backup bytes with AES-GCM under a 32-byte key parsed from a hex
 * recovery key. The account id goes into the associated data, so a backup opens only for the
 * account that sealed it. Seal returns a version-1 envelope of base64 nonce and base64
 * ciphertext-plus-tag; Open checks the version and sizes, splits off the trailing 16-byte tag and
 * decrypts. Both parse the key on each call and zero it in a finally block.
 */
using System.Security.Cryptography;
using System.Text;

namespace ZenviTix.WebShell;

internal sealed record CloudSnapshot(int Version, List<CloudMailbox> Mailboxes, ShellPreferences Preferences);
internal sealed record CloudMailbox(Guid Id, string Name, string Provider, string Email, string CustomName,
    bool? SavePasswords, int? PlaceholderColor, SavedLogin Login);
internal sealed record CloudRemote(int Revision, CloudEnvelope Envelope);
public sealed record CloudEnvelope(
    [property: System.Text.Json.Serialization.JsonPropertyName("version")] int Version,
    [property: System.Text.Json.Serialization.JsonPropertyName("nonce")] string Nonce,
    [property: System.Text.Json.Serialization.JsonPropertyName("ciphertext")] string Ciphertext);

/// <summary>Authenticated AES-GCM envelope for cloud backups, bound to the account id.</summary>
public static class CloudVaultCrypto
{
    /// <summary>
    /// 32 random bytes as 64 hex characters, the exact length Key accepts.
    /// </summary>
    public static string NewRecoveryKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    static byte[] Key(string recovery)
    {
        // Dashes and spaces are stripped so grouped keys still parse; non-hex characters make
        // FromHexString throw, and any length other than 64 hex digits is rejected.
        var bytes = Convert.FromHexString(recovery.Replace("-", "").Replace(" ", "").Trim());
        return bytes.Length is 32 ? bytes : throw new CryptographicException("A complete recovery key is required.");
    }
    public static CloudEnvelope Seal(byte[] plain, string recovery, Guid account)
    {
        if (plain.Length > 240_000) throw new InvalidDataException("Cloud backup is too large.");
        var key = Key(recovery);
        try
        {
            var nonce = RandomNumberGenerator.GetBytes(12);
            var cipher = new byte[plain.Length];
            var tag = new byte[16];
            using var gcm = new AesGcm(key, 16);
            // The associated data is not stored in the envelope, so Open must rebuild the same
            // string; a different account id makes decryption fail authentication.
            gcm.Encrypt(nonce, plain, cipher, tag, Encoding.UTF8.GetBytes($"InboxCabin/vault/v1/{account:D}"));
            // The ciphertext field holds the encrypted bytes followed by the 16-byte tag.
            return new CloudEnvelope(1, Convert.ToBase64String(nonce), Convert.ToBase64String(cipher.Concat(tag).ToArray()));
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }
    public static byte[] Open(CloudEnvelope envelope, string recovery, Guid account)
    {
        // The cap is on base64 text before decoding: a 240,000-byte backup plus its tag is 240,016
        // bytes, or 320,024 base64 characters, which stays under 350,000.
        if (envelope.Version != 1 || envelope.Ciphertext.Length > 350_000) throw new CryptographicException("Unsupported backup.");
        var key = Key(recovery);
        try
        {
            var nonce = Convert.FromBase64String(envelope.Nonce);
            var combined = Convert.FromBase64String(envelope.Ciphertext);
            // The combined data must at least contain the tag; an empty backup is exactly 16
            // bytes.
            if (nonce.Length != 12 || combined.Length < 16) throw new CryptographicException("Invalid backup.");
            var plain = new byte[combined.Length - 16];
            using var gcm = new AesGcm(key, 16);
            // A tag or associated-data mismatch makes Decrypt throw, so no plaintext is returned.
            gcm.Decrypt(nonce, combined.AsSpan(0, plain.Length), combined.AsSpan(plain.Length),
                plain, Encoding.UTF8.GetBytes($"InboxCabin/vault/v1/{account:D}"));
            return plain;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }
}
