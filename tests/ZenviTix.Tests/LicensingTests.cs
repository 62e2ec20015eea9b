using System.Security.Cryptography;
using System.Text.Json;
using ZenviTix.Licensing;

namespace ZenviTix.Tests;

public class LicenseAuthorityTests
{
    static readonly DateTimeOffset Now = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);
    static SubscriptionRecord Record(int limit = 2, bool revoked = false, DateTimeOffset? paid = null, List<Guid>? devices = null, List<DeviceBinding>? bindings = null) =>
        new("lic-1", "hash", paid ?? Now.AddDays(30), revoked, limit, devices ?? [], bindings);
    static string DeviceKey(char c) => new(c, 64);

    [Fact]
    public void FirstDeviceGetsLeaseOfAtMostSevenDays()
    {
        var device = Guid.NewGuid();
        var decision = LicenseAuthority.Activate(Record(), device, Now);
        Assert.NotNull(decision);
        Assert.Equal([device], decision.Subscription.Devices);
        Assert.Equal(Now.AddDays(7), decision.Lease.ExpiresAt);
        Assert.Equal(Now.AddHours(24), decision.Lease.RefreshAfter);
        Assert.Equal(device, decision.Lease.DeviceId);
    }

    [Fact]
    public void LeaseNeverOutlivesPaidThrough()
    {
        var decision = LicenseAuthority.Activate(Record(paid: Now.AddDays(2)), Guid.NewGuid(), Now)!;
        Assert.Equal(Now.AddDays(2), decision.Lease.ExpiresAt);
    }

    [Fact]
    public void RefusesPastDeviceLimitRevokedAndLapsed()
    {
        var known = Guid.NewGuid();
        Assert.Null(LicenseAuthority.Activate(Record(limit: 1, devices: [known]), Guid.NewGuid(), Now));
        Assert.NotNull(LicenseAuthority.Activate(Record(limit: 1, devices: [known]), known, Now));
        Assert.Null(LicenseAuthority.Activate(Record(revoked: true), known, Now));
        Assert.Null(LicenseAuthority.Activate(Record(paid: Now), known, Now));
        Assert.Null(LicenseAuthority.Activate(Record(), Guid.Empty, Now));
    }

    [Fact]
    public void DeviceKeyMovesToNewDeviceIdAndBadKeysAreRefused()
    {
        Guid oldId = Guid.NewGuid(), newId = Guid.NewGuid();
        var record = Record(limit: 1, devices: [oldId], bindings: [new DeviceBinding(oldId, DeviceKey('a'))]);
        var moved = LicenseAuthority.Activate(record, newId, Now, DeviceKey('a'))!;
        Assert.Equal([newId], moved.Subscription.Devices);
        Assert.Equal(new DeviceBinding(newId, DeviceKey('a')), Assert.Single(moved.Subscription.Bindings!));
        Assert.Null(LicenseAuthority.Activate(record, oldId, Now, DeviceKey('b')));
        Assert.Null(LicenseAuthority.Activate(Record(), newId, Now, "not-a-key"));
    }

    [Fact]
    public void KeyFormatNeedsPrefixAndFortyEightHexDigits()
    {
        Assert.True(LicenseAuthority.IsKeyFormatValid(LicenseAuthority.CreateProductKey()));
        Assert.False(LicenseAuthority.IsKeyFormatValid("IDK-" + new string('G', 48)));
        Assert.False(LicenseAuthority.IsKeyFormatValid("IDK-" + new string('A', 47)));
        Assert.False(LicenseAuthority.IsKeyFormatValid(null));
    }
}

public class UpdateProtocolTests
{
    static readonly DateTimeOffset Now = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);
    static readonly RSA Key = RSA.Create(3072);
    static readonly string PublicKey = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo());

    static ReleaseNotice Notice(string version = "2.0.0", string url = "https://downloads.example/download/windows", DateTimeOffset? expires = null) =>
        new("zenvitix-desktop", version, "Licensed", url, new string('a', 64), 1000, Now.AddHours(-1), expires ?? Now.AddDays(1));

    static SignedLicense Sign(ReleaseNotice notice, RSA? key = null)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(notice);
        return new(Convert.ToBase64String(bytes), Convert.ToBase64String((key ?? Key).SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)));
    }

    [Fact]
    public void AcceptsGoodNewerNotice() =>
        Assert.Equal("2.0.0", UpdateProtocol.Verify(Sign(Notice()), PublicKey, new Version(1, 0, 0), Now)?.Version);

    [Fact]
    public void RefusesBadSignatureWrongHostExpiredAndNotNewer()
    {
        using var other = RSA.Create(3072);
        Assert.Null(UpdateProtocol.Verify(Sign(Notice(), other), PublicKey, new Version(1, 0, 0), Now));
        Assert.Null(UpdateProtocol.Verify(Sign(Notice(url: "https://evil.example/download/windows")), PublicKey, new Version(1, 0, 0), Now));
        Assert.Null(UpdateProtocol.Verify(Sign(Notice(expires: Now.AddMinutes(-1))), PublicKey, new Version(1, 0, 0), Now));
        Assert.Null(UpdateProtocol.Verify(Sign(Notice()), PublicKey, new Version(2, 0, 0), Now));
    }
}
