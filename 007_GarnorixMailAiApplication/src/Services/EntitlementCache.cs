/*
 * Keeps a single subscription snapshot in the local settings under the fixed key
 * entitlement_snapshot, so all three methods read, overwrite or delete that same entry.
 */
using Garnorix.MailAi.Domain.Limits;
using Garnorix.MailAi.Domain.Users;
using Garnorix.MailAi.Storage.Repositories;

namespace Garnorix.MailAi.Application.Services;

/// <summary>
/// The subscription snapshot cache, kept in the local settings.
/// </summary>
public sealed class EntitlementCache
{
    private SettingsRepository settings;

    public EntitlementCache(SettingsRepository settings)
    {
        this.settings = settings;
    }

    public Task<EntitlementSnapshot?> GetAsync(CancellationToken cancellationToken = default)
    {
        // May yield null, for example before the first SetAsync call.
        return settings.GetAsync<EntitlementSnapshot>("entitlement_snapshot", cancellationToken);
    }

    public Task SetAsync(EntitlementSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        // Overwrites any earlier snapshot, since only one is kept under this key.
        return settings.SetAsync("entitlement_snapshot", snapshot, cancellationToken);
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        return settings.DeleteAsync("entitlement_snapshot", cancellationToken);
    }
}
