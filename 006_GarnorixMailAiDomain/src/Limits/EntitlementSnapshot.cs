/*
 * Models a cached snapshot of subscription entitlements and a usage quota, and decides whether an
 * AI operation may start. CanStartAiOperation requires AiAllowed, a snapshot that is still fresh,
 * and a quota that is not exceeded.
 */
namespace Garnorix.MailAi.Domain.Limits;

using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Validation;

public sealed record EntitlementSnapshot
{
    public required string PlanCode { get; init; }
    public required string PlanName { get; init; }
    public required SubscriptionStatus Status { get; init; }
    public bool IsTrial { get; init; }
    public required UsageLimit Usage { get; init; }
    public DateTimeOffset? RenewsAt { get; init; }
    public bool CancelAtPeriodEnd { get; init; }
    public bool AiAllowed { get; init; }
    public bool EmailVerified { get; init; } = true;
    public bool EmailVerificationRequired { get; init; }
    public required DateTimeOffset FetchedAt { get; init; }
    public required DateTimeOffset CacheValidUntil { get; init; }

    /// <summary>
    /// The comparison is strict, so at exactly CacheValidUntil the snapshot is already stale.
    /// </summary>
    public bool IsFresh(DateTimeOffset now) => now < CacheValidUntil;

    public bool CanStartAiOperation(DateTimeOffset now)
    {
        return AiAllowed && IsFresh(now) && !Usage.IsExceeded;
    }
}

public sealed record UsageLimit
{
    public required int Limit { get; init; }
    public required int Used { get; init; }
    public required DateTimeOffset PeriodStart { get; init; }
    public required DateTimeOffset PeriodEnd { get; init; }
    public int Remaining => Math.Max(0, Limit - Used);
    /// <summary>
    /// For example, Limit 10 and Used 10 give Remaining 0 and IsExceeded true, and a limit of zero
    /// with Used of zero is also exceeded.
    /// </summary>
    public bool IsExceeded => Used >= Limit;
    /// <summary>
    /// A zero limit reports the quota as fully used (1) instead of dividing by zero, and overuse is
    /// clamped, so 12 of 10 gives 1.
    /// </summary>
    public double UsedRatio => Limit > 0
        ? Math.Clamp(Used / (double)Limit, 0, 1)
        : 1;

    public UsageLimit Validated()
    {
        Guard.InRange(Limit, nameof(Limit), 0, int.MaxValue);
        Guard.InRange(Used, nameof(Used), 0, int.MaxValue);
        if (PeriodEnd <= PeriodStart)
        {
            throw DomainException.Validation(nameof(PeriodEnd), "PeriodEnd must be after PeriodStart.");
        }

        return this;
    }

    /// <summary>
    /// Returns a copy with Used raised by one and does not check it against Limit.
    /// </summary>
    public UsageLimit WithOneMoreUse() => this with { Used = Used + 1 };
}
