using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Validation;

namespace Garnorix.MailAi.Domain.Contracts;

/// <summary>Request payload for a customer reply on a ticket thread.</summary>
public sealed record TicketReplyRequest
{
    public required string Message { get; init; }

    /// <summary>Optional wire value from <see cref="TicketStatuses"/>.</summary>
    public string? Status { get; init; }

    public TicketReplyRequest Validated()
    {
        // A null status is allowed and skips the check; it runs before the message guard, so an
        // unknown status is reported first.
        if (Status is not null && !TicketStatuses.IsValid(Status))
            throw DomainException.Validation("status", "Unknown ticket status.");
        // Returns a copy with the guarded message, checked against a 10,000 limit; this instance
        // is left as is.
        return this with { Message = Guard.NotBlank(Message, "message", 10_000) };
    }
}
