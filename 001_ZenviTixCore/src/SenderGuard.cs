namespace ZenviTix.Core;

/// <summary>
/// The last check before a message leaves the machine.
/// A draft that belongs to another account is refused rather than quietly corrected.
/// </summary>
public static class SenderGuard
{
    public static void Validate(ConnectedAccount account, DraftMessage draft)
    {
        if (account.Id != draft.AccountId)
        {
            throw new InvalidOperationException(
                "The draft belongs to a different account. Sending was blocked.");
        }
        if (string.IsNullOrWhiteSpace(draft.To))
        {
            throw new ArgumentException("Enter a recipient.");
        }
        if (draft.Subject.Contains('\r') || draft.Subject.Contains('\n'))
        {
            throw new ArgumentException("The subject must be a single line.");
        }
    }
}
