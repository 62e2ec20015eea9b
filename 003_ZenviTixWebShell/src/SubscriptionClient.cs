using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using ZenviTix.Infrastructure;
using ZenviTix.Licensing;

namespace ZenviTix.WebShell;

/// <summary>
/// The subscription check. The vendor's license server activates a key for this device, or refreshes the
/// lease, and answers with a lease signed by the vendor; only a lease whose signature, product, device and
/// dates hold gives access. A refused refresh of the saved key clears the lease; without a server nothing is granted.
/// </summary>
public sealed class SubscriptionClient : IDisposable
{
    /// <summary>The vendor's public key (RSA 3072, SubjectPublicKeyInfo): leases, update notices and password-manager reset codes.</summary>
    internal const string VendorPublicKey = "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAmUUv6NT9A09vdbv6inBrSEXuVl4SzaOwGBij7cI4famrSvoX340DTmZ644Kyjq49qUvxZDkMYbfyrHMVLvgakcVGdlMWyITMkgjOmnV2wPQziAomW4QVeYu7nkMkI6Ze5zAcMNnF+z03w+3BY7TkaPMpXVALyklLmTsb1DjknsXGNxJIN+Q11Qjic4MFmuVzt2QX3NocyDb4T9ZX0bF5eXEBJ5OAnYCl6bzeBUesG/8sRedz+jsU0xh44HIJI24QPzx/ZtjA3E2GmoMGHIUa0/B9b8qMa5W8i9vuPe5cdB5lIFRhWcZxm3kVBpG2Zo/jFkH8u3hb6qzqu5+uqdGbToaOagMmu+RNI477spKB042PQl/XNNG9HEg1ZQLykOsQmvCOROKnGgt8je/73ZQreoLioxjDZ1wUWPkp8Z+hUBmBVy/3OBrsm9abDxCm07pA7CeWynyywSt6d65zaeIjvx0p9kPVHY+nOO5TujzsfLuZOslCAcMLuN8a4civt8EBAgMBAAE=";
    internal const string Server = "https://zendaza.example/api/desktop/license/";
    const string StoreKey = "license.v1";

    public static bool IsLicensedBuild => true;

    readonly ProtectedStore store;
    readonly string publicKey;
    readonly HttpClient http;
    string? licenseKey;
    string? deviceKey;

    public SubscriptionClient(string dataRoot) : this(dataRoot, VendorPublicKey) { }

    internal SubscriptionClient(string dataRoot, string publicKey, HttpMessageHandler? handler = null, string? deviceKey = null)
    {
        this.publicKey = publicKey;
        this.deviceKey = deviceKey;
        http = new(handler ?? new HttpClientHandler()) { BaseAddress = new Uri(Server), Timeout = TimeSpan.FromSeconds(20) };
        store = new ProtectedStore(Path.Combine(dataRoot, "settings"));
        if (store.Read(StoreKey) is { } saved)
        {
            var state = JsonSerializer.Deserialize<SavedLicense>(saved);
            licenseKey = state?.Key;
            Current = Verify(state?.Lease);
        }
    }

    sealed record SavedLicense(string Key, SignedLicense Lease);

    LicenseLease? lease;
    /// <summary>The verified lease while its access lasts, or null.</summary>
    public LicenseLease? Current { get => lease is { } l && DateTimeOffset.UtcNow < l.ExpiresAt && (l.AccessEndsAt is null || DateTimeOffset.UtcNow < l.AccessEndsAt) ? l : null; private set => lease = value; }
    public string Message { get; private set; } = "";
    public bool LastVerificationSucceeded { get; private set; }

    public bool HasAccess => Current is not null;
    public bool InstallTrialActive => HasAccess && Current!.Kind == "Trial";
    public bool HasReferralLicense => HasAccess && Current!.Kind == "Subscription";
    public string StatusLabel => !HasAccess ? "Activate InboxCabin" : Current!.Lifetime ? "Licensed"
        : Current.Kind == "Trial" ? $"Trial · {Math.Max(0, ((Current.TrialEndsAt ?? Current.ExpiresAt) - DateTimeOffset.UtcNow).Days)} days left" : "Subscription active";
    public string? BackupProductKey => licenseKey;
    public string LicenseKeyDisplay => licenseKey is { Length: > 12 } key ? key[..8] + "…" + key[^4..] : "Not activated";

