using System.Collections.Concurrent;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Mail;
using Garnorix.MailAi.Domain.Security;
using Garnorix.MailAi.Mail.Mock;

namespace Garnorix.MailAi.Mail;

/// <summary>
/// Resolves the concrete provider/sender for an account. IMAP accounts use the IMAP/SMTP
/// adapters; Mock accounts use in-memory fakes, with one sender per account whose outbox
/// can be inspected. Any other protocol fails with NotSupportedException.
/// </summary>
public sealed class MailAdapterFactory : IMailAdapterFactory
{
    private readonly ISecretStore _secrets;
    /// <summary>
    /// One sender is kept per account id so its outbox survives repeated CreateSender calls;
    /// providers are created fresh on every call.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, MockMailSender> _mockSenders = new();

    public MailAdapterFactory(ISecretStore secrets)
    {
        _secrets = secrets;
    }

    public IMailProvider CreateProvider(MailAccount account)
    {
        return account.Provider switch
        {
            MailProviderKind.Mock => new MockMailProvider(account),
            MailProviderKind.Imap => new Imap.ImapMailProvider(account, _secrets),
            _ => throw new NotSupportedException($"Unsupported mail provider '{account.Provider}'.")
        };
    }

    public IMailSender CreateSender(MailAccount account)
    {
        return account.Provider switch
        {
            MailProviderKind.Mock => _mockSenders.GetOrAdd(account.Id, _ => new MockMailSender(account)),
            MailProviderKind.Imap => new Imap.SmtpMailSender(account, _secrets),
            _ => throw new NotSupportedException($"Unsupported mail provider '{account.Provider}'.")
        };
    }

    /// <summary>
    /// Returns an empty list when no mock sender was ever created for the id, including IMAP
    /// accounts.
    /// </summary>
    public IReadOnlyList<OutgoingMessage> GetMockOutbox(Guid accountId)
    {
        return _mockSenders.TryGetValue(accountId, out var sender)
            ? sender.Outbox
            : Array.Empty<OutgoingMessage>();
    }
}
