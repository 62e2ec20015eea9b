/*
 * Immutable records for a cloud user's identity and for a cloud connection, whose defaults
 * describe an enabled connection with no token and revision zero.
 */
namespace ZenviTix.WebShell;

internal sealed record CloudUser(Guid Id, string Email);

internal sealed record CloudConnection(
    bool Enabled = true,
    string? Token = null,
    Guid UserId = default,
    string? Email = null,
    string? RecoveryKey = null,
    int Revision = 0,
    string? LastHash = null,
    DateTimeOffset? LastBackupAt = null)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would print every property, including Token
    /// and RecoveryKey.
    /// </summary>
    public override string ToString() => "[Cloud connection: redacted]";
}
