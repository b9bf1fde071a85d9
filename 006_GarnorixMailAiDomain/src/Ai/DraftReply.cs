/*
 * Models a reply draft as an immutable record whose transition methods check Status and return a
 * modified copy through with, stamping UpdatedAt from the given TimeProvider. Create starts at
 * Proposed. Edit and Discard accept Proposed or Approved, Approve accepts only Proposed with a
 * confirmed user action, and MarkSent accepts only Approved. A refused step throws a
 * DomainException and leaves the original untouched.
 */
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Validation;

namespace Garnorix.MailAi.Domain.Ai;

/// <summary>
/// A reply draft: Proposed -> Approved -> Sent, or Discarded before it is sent. Every step returns
/// a new copy. Only an explicitly approved draft can be sent, and an edit needs approval again.
/// </summary>
public sealed record DraftReply
{
    public required Guid Id { get; init; }
    public required Guid MessageId { get; init; }
    public required DraftStatus Status { get; init; }
    public required string Content { get; init; }
    public required DraftAuthor CreatedBy { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
    public required DateTimeOffset UpdatedAt { get; init; }

    public static DraftReply Create(Guid messageId, string content, DraftAuthor author, TimeProvider clock)
    {
        // An empty message id is refused, while null content becomes an empty string rather than
        // failing.
        Guard.NotEmpty(messageId, nameof(MessageId));
        var now = clock.GetUtcNow();
        return new DraftReply
        {
            Id = Guid.NewGuid(),
            MessageId = messageId,
            Status = DraftStatus.Proposed,
            Content = content ?? string.Empty,
            CreatedBy = author,
            CreatedAt = now,
            UpdatedAt = now,
        };
    }

    public DraftReply Edit(string text, TimeProvider clock)
    {
        RequireOpen();
        // Resetting to Proposed means an Approved draft that is edited has to be approved again
        // before MarkSent accepts it.
        return this with { Content = text ?? string.Empty, Status = DraftStatus.Proposed, UpdatedAt = clock.GetUtcNow() };
    }

    public DraftReply Approve(bool confirmedByUser, TimeProvider clock)
    {
        // Consent is checked before status, so an unconfirmed call on a sent draft reports
        // CONSENT_REQUIRED, not CONFLICT.
        if (!confirmedByUser)
            throw new DomainException("CONSENT_REQUIRED", "A draft is only approved by an explicit user action.");
        if (Status != DraftStatus.Proposed)
            throw Conflict();
        return this with { Status = DraftStatus.Approved, UpdatedAt = clock.GetUtcNow() };
    }

    public DraftReply Discard(TimeProvider clock)
    {
        RequireOpen();
        return this with { Status = DraftStatus.Discarded, UpdatedAt = clock.GetUtcNow() };
    }

    public DraftReply MarkSent(TimeProvider clock)
    {
        if (Status != DraftStatus.Approved)
            throw Conflict();
        return this with { Status = DraftStatus.Sent, UpdatedAt = clock.GetUtcNow() };
    }

    private void RequireOpen()
    {
        if (Status is not (DraftStatus.Proposed or DraftStatus.Approved))
            throw Conflict();
    }

    /// <summary>
    /// For a sent draft the message reads "The draft is sent and cannot be changed this way."
    /// </summary>
    private DomainException Conflict() => new("CONFLICT", $"The draft is {Status.ToString().ToLowerInvariant()} and cannot be changed this way.");
}
