/*
 * Records carried around a model call: a reservation request with estimated tokens and cost under
 * an idempotency key, the reservation it yields, a completion record with actual tokens, cost,
 * duration and outcome, and runner options holding the retry policy.
 */
using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Resilience;

namespace Garnorix.MailAi.Ai;

public sealed record AiReservationRequest
{
    /// <summary>
    /// The same key appears in AiReservation, tying a reservation to its request.
    /// </summary>
    public required string IdempotencyKey { get; init; }
    public required AiOperationType Operation { get; init; }
    public required string Model { get; init; }
    public long EstimatedInputTokens { get; init; }
    public decimal EstimatedCostUsd { get; init; }
    public bool IsMockProvider { get; init; }
}

public sealed record AiReservation(string IdempotencyKey, DateTimeOffset ReservedAt);

public sealed record AiCompletion
{
    public required AiOutcome Outcome { get; init; }
    public required AiOperationType Operation { get; init; }
    public required string Model { get; init; }
    public long InputTokens { get; init; }
    public long OutputTokens { get; init; }
    public decimal EstimatedCostUsd { get; init; }
    /// <summary>
    /// Nullable, unlike EstimatedCostUsd, so an absent actual cost stays distinct from zero.
    /// </summary>
    public decimal? ActualCostUsd { get; init; }
    public string? ProviderRequestId { get; init; }
    public long DurationMs { get; init; }
    public bool IsMockProvider { get; init; }
}

/// <summary>Opcje wykonania: ile razy ponawiać, jak długo czekać na odpowiedź.</summary>
public sealed record AiRunnerOptions
{
    /// <summary>
    /// Defaults to two attempts, each allowed 60 seconds, with an 800 ms base delay.
    /// </summary>
    public RetryOptions Retry { get; init; } = new()
    {
        MaxAttempts = 2,
        AttemptTimeout = TimeSpan.FromSeconds(60),
        BaseDelay = TimeSpan.FromMilliseconds(800),
    };
}
