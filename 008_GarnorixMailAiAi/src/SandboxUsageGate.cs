using Garnorix.MailAi.Domain.Errors;

namespace Garnorix.MailAi.Ai;

/// <summary>
/// Monthly AI usage quota for a <c>POST /v1/ai/complete</c> request.
/// </summary>
public sealed class SandboxUsageGate(IAiOperationLog log, TimeProvider clock, int monthlyLimit) : IAiUsageGate
{
    public int MonthlyLimit { get; } = monthlyLimit;

    /// <summary>
    /// The quota check counts succeeded operations only, so concurrent reservations can each pass
    /// when one slot remains; the count is not held across the provider call.
    /// </summary>
    public async Task<AiReservation> ReserveAsync(AiReservationRequest request, CancellationToken cancellationToken = default)
    {
        var (monthStart, monthEnd) = MonthWindow(clock.GetUtcNow());
        var used = await log.CountSucceededAsync(monthStart, monthEnd, cancellationToken).ConfigureAwait(false);

        // A limit of zero or below rejects every request, since the used count is never negative.
        if (used >= MonthlyLimit)
        {
            throw new DomainException(
                "LIMIT_EXCEEDED",
                "AI usage limit has been exceeded.",
                retryable: false,
                details: new Dictionary<string, object?> { ["limit"] = MonthlyLimit, ["used"] = used });
        }

        // The operation is committed only when the provider call succeeds; a reservation
        // has no separate ledger row in the unified scheme.
        return new AiReservation(request.IdempotencyKey, clock.GetUtcNow());
    }

    /// <summary>
    /// Returns false for every completion: usage is recorded by the operation log elsewhere, not by
    /// this gate.
    /// </summary>
    public Task<bool> CompleteAsync(AiReservation reservation, AiCompletion completion, CancellationToken cancellationToken = default)
        => Task.FromResult(false);

    /// <summary>
    /// Calendar month in UTC, half-open: start is inclusive and end is exclusive. Example:
    /// 2024-03-17T23:30-02:00 is 2024-03-18 01:30 UTC, giving March 1 to April 1 UTC.
    /// </summary>
    public static (DateTimeOffset Start, DateTimeOffset End) MonthWindow(DateTimeOffset now)
    {
        var utc = now.ToUniversalTime();
        var start = new DateTimeOffset(utc.Year, utc.Month, 1, 0, 0, 0, TimeSpan.Zero);
        return (start, start.AddMonths(1));
    }
}

/// <summary>
/// No usage quota is enforced by this gate. Kept so local/optional deployments can
/// disable the limit without code changes.
/// </summary>
public sealed class UnlimitedUsageGate : IAiUsageGate
{
    public Task<AiReservation> ReserveAsync(AiReservationRequest request, CancellationToken cancellationToken = default)
        => Task.FromResult(new AiReservation(request.IdempotencyKey, DateTimeOffset.UtcNow));

    public Task<bool> CompleteAsync(AiReservation reservation, AiCompletion completion, CancellationToken cancellationToken = default)
        => Task.FromResult(false);
}
