/*
 * Defines the contract a mail backend implements. ConnectAsync yields a ConnectedAccount, and
 * every other operation takes that account, so a caller connects or restores a session first and
 * then passes the same account to the folder, message, send and disconnect calls.
 */
namespace ZenviTix.Core;

public interface IMailProvider
{
    ProviderKind Kind { get; }

    Task<ConnectedAccount> ConnectAsync(CancellationToken ct);

    Task ReconnectAsync(ConnectedAccount account, CancellationToken ct);

    Task<bool> TryRestoreSessionAsync(ConnectedAccount account, CancellationToken ct);

    Task<IReadOnlyList<MailFolder>> GetFoldersAsync(ConnectedAccount account, CancellationToken ct);

    /// <summary>
    /// Query and cursor may be null; folderId picks the folder whose messages are paged.
    /// </summary>
    Task<PagedResult<MailSummary>> ListMessagesAsync(
        ConnectedAccount account, string folderId, string? query, string? cursor, CancellationToken ct);

    Task<MailMessage> GetMessageAsync(ConnectedAccount account, string messageId, CancellationToken ct);

    Task SendAsync(ConnectedAccount account, DraftMessage draft, CancellationToken ct);

    Task SetReadAsync(ConnectedAccount account, string messageId, bool isRead, CancellationToken ct);

    Task MoveToTrashAsync(ConnectedAccount account, string messageId, CancellationToken ct);

    Task DisconnectAsync(ConnectedAccount account, CancellationToken ct);
}
