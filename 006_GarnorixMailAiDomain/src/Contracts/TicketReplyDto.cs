/*
 * Carries one reply in a ticket thread, with the author type kept as a plain string.
 */
namespace Garnorix.MailAi.Domain.Contracts;

/// <summary>A thread reply on a ticket.</summary>
public sealed record TicketReplyDto
{
    public required Guid Id { get; init; }
    public required string AuthorType { get; init; }
    public required string Message { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
}
