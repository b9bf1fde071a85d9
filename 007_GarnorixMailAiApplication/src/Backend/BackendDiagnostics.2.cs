/*
 * Runs three backend reads in sequence (health, app config, session identity), times them with one
 * stopwatch and folds the results into a single "backend" check result.
 */
using Garnorix.MailAi.Diagnostics;
using Garnorix.MailAi.Domain.Errors;
using System.Diagnostics;

namespace Garnorix.MailAi.Application.Backend;

/// <summary>
/// The backend end of the connectivity test. It reads the health and config endpoints and the
/// signed-in state of the session.
/// </summary>
public static class BackendDiagnostics
{
    public static async Task<CheckResult> RunAsync(IBackendApi api, BackendHttpClient http, BackendSession session, CancellationToken cancellationToken)
    {
        var watch = Stopwatch.StartNew();
        try
        {
            // The three calls are awaited one after another, so a DomainException from any of them
            // skips the rest and lands in the catch with the elapsed time so far.
            var health = await api.GetHealthAsync(verbose: true, cancellationToken).ConfigureAwait(false);
            var config = await api.GetAppConfigAsync(cancellationToken).ConfigureAwait(false);
            var identity = await session.GetIdentityAsync(cancellationToken).ConfigureAwait(false);

            var detail = $"host {http.BaseAddress.Host}, status {health.Status}, server version {health.Version}, {(identity is null ? "not signed in" : "signed in")}, AI {(config.AiEnabled ? "enabled" : "switched off by the operator")}{(config.CostCircuitOpen ? ", cost circuit open" : string.Empty)}";
            // Only an exact "ready" status gives Ok; being signed out or having AI switched off
            // only changes the detail text.
            return health.Status == "ready"
                ? CheckResult.Ok("backend", detail, watch.ElapsedMilliseconds)
                : CheckResult.Warning("backend", detail, watch.ElapsedMilliseconds);
        }
        catch (DomainException exception)
        {
            // Only DomainException becomes a Failed result; other exception types propagate to the
            // caller.
            return CheckResult.Failed("backend", $"host {http.BaseAddress.Host}: {exception.Code}", watch.ElapsedMilliseconds);
        }
    }
}
