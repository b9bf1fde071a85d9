/*
 * Carries the state gathered for one diagnostic report: build, OS and runtime details, mode,
 * schema versions, backend host, plan, subscription and service state, AI flags, accounts, usage,
 * check results and recorded events. Collections and Usage default to empty values, so a partly
 * filled snapshot never holds null lists.
 */
using System.Diagnostics.CodeAnalysis;
using Garnorix.MailAi.Domain.Diagnostics;

namespace Garnorix.MailAi.Diagnostics;

public sealed record UsageSummary
{
    public int OperationsThisPeriod { get; init; }
    public int PlanLimit { get; init; }
    public decimal EstimatedCostUsdThisPeriod { get; init; }
}

public sealed record DiagnosticSnapshot
{
    public required string AppVersion { get; init; }
    public required string OsDescription { get; init; }
    public required string RuntimeVersion { get; init; }
    public required string Mode { get; init; }
    public int DatabaseSchemaVersion { get; init; }
    public int LatestKnownSchemaVersion { get; init; }

    // Host only; never token material.
    public string? BackendHost { get; init; }
    public string? PlanCode { get; init; }
    public string? SubscriptionStatus { get; init; }
    /// <summary>
    /// Falls back to "unknown" when the property is not set, although an explicit null initializer
    /// still replaces it.
    /// </summary>
    public string? BackgroundServiceState { get; init; } = "unknown";

    public bool AiEnabled { get; init; }
    public bool AutoAnalysisEnabled { get; init; }

    public IReadOnlyList<AccountSummary> Accounts { get; init; } = [];
    public UsageSummary Usage { get; init; } = new();
    public IReadOnlyList<CheckResult> Checks { get; init; } = [];
    public IReadOnlyList<DiagnosticEvent> Events { get; init; } = [];
}
