/*
 * Creates product keys, hashes and format-checks them, and decides whether a device may activate a
 * subscription. Activate checks the subscription, applies the device cap and an optional
 * device-key binding to copies of its lists, and returns an updated record with a time-limited
 * lease. It returns null on any rejection. The caller must store the returned subscription, or the
 * device count and bindings are not kept.
 */
using System.Security.Cryptography;
using System.Text;

namespace ZenviTix.Licensing;

public sealed record DeviceBinding(Guid DeviceId, string DeviceKey);
public sealed record SubscriptionRecord(string LicenseId, string KeyHash, DateTimeOffset PaidThrough, bool Revoked, int DeviceLimit, List<Guid> Devices, List<DeviceBinding>? Bindings = null);
public sealed record LicenseDecision(SubscriptionRecord Subscription, LicenseLease Lease);

public static class LicenseAuthority
{
    public const int MaximumComputers = 10;
    public static string CreateProductKey() => "IDK-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    /// <summary>
    /// The key is trimmed and upper-cased before hashing, so case and surrounding spaces do not
    /// change the hash.
    /// </summary>
    public static string HashKey(string key) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key.Trim().ToUpperInvariant())));
    /// <summary>
    /// 52 is "IDK-" plus 48 hex digits, which is the shape CreateProductKey produces from 24 random
    /// bytes.
    /// </summary>
    public static bool IsKeyFormatValid(string? key) => key is { Length: 52 } && key.StartsWith("IDK-", StringComparison.OrdinalIgnoreCase) && !key.AsSpan(4).ContainsAnyExcept("0123456789abcdefABCDEF");

    public static LicenseDecision? Activate(SubscriptionRecord subscription, Guid device, DateTimeOffset now, string? deviceKey = null)
    {
        if (device == Guid.Empty || subscription.Revoked || subscription.PaidThrough <= now || subscription.DeviceLimit < 1 || subscription.Devices is null)
            return null;
        var devices = subscription.Devices.Distinct().ToList();
        var bindings = subscription.Bindings?.ToList() ?? new List<DeviceBinding>();
        if (deviceKey is not null)
        {
            // A device already bound to a different key is refused.
            if (!TrialAuthority.IsDeviceKeyValid(deviceKey) || bindings.Any(b => b.DeviceId == device && b.DeviceKey != deviceKey))
                return null;
            // If this key was bound to another device, that device is released, so the key moves
            // without using an extra slot.
            var old = bindings.FirstOrDefault(b => b.DeviceKey == deviceKey);
            if (old is not null && old.DeviceId != device)
            {
                devices.Remove(old.DeviceId);
                bindings.Remove(old);
            }
        }
        if (!devices.Contains(device))
        {
            // The cap is the smaller of the two limits, so a DeviceLimit of 25 still allows 10.
            if (devices.Count >= Math.Min(subscription.DeviceLimit, MaximumComputers)) return null;
            devices.Add(device);
        }
        // The lease lasts at most seven days and never outlives the
        // currently paid-through time.
        var earnedEnd = subscription.PaidThrough < now.AddDays(7) ? subscription.PaidThrough : now.AddDays(7);
        // Refresh comes at half the remaining lease, capped at 24 hours: a 7-day lease refreshes
        // after 24 hours, and 10 hours left gives 5.
        var refresh = now + TimeSpan.FromTicks(Math.Min(TimeSpan.FromHours(24).Ticks, (earnedEnd - now).Ticks / 2));
        if (deviceKey is not null && !bindings.Any(b => b.DeviceId == device))
            bindings.Add(new DeviceBinding(device, deviceKey));
        var updated = subscription with { Devices = devices, Bindings = bindings };
        var lease = new LicenseLease(1, "zenvitix-desktop", subscription.LicenseId, device, now, refresh, earnedEnd);
        return new LicenseDecision(updated, lease);
    }
}
