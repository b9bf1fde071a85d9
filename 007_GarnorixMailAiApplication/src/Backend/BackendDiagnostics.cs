using Garnorix.MailAi.Diagnostics;
using Garnorix.MailAi.Domain.Errors;

namespace Garnorix.MailAi.Application.Backend;

/// <summary>
/// Cloud backend adapter for the doctor: reach the server, confirm the desktop sign-in still
/// holds, read what the operator allows. No mail is read - the health and configuration
/// endpoints carry no message content at all.
/// </summary>
public static class BackendDiagnostics
{
    public static async Task<CheckResult> RunAsync(
        IBackendApi api, BackendHttpClient http, BackendSession session, CancellationToken cancellationToken)
    {
        // Started before the first call so the reported time covers all three round trips, and on
        // failure the time until the error.
        var watch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var health = await api.GetHealthAsync(true, cancellationToken).ConfigureAwait(false);
            var config = await api.GetAppConfigAsync(cancellationToken).ConfigureAwait(false);
            var identity = await session.GetIdentityAsync(cancellationToken).ConfigureAwait(false);
            var message = $"host {http.BaseAddress.Host}, status {health.Status}, " +
                          $"server version {health.Version}, {(identity is null ? "not signed in" : "signed in")}, " +
                          $"AI {(config.AiEnabled ? "enabled" : "switched off by the operator")}" +
                          (config.CostCircuitOpen ? ", cost circuit open" : string.Empty);
            // Only a status of exactly "ready" counts as healthy; any other status still returns
            // the full message, but as a warning rather than a failure, since the server did
            // answer.
            return health.Status == "ready"
                ? CheckResult.Ok("backend", message, watch.ElapsedMilliseconds)
                : CheckResult.Warning("backend", message, watch.ElapsedMilliseconds);
        }
        catch (DomainException ex)
        {
            // Only DomainException becomes a failed check carrying its code; any other exception,
            // including cancellation, leaves this method uncaught.
            return CheckResult.Failed("backend",
                string.Concat("host ", http.BaseAddress.Host, ": ", ex.Code), watch.ElapsedMilliseconds);
        }
    }
}
