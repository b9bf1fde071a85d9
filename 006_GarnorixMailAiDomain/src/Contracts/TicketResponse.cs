/*
 * Shapes a ticket for API output, with its status as a string and its thread replies nested as
 * reply records.
 */
namespace Garnorix.MailAi.Domain.Contracts;

/// <summary>Ticket summary projection for the API.</summary>
public sealed record TicketResponse
{
    public required Guid Id { get; init; }
    public required string Status { get; init; }
    public required string Subject { get; init; }
    public required string Description { get; init; }
    public bool HasDiagnosticPackage { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
    public required DateTimeOffset UpdatedAt { get; init; }
    /// <summary>
    /// A ticket built without replies gets an empty list here rather than null.
    /// </summary>
    public IReadOnlyList<TicketReplyDto> Replies { get; init; } = [];
}
