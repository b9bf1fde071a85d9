namespace Garnorix.MailAi.Application.Services;

/// <summary>What a bounded automation run did.</summary>
public sealed record AutomationReport
{
    public int MessagesProcessed { get; init; }
    public int OperationsRun { get; init; }
    public int Failures { get; init; }
    /// <summary>
    /// Null unless the report gives a stop reason.
    /// </summary>
    public string? StoppedBecause { get; init; }
}
