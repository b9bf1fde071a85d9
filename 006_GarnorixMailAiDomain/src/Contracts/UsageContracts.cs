/*
 * Defines the bodies of the backend's usage calls: ReserveUsageRequest carries estimated input
 * tokens and cost, RecordUsageRequest the outcome with token counts, costs, provider request id
 * and duration, and UsageEventResponse is the empty reply to both.
 */
using Garnorix.MailAi.Domain.Ai;

namespace Garnorix.MailAi.Domain.Contracts;

public sealed record ReserveUsageRequest
{
    public required Guid DeviceId { get; init; }
    public required AiOperationType OperationType { get; init; }
    public required string Model { get; init; }
    public long EstimatedInputTokens { get; init; }
    public decimal EstimatedCostUsd { get; init; }
}

public sealed record RecordUsageRequest
{
    public required Guid DeviceId { get; init; }
    public required AiOperationType OperationType { get; init; }
    public required string Model { get; init; }
    /// <summary>"succeeded", "cancelled" or "failed".</summary>
    public required string Outcome { get; init; }
    public long InputTokens { get; init; }
    public long OutputTokens { get; init; }
    public decimal EstimatedCostUsd { get; init; }
    /// <summary>
    /// Nullable, so a missing actual cost stays distinct from zero, while the estimate defaults to
    /// 0.
    /// </summary>
    public decimal? ActualCostUsd { get; init; }
    public string? ProviderRequestId { get; init; }
    public long DurationMs { get; init; }
}

/// <summary>The backend's answer to a reserve or record call; the client reads nothing from it.</summary>
public sealed record UsageEventResponse;

public static class AiRequestEstimator
{
    public const int DefaultMaxOutputTokens = 1024;
}
