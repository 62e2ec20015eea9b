using System.Security.Cryptography;
using System.Text;

namespace ZenviTix.WebShell;

/// <summary>The transfer API's reply (<c>/api/desktop/transfer/{action}</c>), read with the window's web JSON options.</summary>
public sealed record TransferDescriptor(
    string Id,
    string Account,
    string SourceDevice,
    string? DestinationDevice,
    string? DestinationKey,
    bool Guest,
    long ExpiresAt,
    string? Code,
    string Status);

/// <summary>
/// The receiving computer's one-time key pair (ECDH P-256). The sender seals the setup to the receiver's
/// public key with a key pair of its own; the sealed bytes are its public key, then an AES-GCM nonce, tag and
/// ciphertext, bound to the transfer's id.
/// </summary>
public sealed class TransferKeys : IDisposable
{
    readonly ECDiffieHellman key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

    public string PublicKey => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

    public static byte[] Seal(TransferDescriptor destination, byte[] plain)
    {
        using var sender = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        using var receiver = ECDiffieHellman.Create();
        receiver.ImportSubjectPublicKeyInfo(Convert.FromBase64String(destination.DestinationKey ?? throw new CryptographicException("The other computer has not joined.")), out _);
        var senderKey = sender.ExportSubjectPublicKeyInfo();
        var secret = Secret(sender, receiver.PublicKey);
        try
        {
            var output = new byte[2 + senderKey.Length + 12 + 16 + plain.Length];
            output[0] = (byte)(senderKey.Length >> 8); output[1] = (byte)senderKey.Length;
            senderKey.CopyTo(output, 2);
            var at = 2 + senderKey.Length;
            RandomNumberGenerator.Fill(output.AsSpan(at, 12));
            using var gcm = new AesGcm(secret, 16);
            gcm.Encrypt(output.AsSpan(at, 12), plain, output.AsSpan(at + 28), output.AsSpan(at + 12, 16), Bound(destination));
            return output;
        }
        finally { CryptographicOperations.ZeroMemory(secret); }
    }

    public byte[] Open(TransferDescriptor descriptor, byte[] sealedSetup)
    {
        if (descriptor.DestinationKey != PublicKey || sealedSetup.Length < 2) throw new CryptographicException("This transfer was not sealed for this computer.");
        var length = sealedSetup[0] << 8 | sealedSetup[1];
        var at = 2 + length;
        if (sealedSetup.Length < at + 28) throw new CryptographicException("The transfer is damaged.");
        using var sender = ECDiffieHellman.Create();
        sender.ImportSubjectPublicKeyInfo(sealedSetup.AsSpan(2, length), out _);
        var secret = Secret(key, sender.PublicKey);
        var plain = new byte[sealedSetup.Length - at - 28];
        try
        {
            using var gcm = new AesGcm(secret, 16);
            gcm.Decrypt(sealedSetup.AsSpan(at, 12), sealedSetup.AsSpan(at + 28), sealedSetup.AsSpan(at + 12, 16), plain, Bound(descriptor));
            return plain;
        }
        catch { CryptographicOperations.ZeroMemory(plain); throw; }
        finally { CryptographicOperations.ZeroMemory(secret); }
    }

    static byte[] Secret(ECDiffieHellman own, ECDiffieHellmanPublicKey other) =>
        own.DeriveKeyFromHash(other, HashAlgorithmName.SHA256, null, Encoding.UTF8.GetBytes("InboxCabin/transfer/v1"));

    static byte[] Bound(TransferDescriptor transfer) => Encoding.UTF8.GetBytes("InboxCabin/transfer/v1/" + transfer.Id);

    public void Dispose() => key.Dispose();
}

public static class TransferPolling
{
    /// <summary>Polls until the transfer reaches <paramref name="target"/>; a status outside <paramref name="waitWhile"/> ends it.</summary>
    public static async Task<TransferDescriptor> WaitAsync(TransferDescriptor state, string[] waitWhile, string target,
        Func<Task<TransferDescriptor>> poll, CancellationToken stop, Action<string>? progress = null)
    {
        while (state.Status != target)
        {
            if (!waitWhile.Contains(state.Status))
                throw new InvalidOperationException("The transfer was stopped on the other computer. Generate a new code to try again.");
            await Task.Delay(TimeSpan.FromSeconds(2), stop);
            state = await poll();
            progress?.Invoke(state.Status);
        }
        return state;
    }
}

/// <summary>Compose links that open a draft with a transfer code in the provider's own webmail.</summary>
public static class TransferEmail
{
    public static string? ComposeUrl(string provider, string code)
    {
        var subject = Uri.EscapeDataString("Your InboxCabin transfer code");
        var body = Uri.EscapeDataString("Transfer code: " + code + "\nIt expires in 20 minutes and works once. Keep InboxCabin open on the old computer until the transfer completes.");
        return provider switch
        {
            "Google" => $"https://mail.google.com/mail/?view=cm&fs=1&su={subject}&body={body}",
            "MicrosoftWork" => $"https://outlook.office.com/mail/deeplink/compose?subject={subject}&body={body}",
            "MicrosoftPersonal" => $"https://outlook.live.com/mail/0/deeplink/compose?subject={subject}&body={body}",
            "Yahoo" => $"https://compose.mail.yahoo.com/?subject={subject}&body={body}",
            _ => null
        };
    }
}

internal struct UpdateState { public Version installed; }
internal struct StateUpdate { public bool startup; }
