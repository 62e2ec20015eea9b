// Stand-in for Windows DPAPI (package System.Security.Cryptography.ProtectedData), which cannot run on
// the Linux build machines. Only the two calls the program makes. Data is really encrypted: AES-GCM under
// a random 256-bit key kept in a file of the current user's profile, with the entropy as associated data.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    static readonly object gate = new();

    static byte[] UserKey()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.Create), ".dpapi-standin.key");
        lock (gate)
        {
            if (!File.Exists(path)) File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(32));
            return File.ReadAllBytes(path);
        }
    }

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var output = new byte[12 + 16 + userData.Length];
        using var aes = new AesGcm(UserKey(), 16);
        aes.Encrypt(nonce, userData, output.AsSpan(28), output.AsSpan(12, 16), optionalEntropy);
        nonce.CopyTo(output, 0);
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 28) throw new CryptographicException("The data is invalid.");
        var plain = new byte[encryptedData.Length - 28];
        using var aes = new AesGcm(UserKey(), 16);
        aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), plain, optionalEntropy);
        return plain;
    }
}
