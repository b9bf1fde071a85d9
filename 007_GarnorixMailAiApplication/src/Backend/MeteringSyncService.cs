/*
 * Replays AI usage rows that the local store still lists as unmetered, using BackendUsageGate's
 * request mapping and error classification so a replay is handled like a live report. A pass needs
 * a signed-in session and a device id from DeviceRegistrar, and each row is sent under its stored
 * idempotency key. A row is marked metered only after delivery or a final rejection; a
 * connectivity failure ends the pass, and other refusals leave the row for a later pass. Every
 * attempt's outcome is fed to ConnectivityService.
 */
using Garnorix.MailAi.Ai;
using Garnorix.MailAi.Application.Services;
using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Storage;

namespace Garnorix.MailAi.Application.Backend;

/// <summary>
/// Replays usage reports that could not be delivered when they were produced.
/// </summary>
public sealed class MeteringSyncService
{
    /// <summary>Result of one synchronisation pass.</summary>
    public sealed record SyncResult(int Pending, int Delivered, int Failed);

    private readonly LocalStore store;
    private readonly IBackendApi api;
    private readonly BackendSession session;
    private readonly DeviceRegistrar devices;
    private readonly ConnectivityService connectivity;

    public MeteringSyncService(
        LocalStore store,
        IBackendApi api,
        BackendSession session,
        DeviceRegistrar devices,
        ConnectivityService connectivity)
    {
        this.store = store;
        this.api = api;
        this.session = session;
        this.devices = devices;
        this.connectivity = connectivity;
    }

    /// <summary>
    /// Sends up to <paramref name="max"/> undelivered reports under their original keys, so the
    /// server counts none twice. Signed out, nothing is sent.
    /// </summary>
    public async Task<SyncResult> SyncAsync(int max = 100, CancellationToken cancellationToken = default)
    {
        // Listed before the sign-in check, so a signed-out pass still reports how many rows wait,
        // counting them as neither delivered nor failed.
        var pending = await store.Operations.ListUnmeteredAsync(max, cancellationToken).ConfigureAwait(false);
        if (pending.Count == 0 || await session.GetIdentityAsync(cancellationToken).ConfigureAwait(false) is null)
        {
            return new SyncResult(pending.Count, 0, 0);
        }

        var delivered = 0;
        foreach (var row in pending)
        {
            try
            {
                // Called per row rather than once, so after a DEVICE_NOT_ACTIVE on an earlier row
                // has forgotten the cache, the next row registers the install again.
                var deviceId = await devices.EnsureAsync(cancellationToken).ConfigureAwait(false);
                await api.RecordUsageAsync(row.IdempotencyKey, BackendUsageGate.ToRecordRequest(deviceId, ToCompletion(row)), cancellationToken)
                    .ConfigureAwait(false);
                connectivity.Report(online: true);
                delivered++;
            }
            catch (DomainException ex) when (BackendUsageGate.IsConnectivityProblem(ex))
            {
                // The rest would fail the same way; they wait for the next pass.
                connectivity.Report(online: false);
                break;
            }
            catch (DomainException ex) when (ex.Code == "DEVICE_NOT_ACTIVE")
            {
                // The row stays unmetered and counts as failed; the next pass retries it.
                await devices.ForgetAsync(CancellationToken.None).ConfigureAwait(false);
                continue;
            }
            catch (DomainException ex) when (BackendUsageGate.IsFinalRejection(ex))
            {
                // Replaying cannot fix it, so the row is acknowledged, as BackendUsageGate does.
            }
            catch (DomainException)
            {
                // Any other refusal, such as UNAUTHORIZED from EnsureAsync after a sign-out
                // mid-pass, leaves the row unmarked for the next pass.
                continue;
            }

            // Reached after a delivery or a final rejection; CancellationToken.None so a report
            // the server already took is not left unmarked by a cancellation.
            await store.Operations.MarkMeteredAsync(row.Id, CancellationToken.None).ConfigureAwait(false);
        }

        // Failed also counts finally rejected rows and rows never tried after a break: five
        // pending with a timeout on the third gives (5, 2, 3).
        return new SyncResult(pending.Count, delivered, pending.Count - delivered);
    }

    /// <summary>
    /// Statuses other than Succeeded and Cancelled are reported as failed, and ProviderRequestId is
    /// left unset.
    /// </summary>
    private static AiCompletion ToCompletion(AiOperationRecord row) => new()
    {
        Outcome = row.Status switch
        {
            AiOperationStatus.Succeeded => AiOutcome.Succeeded,
            AiOperationStatus.Cancelled => AiOutcome.Cancelled,
            _ => AiOutcome.Failed,
        },
        Operation = row.OperationType,
        Model = row.Model,
        InputTokens = row.InputTokens,
        OutputTokens = row.OutputTokens,
        EstimatedCostUsd = row.EstimatedCostUsd,
        ActualCostUsd = row.ActualCostUsd,
        DurationMs = row.DurationMs,
    };
}
