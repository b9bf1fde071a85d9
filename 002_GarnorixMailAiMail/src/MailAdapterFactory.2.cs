/*
 * Chooses the mail adapters for an account by its provider kind. Mock accounts get in-memory
 * implementations, and IMAP accounts get an IMAP reader and an SMTP sender that both receive the
 * secret store. Any other kind throws NotSupportedException. Mock senders are cached by account
 * id, so repeated CreateSender calls for one account share a single outbox that GetMockOutbox can
 * read later.
 */
using System.Collections.Concurrent;

using Garnorix.MailAi.Domain.Mail;
using Garnorix.MailAi.Domain.Security;
using Garnorix.MailAi.Mail.Imap;
using Garnorix.MailAi.Mail.Mock;

namespace Garnorix.MailAi.Mail;

public sealed class MailAdapterFactory : IMailAdapterFactory
{
    private readonly ISecretStore secrets;
    /// <summary>
    /// Filled only by CreateSender. Nothing in this class removes entries, so each mock sender
    /// lives as long as the factory does.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, MockMailSender> _mockSenders = new();

    public MailAdapterFactory(ISecretStore secrets)
    {
        this.secrets = secrets;
    }

    public IMailProvider CreateProvider(MailAccount account)
    {
        return account.Provider switch
        {
            MailProviderKind.Mock => new MockMailProvider(account),
            MailProviderKind.Imap => new ImapMailProvider(account, secrets),
            _ => throw new System.NotSupportedException($"Unsupported mail provider '{account.Provider}'."),
        };
    }

    public IMailSender CreateSender(MailAccount account)
    {
        return account.Provider switch
        {
            MailProviderKind.Mock => _mockSenders.GetOrAdd(account.Id, _ => new MockMailSender(account)),
            MailProviderKind.Imap => new SmtpMailSender(account, secrets),
            _ => throw new System.NotSupportedException($"Unsupported mail provider '{account.Provider}'."),
        };
    }

    /// <summary>
    /// Messages "sent" through the mock provider of <paramref name="accountId"/>; an empty list for accounts
    /// that never sent anything through it. Lets tests observe replies.
    /// </summary>
    public IReadOnlyList<OutgoingMessage> GetMockOutbox(Guid accountId)
    {
        return _mockSenders.TryGetValue(accountId, out var sender) ? sender.Outbox : System.Array.Empty<OutgoingMessage>();
    }
}
