/*
 * Supplies a trial entitlement without a server, recounting usage from local storage on every
 * request. GetCachedAsync and RefreshAsync both just call BuildAsync, so neither caches anything.
 * Each call takes the current month window from SandboxUsageGate and counts the successful AI
 * operations inside it. It then wraps that count and the configured monthly limit in an active
 * trial snapshot.
 */
using Garnorix.MailAi.Ai;
using Garnorix.MailAi.Domain.Limits;
using Garnorix.MailAi.Storage;

namespace Garnorix.MailAi.Application.Services;

/// <summary>
/// The implicit sandbox subscription, without a server. AI stays allowed; the monthly
/// limit is counted locally from successful operations.
/// </summary>
public sealed class SandboxEntitlementProvider : IEntitlementProvider
{
    private LocalStore store;
    private AppOptions options;
    private System.TimeProvider clock;

    public SandboxEntitlementProvider(LocalStore store, AppOptions options, System.TimeProvider clock)
    {
        this.store = store;
        this.options = options;
        this.clock = clock;
    }

    public Task<EntitlementSnapshot> GetCachedAsync(CancellationToken cancellationToken = default)
    {
        return BuildAsync(cancellationToken);
    }

    public Task<EntitlementSnapshot> RefreshAsync(CancellationToken cancellationToken = default)
    {
        return BuildAsync(cancellationToken);
    }

    private async Task<EntitlementSnapshot> BuildAsync(CancellationToken ct)
    {
        var now = clock.GetUtcNow();
        var (from, to) = SandboxUsageGate.MonthWindow(now);
        // Used counts only the operations that succeeded between from and to.
        var used = await store.Operations.CountSucceededAsync(from, to, ct).ConfigureAwait(false);
        // AiAllowed is true whatever Used is. RenewsAt is the end of the window, and
        // CacheValidUntil is five minutes after now: a snapshot built at 10:00 UTC is valid until
        // 10:05.
        return new EntitlementSnapshot
        {
            PlanCode = "trial",
            PlanName = "Tryb testowy (sandbox)",
            Status = SubscriptionStatus.Active,
            IsTrial = true,
            Usage = new UsageLimit { Limit = options.SandboxMonthlyAiLimit, Used = used, PeriodStart = from, PeriodEnd = to },
            RenewsAt = to,
            AiAllowed = true,
            FetchedAt = now,
            CacheValidUntil = now.AddMinutes(5),
        };
    }
}
