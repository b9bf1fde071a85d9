/*
 * Answers whether the backend can be reached by calling its liveness endpoint, with the ready flag
 * set to false.
 */
using Garnorix.MailAi.Application.Services;
using Garnorix.MailAi.Domain.Errors;

namespace Garnorix.MailAi.Application.Backend;

/// <summary>Online means the backend's liveness endpoint answers.</summary>
public sealed class BackendConnectivityProbe : IConnectivityProbe
{
    private readonly IBackendApi api;

    public BackendConnectivityProbe(IBackendApi api)
    {
        this.api = api;
    }

    public async Task<bool> ProbeAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await api.GetHealthAsync(false, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (DomainException)
        {
            // Any DomainException counts as offline, so an error answer from the server also reads
            // as offline; other exceptions, such as a cancellation, pass through.
            return false;
        }
    }
}
