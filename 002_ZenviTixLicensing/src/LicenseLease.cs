/*
 * Describes a lease granted to one device: its issue, refresh and expiry times, plus optional
 * trial, billing-grace, access-end and lifetime details.
 */
namespace ZenviTix.Licensing;

public sealed record LicenseLease(
    int Version,
    string Product,
    string LicenseId,
    Guid DeviceId,
    DateTimeOffset IssuedAt,
    DateTimeOffset RefreshAfter,
    DateTimeOffset ExpiresAt,
    string Kind = "Subscription",
    DateTimeOffset? TrialEndsAt = null,
    DateTimeOffset? BillingGraceUntil = null,
    DateTimeOffset? AccessEndsAt = null,
    bool Lifetime = false);
