/*
 * Guards the password manager with a per-user, per-device lock. Create stores a random nonce, a
 * salt and a PBKDF2-SHA256 hash. Check recomputes the hash for a password and compares it.
 * VerifyReset accepts an RSA-PSS signed reset code only when it is bound to that user, device and
 * nonce and falls within a ten-minute window.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ZenviTix.WebShell;

public sealed record PasswordManagerLock(Guid UserId,Guid DeviceId,string Nonce,string Salt,string Hash)
{
    /// <summary>
    /// The record's generated ToString would print the salt, hash and nonce, so it is replaced.
    /// </summary>
    public override string ToString()=>"[Password manager lock: redacted]";
}
public static class PasswordManagerPolicy
{
    public static PasswordManagerLock Create(Guid user,Guid device,string password)
    {
        if(user==Guid.Empty||device==Guid.Empty||password.Length is<10 or>256)throw new ArgumentException("Use 10–256 characters.");
        var salt=RandomNumberGenerator.GetBytes(16);
        // The nonce is 32 random bytes as 64 hex characters. Salt and hash are Base64, and the
        // hash is 32 bytes from 600,000 iterations.
        return new(user,device,Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),Convert.ToBase64String(salt),
            Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password,salt,600_000,HashAlgorithmName.SHA256,32)));
    }
    public static bool Check(PasswordManagerLock state,string password)
    {
        if(password.Length is <1 or>256)return false;
        // Must use the same salt handling, iteration count and hash as Create, or correct
        // passwords fail. The fixed-time compare avoids leaking the match length through timing.
        var actual=Rfc2898DeriveBytes.Pbkdf2(password,Convert.FromBase64String(state.Salt),600_000,HashAlgorithmName.SHA256,32);
        try{return CryptographicOperations.FixedTimeEquals(actual,Convert.FromBase64String(state.Hash));}
        finally{CryptographicOperations.ZeroMemory(actual);}
    }
    /// <summary>
    /// The code is Base64 of JSON holding Base64 "payload" and "signature" fields, and the
    /// signature covers the raw payload bytes. Every field must be present and correct, or the
    /// caught exception returns false.
    /// </summary>
    public static bool VerifyReset(string code,PasswordManagerLock state,string publicKey,DateTimeOffset now)
    {
        try
        {
            if(code.Length>8192)return false;
            using var document=JsonDocument.Parse(Convert.FromBase64String(code.Trim()));
            var payload=Convert.FromBase64String(document.RootElement.GetProperty("payload").GetString()!);
            var signature=Convert.FromBase64String(document.RootElement.GetProperty("signature").GetString()!);
            using var rsa=RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey),out _);
            if(!rsa.VerifyData(payload,signature,HashAlgorithmName.SHA256,RSASignaturePadding.Pss))return false;
            using var envelope=JsonDocument.Parse(payload);
            var root=envelope.RootElement;
            var issued=root.GetProperty("issuedAt").GetInt64();
            var expires=root.GetProperty("expiresAt").GetInt64();
            var present=now.ToUnixTimeMilliseconds();
            // The window must be exactly 600,000 ms. With present = 1,000,000, issuedAt may range
            // from 400,000 to 1,060,000 and expiresAt must exceed 1,000,000.
            return root.GetProperty("purpose").GetString()=="inboxcabin-password-manager-reset-v1"
                &&root.GetProperty("userId").GetGuid()==state.UserId
                &&root.GetProperty("deviceId").GetGuid()==state.DeviceId
                &&root.GetProperty("nonce").GetString()==state.Nonce
                &&issued<=present+60_000&&expires>present&&expires-issued==600_000&&issued>=present-600_000;
        }
        catch{return false;}
    }
}
