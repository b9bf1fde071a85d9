/*
 * Holds the stored header data of one mail message and normalizes it through Validated, which
 * checks the three ids, runs the text fields through Guard helpers and returns an adjusted copy
 * instead of changing this instance. EffectiveThreadKey supplies the key that thread building
 * groups messages by.
 */
using Garnorix.MailAi.Domain.Validation;

namespace Garnorix.MailAi.Domain.Mail;

public sealed record MailMessage
{
    /// <summary>
    /// Also serves as the length limit passed for ProviderMessageId and ThreadId, so changing it
    /// changes those limits too.
    /// </summary>
    public const int MaxSnippetLength = 500;

    public required Guid Id { get; init; }

    public required Guid LocalAccountId { get; init; }

    public required Guid FolderId { get; init; }

    public required string ProviderMessageId { get; init; }

    public string? ThreadId { get; init; }

    public string? FromName { get; init; }

    public required string FromEmail { get; init; }

    public required string Subject { get; init; }

    public required DateTimeOffset ReceivedAt { get; init; }

    public string Snippet { get; init; } = string.Empty;

    public bool HasAttachments { get; init; }

    public BodyCachePolicy BodyCachePolicy { get; init; } = BodyCachePolicy.Auto;

    public AnalysisStatus AnalysisStatus { get; init; }

    public required DateTimeOffset CreatedAt { get; init; }

    public required DateTimeOffset UpdatedAt { get; init; }

    public MailMessage Validated()
    {
        Guard.NotEmpty(Id, nameof(Id));
        Guard.NotEmpty(LocalAccountId, nameof(LocalAccountId));
        Guard.NotEmpty(FolderId, nameof(FolderId));

        // A null Snippet becomes empty, and an over-long one is cut, not rejected: 620 characters
        // keep the first 500.
        string snippet = Snippet ?? string.Empty;

        // Subject falls back to an empty string when the Guard result is null, so a validated copy
        // never carries a null Subject.
        return this with
        {
            ProviderMessageId = Guard.NotBlank(ProviderMessageId, nameof(ProviderMessageId), MaxSnippetLength),
            ThreadId = Guard.OptionalText(ThreadId, nameof(ThreadId), MaxSnippetLength),
            FromName = Guard.OptionalText(FromName, nameof(FromName), 250),
            FromEmail = Guard.Email(FromEmail, nameof(FromEmail)),
            Subject = Guard.OptionalText(Subject, nameof(Subject), 1000) ?? string.Empty,
            Snippet = snippet.Length > MaxSnippetLength ? snippet[..MaxSnippetLength] : snippet,
        };
    }

    /// <summary>
    /// Grouping key used to bucket messages into <see cref="MailThread"/>s: the provider thread id
    /// when available, otherwise the message's own id (the message is its own thread root).
    /// </summary>
    public string EffectiveThreadKey => string.IsNullOrWhiteSpace(ThreadId) ? ProviderMessageId : ThreadId;
}
