/*
 * Async entitlement lookup contract, plus four possible renewal outcome values.
 */
namespace ZenviTix.Licensing;

public interface IEntitlementService
{
    Task<Entitlement> GetAsync(CancellationToken ct);
}

public enum RenewalStatus { Issued, Unavailable, Denied, CapacityReached }
