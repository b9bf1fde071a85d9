namespace Garnorix.MailAi.Diagnostics;

public enum CheckStatus
{
    Ok,
    Warning,
    Failed,
    Skipped,
}

/// <summary>One row of the readiness check; Detail carries codes and counts, never secrets or addresses.</summary>
public sealed record CheckResult(string Name, CheckStatus Status, string Detail, long DurationMs)
{
    public static CheckResult Ok(string name, string detail, long durationMs = 0) => new(name, CheckStatus.Ok, detail, durationMs);

    public static CheckResult Warning(string name, string detail, long durationMs = 0) => new(name, CheckStatus.Warning, detail, durationMs);

    public static CheckResult Failed(string name, string detail, long durationMs = 0) => new(name, CheckStatus.Failed, detail, durationMs);

    public static CheckResult Skipped(string name, string detail) => new(name, CheckStatus.Skipped, detail, 0);
}

/// <summary>A mailbox as the diagnostic package shows it: no address, only its domain.</summary>
public sealed record AccountSummary
{
    public required string Provider { get; init; }
    public required string AuthType { get; init; }
    public bool SyncEnabled { get; init; }
    public required string EmailDomain { get; init; }
}
