using Garnorix.MailAi.Ai;
using Garnorix.MailAi.Application.Services;
using Garnorix.MailAi.Diagnostics;
using Garnorix.MailAi.Domain.Contracts;
using Garnorix.MailAi.Domain.Errors;

namespace Garnorix.MailAi.Application.Backend;

/// <summary>
/// The AI limit, enforced where it cannot be authored: on the backend, which owns the counter.
///
/// <para>
/// There is deliberately no local fallback. Reserving optimistically — letting the AI through
/// without a server-confirmed slot when the backend is down — would let a client run AI for
/// free by the expedient of cutting its own connection, which is exactly the barrier this
/// exists to be. Offline, AI simply does not run; organised mail still does.
/// </para>
/// </summary>
/// <remarks>
/// A mocked provider call is not provider traffic, so it is neither reserved on nor reported
/// to the backend.
/// </remarks>
public sealed class BackendUsageGate : IAiUsageGate
{
    private readonly IBackendApi api;
    private readonly BackendSession session;
    private readonly DeviceRegistrar devices;
    private readonly ConnectivityService connectivity;
    private readonly IDiagnosticSink diagnostics;
    private readonly TimeProvider clock;

    public BackendUsageGate(
        IBackendApi api,
        BackendSession session,
        DeviceRegistrar devices,
        ConnectivityService connectivity,
        IDiagnosticSink diagnostics,
        TimeProvider clock)
    {
        this.api = api;
        this.session = session;
        this.devices = devices;
        this.connectivity = connectivity;
        this.diagnostics = diagnostics;
        this.clock = clock;
    }

    public async Task<AiReservation> ReserveAsync(AiReservationRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A mock gets a local reservation stamped now without touching the session, device or
        // server, so it works signed out and offline.
        if (request.IsMockProvider)
        {
            return new AiReservation(request.IdempotencyKey, clock.GetUtcNow());
        }

        // AI spend is per account, so an app that is not signed in has nobody to charge.
        BackendIdentity? identity = await session.GetIdentityAsync(cancellationToken).ConfigureAwait(false);
        // Checked before any device work because EnsureAsync would refuse anyway; failing here
        // gives the AI-specific message and is not retryable.
        if (identity is null)
        {
            throw new DomainException(
                "UNAUTHORIZED",
                "Sign in to your account to use AI features.",
                retryable: false);
        }

        // Only OFFLINE and TIMEOUT are translated; any other refusal, including a second
        // DEVICE_NOT_ACTIVE, propagates with its own code.
        try
        {
            await ReserveWithDeviceRecoveryAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (DomainException ex) when (IsConnectivityProblem(ex))
        {
            connectivity.Report(online: false);

            // Deliberately NOT falling back to a local reservation, which would give AI for free by disconnecting.
            throw new DomainException(
                "OFFLINE",
                "The AI limit cannot be checked without a connection to the server.",
                retryable: true,
                cause: ex);
        }

        // Reached only after the server accepted the reservation, so a successful reserve is also
        // the proof of connectivity.
        connectivity.Report(online: true);
        // The returned reservation carries the request's key so CompleteAsync reports under the
        // same key.
        return new AiReservation(request.IdempotencyKey, clock.GetUtcNow());
    }

    public async Task<bool> CompleteAsync(AiReservation reservation, AiCompletion completion, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reservation);
        ArgumentNullException.ThrowIfNull(completion);

        // Returns false, meaning nothing was delivered, so a caller must not treat a mock as an
        // acknowledged report.
        if (completion.IsMockProvider)
        {
            // A mock costs the user nothing, so there is nothing to reconcile and nothing to
            // upload. The reservation was never created on the server either.
            return false;
        }

        try
        {
            Guid deviceId = await devices.EnsureAsync(cancellationToken).ConfigureAwait(false);

            // The SAME key as the reservation, and never a fresh one per attempt. That is the
            // entire reconciliation model: the send can crash, reorder or be retried without
            // ever being counted twice.
            await api.RecordUsageAsync(
                reservation.IdempotencyKey,
                ToRecordRequest(deviceId, completion),
                cancellationToken).ConfigureAwait(false);

            connectivity.Report(online: true);
            // True means the report needs no further delivery; false means it may be replayed
            // later with the same key.
            return true;
        }
        catch (DomainException ex) when (IsConnectivityProblem(ex) || ex.Code == "UNAUTHORIZED")
        {
            // UNAUTHORIZED also lands here but says nothing about the network, so only
            // connectivity codes flip the online state.
            if (IsConnectivityProblem(ex))
            {
                connectivity.Report(online: false);
            }

            return false;
        }
        catch (DomainException ex) when (ex.Code == "DEVICE_NOT_ACTIVE")
        {
            // The server has not seen this device (restored settings, a reinstall, a wiped
            // sandbox). Forgetting the cached registration makes the next call register the
            // install again with its kept fingerprint.
            await devices.ForgetAsync(CancellationToken.None).ConfigureAwait(false);
            // False leaves the report pending; the next attempt re-registers and resends it under
            // the same key.
            return false;
        }
        catch (DomainException ex) when (IsFinalRejection(ex))
        {
            // The work already happened and was paid for; only the ACCOUNTING was refused.
            // Retrying forever would turn one over-limit or plan-inactive event into an
            // unbounded upload queue, so it is acknowledged and surfaced instead.
            await diagnostics.WarningAsync(
                "billing",
                "METERING_REJECTED",
                $"The backend rejected a usage report ({ex.Code}).",
                clock,
                CancellationToken.None).ConfigureAwait(false);
            // True acknowledges the rejected report so it is not replayed; the warning is the only
            // trace of it.
            return true;
        }
        catch (DomainException)
        {
            // Any other code is treated as possibly transient and left pending.
            return false;
        }
    }

