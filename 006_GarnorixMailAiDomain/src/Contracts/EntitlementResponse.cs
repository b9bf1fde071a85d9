/*
 * Holds the backend's subscription and usage-limit state and turns it into a cache snapshot.
 * ToSnapshot copies fields one to one, rebuilds usage as a UsageLimit and adds the fetch time the
 * caller passes in.
 */
using Garnorix.MailAi.Domain.Limits;

namespace Garnorix.MailAi.Domain.Contracts;

/// <summary>
/// Odpowiedź Backendu ze stanem subskrypcji i limitów.
/// </summary>
public sealed record EntitlementResponse
{
    public required string PlanCode { get; init; }
    public required string PlanName { get; init; }
    public required SubscriptionStatus Status { get; init; }
    public bool IsTrial { get; init; }
    /// <summary>
    /// ToSnapshot does not copy this, so the snapshot keeps IsTrial but not the trial end.
    /// </summary>
    public DateTimeOffset? TrialEndsAt { get; init; }
    public DateTimeOffset? RenewsAt { get; init; }
    public bool CancelAtPeriodEnd { get; init; }
    public required UsageDto Usage { get; init; }
    /// <summary>
    /// Defaults to 0 when not set and is not copied into the snapshot.
    /// </summary>
    public int MaxDevices { get; init; }
    public required bool AiAllowed { get; init; }
    /// <summary>
    /// Defaults to true, so a response that leaves it out counts as verified.
    /// </summary>
    public bool EmailVerified { get; init; } = true;
    public bool EmailVerificationRequired { get; init; }
    public required DateTimeOffset CacheValidUntil { get; init; }
    /// <summary>
    /// ToSnapshot does not copy the server's clock; only CacheValidUntil and the given fetch time
    /// reach the snapshot.
    /// </summary>
    public required DateTimeOffset ServerTime { get; init; }

    /// <summary>Mapuje DTO na snapshot cache.</summary>
    public EntitlementSnapshot ToSnapshot(DateTimeOffset fetchedAt) => new()
    {
        PlanCode = PlanCode,
        PlanName = PlanName,
        Status = Status,
        IsTrial = IsTrial,
        Usage = new UsageLimit
        {
            Limit = Usage.Limit,
            Used = Usage.Used,
            PeriodStart = Usage.PeriodStart,
            PeriodEnd = Usage.PeriodEnd
        },
        RenewsAt = RenewsAt,
        CancelAtPeriodEnd = CancelAtPeriodEnd,
        AiAllowed = AiAllowed,
        EmailVerified = EmailVerified,
        EmailVerificationRequired = EmailVerificationRequired,
        FetchedAt = fetchedAt,
        CacheValidUntil = CacheValidUntil
    };
}
