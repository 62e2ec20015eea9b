/*
 * Encrypts a backup into one self-describing byte array and reverses it. The key comes from the
 * passphrase through PBKDF2-SHA256 and a random per-file salt. Seal writes a fixed header, then
 * the AES-GCM ciphertext, then a 16-byte tag. The header is fed to GCM as associated data, so it
 * cannot be altered without Open failing. Open checks the header before running the expensive key
 * derivation.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;

namespace ZenviTix.WebShell;

public static class OfflineBackupCrypto
{
    /// <summary>
    /// Equals 25,165,824 bytes, and OfflineSetupPayload.Read uses the same limit.
    /// </summary>
    public const int MaxPayload=24*1024*1024;
    /// <summary>
    /// Header layout is magic (4) + two version bytes (2) + iterations (4) + salt (16) + nonce (12)
    /// + plaintext length (4) = 42 bytes.
    /// </summary>
    const int HeaderLength=42;
    const int Iterations=600_000;

    /// <summary>
    /// Needs 20–1024 characters with at least 8 distinct ones, so a 20-character run of one letter
    /// fails.
    /// </summary>
    public static bool StrongPassphrase(string value)
    {
        int length=value.Length;
        return length>=20&&length<=1024&&value.Distinct().Count()>=8;
    }
    public static byte[] Seal(byte[] plain,string passphrase)
    {
        if(!StrongPassphrase(passphrase))throw new ArgumentException("Use at least 20 characters, ideally five unrelated words.");
        if(plain.Length<1||plain.Length>MaxPayload)throw new InvalidDataException("Backup is too large.");
        // Each file is 16 bytes larger than header plus plaintext; for example, 100 bytes of
        // plaintext gives 42 + 100 + 16 = 158.
        var file=new byte[HeaderLength+plain.Length+16];
        "ICBK"u8.CopyTo(file);
        file[4]=1;file[5]=1;
        BinaryPrimitives.WriteInt32BigEndian(file.AsSpan(6),Iterations);
        // A fresh salt per file means the same passphrase yields a different key for every backup.
        RandomNumberGenerator.Fill(file.AsSpan(10,16));
        RandomNumberGenerator.Fill(file.AsSpan(26,12));
        BinaryPrimitives.WriteInt32BigEndian(file.AsSpan(38),plain.Length);
        var key=Rfc2898DeriveBytes.Pbkdf2(passphrase.AsSpan(),file.AsSpan(10,16),Iterations,HashAlgorithmName.SHA256,32);
        try
        {
            using var gcm=new AesGcm(key,16);
            // Ciphertext is written in place right after the header and the tag goes in the last
            // 16 bytes. The whole header is passed as associated data.
            gcm.Encrypt(file.AsSpan(26,12),plain,file.AsSpan(HeaderLength,plain.Length),
                file.AsSpan(HeaderLength+plain.Length,16),file.AsSpan(0,HeaderLength));
            return file;
        }
        finally{CryptographicOperations.ZeroMemory(key);}
    }
    public static byte[] Open(byte[] file,string passphrase)
    {
        // The smallest accepted file is 42 + 1 + 16 = 59 bytes. The stored length must agree with
        // the actual size, and a differing iteration count is refused rather than honoured.
        if(file.Length<HeaderLength+17||file.Length>HeaderLength+MaxPayload+16||
            !file.AsSpan(0,4).SequenceEqual("ICBK"u8)||file[4]!=1||file[5]!=1||
            BinaryPrimitives.ReadInt32BigEndian(file.AsSpan(6))!=Iterations||
            BinaryPrimitives.ReadInt32BigEndian(file.AsSpan(38))!=file.Length-HeaderLength-16||
            passphrase.Length>1024)
            throw new InvalidDataException("Unsupported or damaged backup file.");
        var plain=new byte[file.Length-HeaderLength-16];
        // The salt read back from the header must reproduce the key from Seal; otherwise Decrypt
        // fails.
        var key=Rfc2898DeriveBytes.Pbkdf2(passphrase.AsSpan(),file.AsSpan(10,16),Iterations,HashAlgorithmName.SHA256,32);
        try
        {
            using var gcm=new AesGcm(key,16);
            // A wrong passphrase or any changed byte makes Decrypt throw. The catch zeroes the
            // partly filled plaintext and then rethrows.
            gcm.Decrypt(file.AsSpan(26,12),file.AsSpan(HeaderLength,plain.Length),
                file.AsSpan(HeaderLength+plain.Length,16),plain,file.AsSpan(0,HeaderLength));
            return plain;
        }
        catch{CryptographicOperations.ZeroMemory(plain);throw;}
        finally{CryptographicOperations.ZeroMemory(key);}
    }
}
