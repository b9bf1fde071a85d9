/*
 * Reads and refreshes the account's entitlements. GetCachedAsync returns the cached snapshot only
 * while BackendSession has an identity. RefreshAsync fetches from the backend, converts with
 * ToSnapshot at the current time, reports connectivity and overwrites the cache.
 */
using Garnorix.MailAi.Application.Services;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Limits;

namespace Garnorix.MailAi.Application.Backend;

/// <summary>The account's plan and quota from the backend, kept in the local cache between runs.</summary>
public sealed class BackendEntitlementProvider : IEntitlementProvider
{
    private readonly IBackendApi api;
    private readonly BackendSession session;
    private readonly EntitlementCache cache;
    private readonly ConnectivityService connectivity;
    private readonly TimeProvider clock;

    public BackendEntitlementProvider(IBackendApi api, BackendSession session, EntitlementCache cache,
                                      ConnectivityService connectivity, TimeProvider clock)
    {
        this.api = api;
        this.session = session;
        this.cache = cache;
        this.connectivity = connectivity;
        this.clock = clock;
    }

    /// <summary>Null while signed out, so no earlier account's plan is shown.</summary>
    public async Task<EntitlementSnapshot?> GetCachedAsync(CancellationToken cancellationToken = default)
        => await session.GetIdentityAsync(cancellationToken).ConfigureAwait(false) is null
            ? null
            : await cache.GetAsync(cancellationToken).ConfigureAwait(false);

    public async Task<EntitlementSnapshot> RefreshAsync(CancellationToken cancellationToken = default)
    {
        EntitlementSnapshot snapshot;
        try
        {
            // ToSnapshot receives the local clock's current time at the moment of the fetch.
            snapshot = (await api.GetEntitlementsAsync(cancellationToken).ConfigureAwait(false)).ToSnapshot(clock.GetUtcNow());
        }
        catch (DomainException ex) when (BackendUsageGate.IsConnectivityProblem(ex))
        {
            connectivity.Report(online: false);
            // Rethrowing before the cache write leaves the previously cached snapshot in place.
            throw;
        }

        // Online is reported before the cache write, so a failing write still leaves the status
        // online while its error propagates.
        connectivity.Report(online: true);
        await cache.SetAsync(snapshot, cancellationToken).ConfigureAwait(false);
        return snapshot;
    }
}