    public string TransferDeviceKey => deviceKey ??= DeviceIdentity.ReadProductDeviceKey();
    public Guid TransferDeviceId => DeviceIdentity.InstallationId(TransferDeviceKey);

    public bool VerifyPasswordManagerReset(string code, PasswordManagerLock state) =>
        PasswordManagerPolicy.VerifyReset(code, state, publicKey, DateTimeOffset.UtcNow);

    public void AuthorizeReferrals(HttpRequestMessage request)
    {
        request.Headers.Authorization ??= new AuthenticationHeaderValue("License", licenseKey);
        request.Headers.Add("X-Device-Id", TransferDeviceId.ToString());
    }

    /// <summary>Activates <paramref name="key"/> when one is given, else refreshes the saved key's lease when it is due, or at once with <paramref name="force"/>. True when this computer has access afterwards.</summary>
    public async Task<bool> RefreshAsync(string? key = null, bool force = false)
    {
        var activate = key is not null;
        key = activate ? key!.Trim() : licenseKey;
        if (activate && !LicenseAuthority.IsKeyFormatValid(key))
        {
            LastVerificationSucceeded = false;
            Message = "Enter the license key from your purchase email (IDK- and 48 letters or digits).";
            return false;
        }
        if (key is null) { Message = "This computer is not activated."; return false; }
        if (!activate && !force && Current is { } due && DateTimeOffset.UtcNow < due.RefreshAfter) { LastVerificationSucceeded = true; return HasAccess; }
        try
        {
            using var response = await http.PostAsJsonAsync(activate ? "activate" : "refresh",
                new { key, deviceId = TransferDeviceId, deviceKey = TransferDeviceKey });
            if (!response.IsSuccessStatusCode)
            {
                LastVerificationSucceeded = false;
                Message = "The license server refused this key for this computer.";
                if (!activate && (int)response.StatusCode is >= 400 and < 500) { Current = null; store.Delete(StoreKey); }
                return false;
            }
            var signed = await response.Content.ReadFromJsonAsync<SignedLicense>();
            var lease = Verify(signed) ?? throw new InvalidDataException("The license server's answer could not be verified.");
            store.Write(StoreKey, JsonSerializer.SerializeToUtf8Bytes(new SavedLicense(key, signed!)));
            (licenseKey, Current, LastVerificationSucceeded, Message) = (key, lease, true, "");
            return HasAccess;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or InvalidDataException or NotSupportedException)
        {
            LastVerificationSucceeded = false;
            Message = "The license could not be verified. Check the internet connection, then try again.";
            return activate ? false : HasAccess;
        }
    }

    public async Task ReportActivityAsync()
    {
        if (!HasAccess) return;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "activity") { Content = JsonContent.Create(new { deviceId = TransferDeviceId }) };
            AuthorizeReferrals(request);
            using var _ = await http.SendAsync(request);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { }
    }

    // A lease counts only when the vendor signed it, for this product and this computer, and it has not ended.
    LicenseLease? Verify(SignedLicense? signed)
    {
        try
        {
            if (signed is null) return null;
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            var payload = Convert.FromBase64String(signed.Payload);
            if (rsa.KeySize < 3072 || !rsa.VerifyData(payload, Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) return null;
            var lease = JsonSerializer.Deserialize<LicenseLease>(payload);
            return lease is { Product: "zenvitix-desktop" } && lease.ExpiresAt > DateTimeOffset.UtcNow && lease.DeviceId == TransferDeviceId ? lease : null;
        }
        catch (Exception e) when (e is CryptographicException or FormatException or JsonException or InvalidDataException or PlatformNotSupportedException) { return null; }
    }

    public void Dispose() => http.Dispose();
}
