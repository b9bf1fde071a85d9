/*
 * An asynchronous yes-or-no connectivity check, kept behind an interface.
 */
namespace Garnorix.MailAi.Application.Services;

public interface IConnectivityProbe
{
    Task<bool> ProbeAsync(CancellationToken cancellationToken = default);
}
