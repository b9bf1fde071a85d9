/*
 * Declares the contracts between mail adapters and their callers. The factory builds a reader and
 * a sender for a given account. The reader lists folders, pages messages, lists message ids and
 * reads bodies, using the provider's own folder and message ids as opaque strings.
 */
using Garnorix.MailAi.Domain.Mail;

namespace Garnorix.MailAi.Mail;

public interface IMailAdapterFactory
{
    IMailProvider CreateProvider(MailAccount account);

    IMailSender CreateSender(MailAccount account);
}

public interface IMailProvider
{
    Task TestConnectionAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ProviderFolder>> ListFoldersAsync(CancellationToken cancellationToken = default);

    /// <summary>Newest first; pass the page's NextCursor to get the next, older page.</summary>
    Task<ProviderMessagePage> ListMessagesAsync(string providerFolderId, int pageSize, string? cursor,
        CancellationToken cancellationToken = default);

    Task<ProviderMessageIds> ListMessageIdsAsync(string providerFolderId, CancellationToken cancellationToken = default);

    Task<ProviderMessageBody> GetBodyAsync(string providerFolderId, string providerMessageId,
        CancellationToken cancellationToken = default);
}

public interface IMailSender
{
    Task<SendResult> SendAsync(OutgoingMessage message, CancellationToken cancellationToken = default);
}
