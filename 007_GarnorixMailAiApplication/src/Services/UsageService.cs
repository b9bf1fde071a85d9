using System.Threading;
using Garnorix.MailAi.Ai;
using Garnorix.MailAi.Domain.Limits;
using Garnorix.MailAi.Storage;

namespace Garnorix.MailAi.Application.Services;

/// <summary>What the read-only account surfaces show about AI usage.</summary>
public sealed record UsageOverview
{
    /// <summary>The server's view (null when there has never been a successful call).</summary>
    public EntitlementSnapshot? Entitlement { get; init; }

    /// <summary>True when <see cref="Entitlement"/> is from an earlier successful check.</summary>
    public bool EntitlementIsStale { get; init; }

    /// <summary>This device's own record for the reported period.</summary>
    public required Storage.Repositories.AiUsageAggregate Local { get; init; }

    /// <summary>
    /// The window Local was summed over: the server's billing period when an entitlement exists,
    /// otherwise the calendar month.
    /// </summary>
    public required DateTimeOffset PeriodStart { get; init; }
    public required DateTimeOffset PeriodEnd { get; init; }

    /// <summary>Approaching the included allowance.</summary>
    public bool LimitWarning { get; init; }

    /// <summary>The allowance is reached; AI calls are disabled.</summary>
    public bool LimitReached { get; init; }

    /// <summary>The backend is not configured — enforcement is off, everything is unlimited.</summary>
    public bool IsSandbox { get; init; }

    /// <summary>
    /// Never true in sandbox, where IsSandbox is reported instead.
    /// </summary>
    public bool IsOffline { get; init; }
}

/// <summary>
/// Gathers what the account window shows: the entitlement as the server last
/// saw it (or live, on explicit request) next to this device's own record.
///
/// <para>
/// <see cref="UsageOverview.Local"/> covers the billing period the server
/// reports — a team subscription bought mid-month, say — so it lines up with
/// the server's figure; without an entitlement it covers the calendar month.
/// </para>
/// </summary>
public sealed class UsageService
{
    private readonly LocalStore _store;
    private readonly IEntitlementProvider _entitlements;
    private readonly AppOptions _options;
    private readonly TimeProvider _clock;
    private readonly ConnectivityService _connectivity;

    /// <summary>Global across all services: 80 % of the allowance.</summary>
    public const double WarningRatio = 0.80;

    public UsageService(LocalStore store, IEntitlementProvider entitlements, AppOptions options,
                        TimeProvider clock, ConnectivityService connectivity)
    {
        _store = store;
        _entitlements = entitlements;
        _options = options;
        _clock = clock;
        _connectivity = connectivity;
    }

    /// <param name="refresh">True makes a live call; false serves the cache.</param>
    public async Task<UsageOverview> GetAsync(bool refresh, CancellationToken cancellationToken = default)
    {
        // Read once so that the staleness check and the fallback month use the same instant.
        var now = _clock.GetUtcNow();
        EntitlementSnapshot? snapshot = null;
        try
        {
            // Only a DomainException falls back to the cache. Any other exception propagates to
            // the caller, and so does a failure of the fallback read itself.
            snapshot = refresh
                ? await _entitlements.RefreshAsync(cancellationToken).ConfigureAwait(false)
                : await _entitlements.GetCachedAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Domain.Errors.DomainException)
        {
            // A failed refresh still shows the last known figures, clearly marked.
            snapshot = await _entitlements.GetCachedAsync(cancellationToken).ConfigureAwait(false);
        }

        // The figure is for the billing period the server reports (a team
        // seat can be billed mid-month); without one, the calendar month.
        var (from, to) = snapshot is { }
            ? (snapshot.Usage.PeriodStart, snapshot.Usage.PeriodEnd)
            : SandboxUsageGate.MonthWindow(now);
        // Summed over the same window as the server's figure so that the two can be compared side
        // by side.
        var local = await _store.Operations.SummarizeAsync(from, to, cancellationToken).ConfigureAwait(false);

        // With no snapshot, both limit flags are false. Warning and exceeded exclude each other: a
        // UsedRatio of 0.85 that is not exceeded gives a warning, while exceeded usage gives
        // LimitReached only. LimitReached also turns on when AI is disallowed, even below the
        // allowance.
        return new UsageOverview
        {
            Entitlement = snapshot,
            EntitlementIsStale = snapshot is not null && !snapshot.IsFresh(now),
            Local = local,
            PeriodStart = from,
            PeriodEnd = to,
            LimitReached = snapshot is not null && (snapshot.Usage.IsExceeded || !snapshot.AiAllowed),
            LimitWarning = snapshot is not null && snapshot.Usage.UsedRatio >= WarningRatio && !snapshot.Usage.IsExceeded,
            IsSandbox = _options.IsSandbox,
            IsOffline = !_options.IsSandbox && !_connectivity.IsOnline
        };
    }
}
