/*
 * Immutable input for one AI operation, carrying the required operation kind and idempotency key
 * plus optional message context, thread history, draft, instruction and language.
 */
using Garnorix.MailAi.Domain.Ai;

namespace Garnorix.MailAi.Ai;

public sealed record AiTaskRequest
{
    public required AiOperationType Operation { get; init; }
    public required string IdempotencyKey { get; init; }
    public Guid? MessageId { get; init; }
    public string? Subject { get; init; }
    public string? SenderName { get; init; }
    /// <summary>
    /// When not set, Content is an empty string and Thread is an empty list rather than null.
    /// </summary>
    public string Content { get; init; } = string.Empty;
    public IReadOnlyList<AiThreadMessage> Thread { get; init; } = [];
    public string? ExistingDraft { get; init; }
    public string? Instruction { get; init; }
    public string? ReferenceText { get; init; }
    public string? Language { get; init; }
}
