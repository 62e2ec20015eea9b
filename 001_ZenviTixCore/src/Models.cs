namespace ZenviTix.Core;

/// <summary>
/// A single mailbox connected by the user.
/// </summary>
public sealed record ConnectedAccount(
    Guid Id,
    ProviderKind Provider,
    string ProviderIdentity,
    string Email,
    string DisplayName,
    string Color,
    string? TenantId = null);

public sealed record MailFolder(string Id, string Name);

public sealed record MailSummary(
    string Id,
    string Subject,
    string Sender,
    string Snippet,
    DateTimeOffset Received,
    bool IsRead,
    string? ConversationId = null)
{
    public string DateLabel => Received.ToLocalTime().ToString("MMM d · h:mm tt");
    public string ReadLabel => IsRead ? "" : "●";
}

public sealed record MailMessage(
    MailSummary Summary,
    string Body,
    string ReplyAddress,
    string? InternetMessageId = null);

/// <summary>
/// Caller-composed input for a new message or a reply.
/// </summary>
public sealed record DraftMessage(
    Guid AccountId,
    string To,
    string Subject,
    string Body,
    string? ReplyToMessageId = null,
    string? ConversationId = null,
    string? InternetMessageId = null);

/// <summary>One page of a list plus the token to ask for the next — opaque to callers.</summary>
public sealed record PagedResult<T>(IReadOnlyList<T> Items, string? Cursor);

public sealed class MailException(MailFailure failure, string safeMessage, Exception? inner = null)
    : Exception(safeMessage, inner)
{
    public MailFailure Failure { get; } = failure;
}
