using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Mail;
using Garnorix.MailAi.Domain.Validation;

namespace Garnorix.MailAi.Mail.Mock;

/// <summary>
/// An offline <see cref="IMailSender"/> that records messages into an outbox instead of touching
/// the network. The account's address decides the outcome:
/// <list type="bullet">
/// <item><c>fail-send</c> — rejected with a permanent error</item>
/// </list>
/// Anything else is accepted and recorded.
/// </summary>
public sealed class MockMailSender(MailAccount account) : IMailSender
{
    private readonly List<OutgoingMessage> _outbox = [];
    /// <summary>
    /// Guards _outbox, since SendAsync and Outbox may be called from different threads.
    /// </summary>
    private readonly Lock _gate = new();

    /// <summary>Every message this sender accepted, in order.</summary>
    public IReadOnlyList<OutgoingMessage> Outbox
    {
        get
        {
            lock (_gate)
            {
                // Returns a copy taken under the lock, so readers never see the list change during
                // a later send.
                return [.. _outbox];
            }
        }
    }

    public Task<SendResult> SendAsync(OutgoingMessage message, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(message);

        // Recipients are validated before the fail-send check, so a bad address on a fail-send
        // account gets a validation error rather than a rejection.
        if (message.To.Count == 0 || message.To.Any(a => !EmailRules.IsValid(a)))
        {
            throw DomainException.Validation("to", "At least one valid recipient is required.");
        }

        // Unlike the provider, this matches the full address, not just the local part. A prefix
        // match here still behaves the same for local parts.
        if (account.EmailAddress.StartsWith("fail-send", StringComparison.OrdinalIgnoreCase))
        {
            throw new DomainException("PROVIDER_REJECTED", "The mail server rejected the message.", false);
        }

        // Record before returning the confirmation handle: once the caller can see the id, the
        // message is already in the outbox.
        lock (_gate)
        {
            _outbox.Add(message);
        }

        return Task.FromResult(new SendResult($"mock-sent-{Guid.NewGuid():N}"));
    }
}