    /// <summary>Maps a completion to the wire contract. Static so the mapping is testable.</summary>
    internal static RecordUsageRequest ToRecordRequest(Guid deviceId, AiCompletion completion)
    {
        // The wire contract carries the outcome as the backend's canonical string value.
        RecordUsageRequest request = new()
        {
            DeviceId = deviceId,
            OperationType = completion.Operation,
            Model = completion.Model,
            Outcome = completion.Outcome switch
            {
                AiOutcome.Succeeded => "succeeded",
                AiOutcome.Cancelled => "cancelled",
                _ => "failed",
            },
            InputTokens = completion.InputTokens,
            OutputTokens = completion.OutputTokens,
            EstimatedCostUsd = completion.EstimatedCostUsd,
            ActualCostUsd = completion.ActualCostUsd,
            ProviderRequestId = completion.ProviderRequestId,
            DurationMs = completion.DurationMs,
        };

        // Outcomes other than Succeeded and Cancelled, including values added later, are reported
        // as "failed".
        return request;
    }

    /// <summary>
    /// Network and server-availability failures - queueing a usage report for a LATER replay.
    /// A permanent rejection of the request itself (a validation failure, an unknown account)
    /// is deliberately NOT one of these: it would fail identically every time, and queueing it
    /// would turn a single bad report into an unbounded retry loop.
    /// </summary>
    internal static bool IsConnectivityProblem(DomainException ex) => ex.Code
        is "OFFLINE"
        or "TIMEOUT";

    /// <summary>
    /// Rejections of a usage report that replaying CANNOT fix. The work already happened and was
    /// paid for; only the accounting was refused, so the row is acknowledged and dropped rather
    /// than retried forever.
    /// </summary>
    internal static bool IsFinalRejection(DomainException ex) => ex.Code
        is "VALIDATION_FAILED"
        or "PAYLOAD_TOO_LARGE"
        or "IDEMPOTENCY_KEY_REQUIRED"
        or "IDEMPOTENCY_KEY_REUSED"
        or "FORBIDDEN"
        or "NOT_FOUND"
        or "ACCOUNT_DISABLED"
        or "PLAN_INACTIVE";

    /// <summary>
    /// Reserves, then re-registers ONCE if the server has no active record of our cached id.
    ///
    /// <para>
    /// The cached id and the server's records diverge after a restore of the settings alone,
    /// a reinstall, or a wiped sandbox, and the server refuses the reservation as
    /// <c>DEVICE_NOT_ACTIVE</c>. Without recovery that would pin the device offline permanently.
    /// </para>
    ///
    /// <para>
    /// Recovery is one extra attempt, not a loop: a second refusal after a fresh registration is
    /// a genuine rejection and must surface as such.
    /// </para>
    /// </summary>
    private async Task ReserveWithDeviceRecoveryAsync(AiReservationRequest request, CancellationToken cancellationToken)
    {
        try
        {
            await ReserveOnceAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (DomainException ex) when (ex.Code == "DEVICE_NOT_ACTIVE")
        {
            // Forget the cached registration so the retry registers the install again. If the
            // second attempt refuses, that is the answer, and it surfaces.
            await devices.ForgetAsync(cancellationToken).ConfigureAwait(false);
            // Runs once; this call can throw DEVICE_NOT_ACTIVE again, and it then reaches the
            // caller unchanged.
            await ReserveOnceAsync(request, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task ReserveOnceAsync(AiReservationRequest request, CancellationToken cancellationToken)
    {
        // Resolved on every attempt so the retry after ForgetAsync picks up the freshly registered
        // id.
        Guid deviceId = await devices.EnsureAsync(cancellationToken).ConfigureAwait(false);

        await api.ReserveUsageAsync(
            request.IdempotencyKey,
            new ReserveUsageRequest
            {
                DeviceId = deviceId,
                OperationType = request.Operation,
                Model = request.Model,
                EstimatedInputTokens = request.EstimatedInputTokens,
                EstimatedCostUsd = request.EstimatedCostUsd,
            },
            cancellationToken).ConfigureAwait(false);
    }
}
