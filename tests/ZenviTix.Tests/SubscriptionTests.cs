using System.Security.Cryptography;
using System.Text.Json;
using ZenviTix.Infrastructure;
using ZenviTix.Licensing;
using ZenviTix.WebShell;

namespace ZenviTix.Tests;

public class SubscriptionTests
{
    [Fact]
    public async Task NoStoredLeaseGivesNoAccess()
    {
        using var temp = new TempFolder();
        using var client = new SubscriptionClient(temp.Path);
        Assert.True(SubscriptionClient.IsLicensedBuild);
        Assert.False(await client.RefreshAsync(null, false));
        Assert.False(client.HasAccess);
        Assert.Null(client.Current);
        Assert.Null(client.BackupProductKey);
    }

    [Fact]
    public void StoredLeasePastItsEndGivesNoAccess()
    {
        using var temp = new TempFolder();
        using var rsa = RSA.Create(3072);
        var now = DateTimeOffset.UtcNow;
        var lease = new LicenseLease(1, "zenvitix-desktop", "lic-1", Guid.NewGuid(), now.AddDays(-8), now.AddDays(-7), now.AddMinutes(-1));
        var payload = JsonSerializer.SerializeToUtf8Bytes(lease);
        var signed = new SignedLicense(Convert.ToBase64String(payload), Convert.ToBase64String(rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)));
        new ProtectedStore(Path.Combine(temp.Path, "settings")).Write("license.v1", JsonSerializer.SerializeToUtf8Bytes(new { Key = LicenseAuthority.CreateProductKey(), Lease = signed }));
        using var client = new SubscriptionClient(temp.Path, Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()));
        Assert.Null(client.Current);
        Assert.False(client.HasAccess);
        Assert.False(client.HasReferralLicense);
    }

    [Fact]
    public async Task MalformedKeyIsRefusedBeforeAnyRequest()
    {
        using var temp = new TempFolder();
        using var client = new SubscriptionClient(temp.Path);
        Assert.False(await client.RefreshAsync("IDK-not-a-key", true));
        Assert.StartsWith("Enter the licence key", client.Message);
        Assert.False(client.LastVerificationSucceeded);
    }
}
