/*
 * Supplies a fixed entitlement that is always active, for local development, and ignores
 * cancellation.
 */
namespace ZenviTix.Licensing;

public sealed record Entitlement(bool Active, string Edition);

public sealed class DevelopmentEntitlementService : IEntitlementService
{
    public Task<Entitlement> GetAsync(CancellationToken ct) => Task.FromResult(new Entitlement(true, "Local development"));
}
