/*
 * Returns a reordered copy with the moving account before or after the target. Unknown ids or a
 * drop onto itself return an unchanged copy.
 */
namespace ZenviTix.WebShell;

/// <summary>Stable-ordering policy for dragging one mailbox tab onto another.</summary>
public static class MailboxOrdering
{
    public static List<WebAccount> Insert(IReadOnlyList<WebAccount> accounts,
        Guid moving, Guid target, bool after)
    {
        var ordered = accounts.ToList();
        var source = ordered.FindIndex(a => a.Id == moving);
        if (source < 0 || moving == target || !ordered.Any(a => a.Id == target)) return ordered;
        var account = ordered[source];
        ordered.RemoveAt(source);
        // The target is looked up after removal. For example, moving A after C in [A,B,C] gives
        // [B,C], C at index 1, insert at 2, result [B,C,A].
        var destination = ordered.FindIndex(a => a.Id == target) + (after ? 1 : 0);
        ordered.Insert(destination, account);
        return ordered;
    }
}
