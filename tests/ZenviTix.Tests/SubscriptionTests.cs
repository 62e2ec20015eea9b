using System.Net;
using System.Net.Http.Json;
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

    static readonly string DeviceKey = DeviceIdentity.Hash("test-computer");
    static readonly RSA Vendor = RSA.Create(3072);
    static readonly string VendorKey = Convert.ToBase64String(Vendor.ExportSubjectPublicKeyInfo());

    static SignedLicense Sign(LicenseLease lease)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(lease);
        return new(Convert.ToBase64String(payload), Convert.ToBase64String(Vendor.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)));
    }

    static LicenseLease Lease(TimeSpan refreshIn, TimeSpan expiresIn, DateTimeOffset? accessEndsAt = null)
    {
        var now = DateTimeOffset.UtcNow;
        return new(1, "zenvitix-desktop", "lic-1", DeviceIdentity.InstallationId(DeviceKey), now.AddDays(-1), now + refreshIn, now + expiresIn, AccessEndsAt: accessEndsAt);
    }

    static void Save(string folder, string key, LicenseLease lease) =>
        new ProtectedStore(Path.Combine(folder, "settings")).Write("license.v1", JsonSerializer.SerializeToUtf8Bytes(new { Key = key, Lease = Sign(lease) }));

    sealed class LicenseServer(Func<string, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<string> Asked { get; } = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Asked.Add(request.RequestUri!.Segments[^1]);
            return Task.FromResult(answer(request.RequestUri.Segments[^1]));
        }
    }

    [Fact]
    public async Task LeasePastItsEndGivesNoAccessWhenTheServerCannotBeReached()
    {
        using var temp = new TempFolder();
        Save(temp.Path, LicenseAuthority.CreateProductKey(), Lease(TimeSpan.FromHours(-1), TimeSpan.FromDays(3), DateTimeOffset.UtcNow.AddMinutes(-1)));
        using var client = new SubscriptionClient(temp.Path, VendorKey, new LicenseServer(_ => throw new HttpRequestException("offline")), DeviceKey);
        Assert.False(await client.RefreshAsync(null, false));
        Assert.Null(client.Current);
        Assert.False(client.HasReferralLicense);
    }

    [Fact]
    public async Task ForcedRefreshAsksTheServerAndARefusedActivationKeepsTheSavedLease()
    {
        using var temp = new TempFolder();
        var savedKey = LicenseAuthority.CreateProductKey();
        Save(temp.Path, savedKey, Lease(TimeSpan.FromHours(12), TimeSpan.FromDays(3)));
        var renewed = Lease(TimeSpan.FromHours(24), TimeSpan.FromDays(7));
        var server = new LicenseServer(action => action == "refresh"
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(Sign(renewed)) }
            : new HttpResponseMessage(HttpStatusCode.Forbidden));
        using var client = new SubscriptionClient(temp.Path, VendorKey, server, DeviceKey);

        Assert.True(await client.RefreshAsync(null, false));
        Assert.Empty(server.Asked);
        Assert.True(await client.RefreshAsync(null, true));
        Assert.Equal(["refresh"], server.Asked);
        Assert.Equal(renewed.ExpiresAt, client.Current!.ExpiresAt);

        Assert.False(await client.RefreshAsync(LicenseAuthority.CreateProductKey(), true));
        Assert.Equal("activate", server.Asked[^1]);
        Assert.NotNull(client.Current);
        using var reopened = new SubscriptionClient(temp.Path, VendorKey, server, DeviceKey);
        Assert.Equal(savedKey, reopened.BackupProductKey);
        Assert.NotNull(reopened.Current);
    }

    [Fact]
    public async Task MalformedKeyIsRefusedBeforeAnyRequest()
    {
        using var temp = new TempFolder();
        using var client = new SubscriptionClient(temp.Path);
        Assert.False(await client.RefreshAsync("IDK-not-a-key", true));
        Assert.StartsWith("Enter the license key", client.Message);
        Assert.False(client.LastVerificationSucceeded);
    }
}
