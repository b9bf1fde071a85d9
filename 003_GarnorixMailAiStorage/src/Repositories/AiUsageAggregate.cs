/*
 * Immutable records holding AI usage totals, with a breakdown per operation type.
 */
using Garnorix.MailAi.Domain.Ai;

namespace Garnorix.MailAi.Storage.Repositories;

/// <summary>
/// Token sums use long, while the counts use int.
/// </summary>
public sealed record AiUsageAggregate(
    int Operations,
    int Succeeded,
    int Failed,
    int Blocked,
    long InputTokens,
    long OutputTokens,
    decimal EstimatedCostUsd,
    decimal CostUsd,
    IReadOnlyList<AiUsageByType> ByType);

/// <summary>
/// One ByType entry; its average duration keeps fractional milliseconds.
/// </summary>
public sealed record AiUsageByType(
    AiOperationType OperationType,
    int Count,
    long InputTokens,
    long OutputTokens,
    decimal CostUsd,
    double AverageDurationMs);
