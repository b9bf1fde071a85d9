using Garnorix.MailAi.Domain.Validation;

namespace Garnorix.MailAi.Domain.Mail;

/// <summary>
/// The fetched body of a message, kept separate from <see cref="MailMessage"/>.
/// </summary>
public sealed record MailMessageBody
{
    /// <summary>Hard cap on persisted body text.</summary>
    public const int MaxBodyLength = 200_000;

    public required Guid MessageId { get; init; }

    /// <summary>Plain-text body.</summary>
    public required string PlainText { get; init; }

    public required DateTimeOffset FetchedAt { get; init; }

    public MailMessageBody Validated()
    {
        Guard.NotEmpty(MessageId, nameof(MessageId));
        // Null text becomes empty, then anything past MaxBodyLength is cut: 250,000 characters
        // keep the first 200,000. Returns a copy.
        string text = PlainText ?? string.Empty;
        return this with { PlainText = text.Length > MaxBodyLength ? text[..MaxBodyLength] : text };
    }
}
