/*
 * Gives an entitlement snapshot, either cached and possibly null, or freshly refreshed and never
 * null.
 */
using Garnorix.MailAi.Domain.Limits;

namespace Garnorix.MailAi.Application.Services;

public interface IEntitlementProvider
{
    Task<EntitlementSnapshot?> GetCachedAsync(CancellationToken cancellationToken = default);

    Task<EntitlementSnapshot> RefreshAsync(CancellationToken cancellationToken = default);
}
