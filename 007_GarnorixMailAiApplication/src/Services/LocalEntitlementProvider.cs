/*
 * Builds a sandbox entitlement snapshot on every call. The current UTC time selects a monthly
 * window, the successful AI operations logged in that window are counted, and the count is
 * reported against the configured monthly limit. EntitlementCache is separate and stores, reads or
 * deletes one snapshot under a single settings key.
 */
using Garnorix.MailAi.Ai;
using Garnorix.MailAi.Domain.Limits;
using Garnorix.MailAi.Storage;

namespace Garnorix.MailAi.Application.Services;

/// <summary>
/// Sandbox entitlement: AI is allowed up to a configured monthly cap,
/// counted from the local usage log.
/// </summary>
public sealed class SandboxEntitlementProvider : IEntitlementProvider
{
    public SandboxEntitlementProvider(LocalStore store, AppOptions options, TimeProvider clock)
    {
        Store = store;
        Options = options;
        Clock = clock;
    }

    private LocalStore Store { get; }
    private AppOptions Options { get; }
    private TimeProvider Clock { get; }

    /// <summary>
    /// There is no in-memory caching here; this getter and RefreshAsync both rebuild the snapshot
    /// from the usage log.
    /// </summary>
    public Task<EntitlementSnapshot> GetCachedAsync(CancellationToken cancellationToken = default) =>
        BuildAsync(cancellationToken);

    public Task<EntitlementSnapshot> RefreshAsync(CancellationToken cancellationToken = default) =>
        BuildAsync(cancellationToken);

    private async Task<EntitlementSnapshot> BuildAsync(CancellationToken ct)
    {
        var now = Clock.GetUtcNow();
        // The window boundaries and their inclusiveness are defined by
        // SandboxUsageGate.MonthWindow.
        var (from, to) = SandboxUsageGate.MonthWindow(now);
        // Only succeeded operations count toward Used; failed attempts do not consume the limit.
        var used = await Store.Operations.CountSucceededAsync(from, to, ct).ConfigureAwait(false);

        // AiAllowed is true even when Used exceeds Limit, so this snapshot does not itself block
        // AI use. RenewsAt is the window end, and a snapshot fetched at 12:00 stays valid until
        // 12:05.
        return new EntitlementSnapshot
        {
            PlanCode = "trial",
            PlanName = "Tryb testowy (sandbox)",
            Status = SubscriptionStatus.Active,
            IsTrial = true,
            Usage = new UsageLimit
            {
                Limit = Options.SandboxMonthlyAiLimit,
                Used = used,
                PeriodStart = from,
                PeriodEnd = to,
            },
            RenewsAt = to,
            AiAllowed = true,
            FetchedAt = now,
            CacheValidUntil = now.AddMinutes(5),
        };
    }
}

/// <summary>The entitlement snapshot persisted between runs.</summary>
public sealed class EntitlementCache
{
    /// <summary>
    /// A single key holds at most one snapshot, so SetAsync replaces the previous one and
    /// ClearAsync removes it.
    /// </summary>
    private const string SnapshotKey = "entitlement_snapshot";

    public EntitlementCache(Storage.Repositories.SettingsRepository settings)
    {
        Settings = settings;
    }

    private Storage.Repositories.SettingsRepository Settings { get; }

    public Task<EntitlementSnapshot?> GetAsync(CancellationToken cancellationToken = default) =>
        Settings.GetAsync<EntitlementSnapshot>(SnapshotKey, cancellationToken);

    public Task SetAsync(EntitlementSnapshot snapshot, CancellationToken cancellationToken = default) =>
        Settings.SetAsync(SnapshotKey, snapshot, cancellationToken);

    public Task ClearAsync(CancellationToken cancellationToken = default) =>
        Settings.DeleteAsync(SnapshotKey, cancellationToken);
}
