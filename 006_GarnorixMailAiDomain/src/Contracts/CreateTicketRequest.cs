namespace Garnorix.MailAi.Domain.Contracts;

public sealed record CreateTicketRequest
{
    public required string Subject { get; init; }
    public required string Description { get; init; }
    /// <summary>The package is attached only with the user's consent.</summary>
    public bool DiagnosticPackageConsent { get; init; }
    public string? DiagnosticPackageBase64 { get; init; }
}

/// <summary>Wire values of a ticket's status.</summary>
public static class TicketStatuses
{
    public const string Open = "open";
    public const string Pending = "pending";
    public const string Resolved = "resolved";
    public const string Closed = "closed";

    /// <summary>Exact and case-sensitive.</summary>
    public static bool IsValid(string status) => status is Open or Pending or Resolved or Closed;
}
