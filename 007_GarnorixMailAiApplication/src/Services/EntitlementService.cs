using Garnorix.MailAi.Diagnostics;
using Garnorix.MailAi.Domain.Licensing;
using Garnorix.MailAi.Domain.Limits;
using Garnorix.MailAi.Storage;

namespace Garnorix.MailAi.Application.Services;

/// <summary>Where features may look to learn the plan and remaining allowance (design §27.2).</summary>
public interface IEntitlementProvider
{
    /// <summary>The latest local snapshot, or <c>null</c> when nothing is cached yet.</summary>
    Task<EntitlementSnapshot?> GetCachedAsync(CancellationToken cancellationToken = default);
}

/// <summary>Talks to the licensing backend, caches the signed snapshot, records operations (design §27.2–27.4).</summary>
public sealed class EntitlementService : IEntitlementProvider
{
    private readonly LocalStore _store;
    private readonly LicenseClient _client;
    private readonly ClientIdentity _identity;
    private readonly DeviceCredentialService _credentials;
    private readonly LicenseVerifier _verifier;
    private readonly OperationJournal _journal;
    private readonly AppOptions _options;
    private readonly TimeProvider _clock;
    private readonly IDiagnosticSink _diagnostics;

    public EntitlementService(LocalStore store, LicenseClient client, ClientIdentity identity,
        DeviceCredentialService credentials, LicenseVerifier verifier, OperationJournal journal,
        AppOptions options, TimeProvider clock, IDiagnosticSink diagnostics)
    {
        _store = store;
        _client = client;
        _identity = identity;
        _credentials = credentials;
        _verifier = verifier;
        _journal = journal;
        _options = options;
        _clock = clock;
        _diagnostics = diagnostics;
    }

    /// <summary>The latest local snapshot, or <c>null</c> when nothing is cached yet.</summary>
    public async Task<EntitlementSnapshot?> GetCachedAsync(CancellationToken cancellationToken = default) =>
        (await _store.Settings.GetAsync(SettingKeys.Entitlement, cancellationToken).ConfigureAwait(false)) is { } raw
            ? LicenseClient.ParseSnapshot(raw)
            : null;

    /// <summary>Plans and usage from the server; the cache stays untouched (e.g. for a "see plans" dialog).</summary>
    public async Task<PlanCatalog?> GetPlansAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            return await _client.GetPlansAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await _diagnostics.WarningAsync("license", "PLANS_FAILED", ex.GetType().Name, _clock, cancellationToken).ConfigureAwait(false);
            return null;
        }
    }

    /// <summary>Ensure the device is known and governed, fetch a fresh signed snapshot and cache it (design §27.3).</summary>
    public async Task<PreparedEntitlement?> RefreshAsync(AiOperationType? pendingOperation = null,
        CancellationToken cancellationToken = default)
    {
        PreparedEntitlement? prepared;
        try
        {
            // Any exception while preparing is logged and turns into null, so callers see a
            // missing refresh rather than an error. Errors from the refresh call itself still
            // propagate.
            prepared = await PrepareAsync(pendingOperation, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await _diagnostics.WarningAsync("license", "REFRESH_FAILED", ex.GetType().Name, _clock, cancellationToken).ConfigureAwait(false);
            return null;
        }

        if (prepared is not null)
        {
            var bundle = await _client.RefreshAsync(prepared.Challenge, prepared.Json, cancellationToken).ConfigureAwait(false);
            await CacheAsync(bundle, cancellationToken).ConfigureAwait(false);
        }

        return prepared;
    }

    private async Task<PreparedEntitlement?> PrepareAsync(AiOperationType? pendingOperation, CancellationToken cancellationToken)
    {
        var current = await _verifier.GetStateAsync(_clock.GetUtcNow(), cancellationToken).ConfigureAwait(false);
        // A revoked or replaced device gets no refresh attempt, and a new credential is never
        // issued for it.
        if (current.State is EntitlementState.RevokedDevice or EntitlementState.ReplacedByInstallation)
            return null; // never spend credentials on a refresh that cannot be trusted

        byte[]? secret;
        string installationId;
        // An empty lookup key means no credential has been issued yet, so a new one is issued.
        // Otherwise the stored secret is loaded.
        if (current.LookupKey.Length > 0)
        {
            secret = await _credentials.LoadSecretAsync(current.LookupKey, cancellationToken).ConfigureAwait(false);
            installationId = current.InstallationId;
        }
        else
        {
            var issued = await _credentials.IssueAsync(cancellationToken).ConfigureAwait(false);
            secret = issued.Secret.ToArray();
            installationId = issued.InstallationId;
        }

        // A known lookup key whose secret can no longer be loaded stops the refresh without
        // contacting the server.
        if (secret is null) return null;

        var challenge = await _client.CreateChallengeAsync(new ChallengeRequest
        {
            InstallationId = installationId,
            Device = Device(),
            Lifecycle = "refresh",
            LookupKey = current.LookupKey.Length == 0 ? null : Convert.ToBase64String(current.LookupKey),
        }, cancellationToken).ConfigureAwait(false);

        var request = new TokenRequest
        {
            ChallengeId = challenge.ChallengeId,
            InstallationId = installationId,
            Nonce = challenge.Nonce,
            AppVersion = _identity.ApplicationVersion,
        };
        // With a pending operation, a new journal entry is created. Without one, an already queued
        // entry is claimed, so a plain refresh can carry a deferred operation along with it.
        var pending = pendingOperation is { } kind
            ? _journal.Enqueue(kind, Guid.NewGuid())
            : await _journal.ClaimAsync(cancellationToken).ConfigureAwait(false);

        if (pending is not null) request.RequestId = pending.RequestId;

        if (pending is not null)
        {
            request.Operation = new OperationPayload
            {
                Kind = pending.Kind.ToString(),
                Reference = pending.Reference.ToString(),
                ScopeKey = pending.Reference.ToString(),
            };
        }

        // The request is signed before serialisation. Changing any field after this point would
        // invalidate the signature.
        LicenseClient.Sign(request, secret);
        var json = LicenseClient.ToJson(request);
        // The last value is 1 when an operation rides along with the refresh, and 0 when it does
        // not.
        return new PreparedEntitlement(challenge, json, pending is null ? 0 : 1);
    }

    /// <summary>Refresh to ask whether a deferred operation may run (design §27.3). When no server prepare
    /// returns its request id, the operation is reserved after the immediate refresh completes.</summary>
    public async Task<EntitlementAuthorization> RequestAuthorizationAsync(AiOperationType operation, Guid reference, CancellationToken cancellationToken = default)
    {
        var prepared = await PrepareAsync(operation, cancellationToken).ConfigureAwait(false);
        // Any prepare outcome of null is reported as OFFLINE, including a revoked device or a
        // missing secret. Exceptions from PrepareAsync propagate here, unlike in RefreshAsync.
        if (prepared is null) return new EntitlementAuthorization(false, "OFFLINE", null);
        var result = await _client.RefreshAsync(prepared.Challenge, prepared.Json, cancellationToken).ConfigureAwait(false);
        // The snapshot is cached before Allowed is checked, so a refusal still updates the local
        // plan state.
        await CacheAsync(result, cancellationToken).ConfigureAwait(false);
        if (!result.Allowed) return new EntitlementAuthorization(false, result.Reason, null);
        // The reservation is recorded only after the server allowed the operation.
        await _journal.ReserveRequestIdAsync(operation, reference, prepared.Challenge.RequestId, cancellationToken).ConfigureAwait(false);
        return new EntitlementAuthorization(true, "SERVER_RESERVATION", prepared.Challenge.RequestId);
    }

    /// <summary>Ask the signed service whether an operation may run. The device signs; the server judges
    /// (design §24.3). Returns <c>null</c> when the operation is not tracked server-side.</summary>
    public async Task<AuthorizationResult?> AuthorizeAsync(AiOperationType operation, Guid reference,
        CancellationToken cancellationToken = default)
    {
        var pending = await _journal.ClaimAsync(cancellationToken).ConfigureAwait(false);
        // With nothing queued in the journal there is nothing to authorise. The operation and
        // reference parameters do not change which entry gets claimed.
        if (pending is null) return null;

        var challenge = await _client.CreateChallengeAsync(new ChallengeRequest
        {
            InstallationId = pending.Request.InstallationId!,
            Device = Device(),
            Lifecycle = "authorization",
        }, cancellationToken).ConfigureAwait(false);

        byte[] secret;
        try
        {
            // A missing credential marks the claimed entry rejected instead of leaving it claimed.
            secret = await _credentials.LoadSecretAsync(pending.LookupKey, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("The device credential is no longer available.");
        }
        catch
        {
            _journal.MarkRejected(pending.RequestId);
            throw;
        }

        pending.Request.ChallengeId = challenge.ChallengeId;
        // The journal request id doubles as the idempotency key, so resending the same entry can
        // be recognised as the same operation.
        pending.Request.IdempotencyKey = pending.RequestId.ToString("N");
        pending.Request.Nonce = challenge.Nonce;
        LicenseClient.Sign(pending.Request, secret);

        AuthorizationResult result;
        try
        {
            result = await _client.AuthorizeAsync(pending.Request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A transport or server failure marks the entry failed, which is distinct from
            // rejected, and the exception is rethrown.
            _journal.MarkFailed(pending.RequestId, ex.Message);
            throw;
        }

        await CacheAsync(result, cancellationToken).ConfigureAwait(false);
        // The entry is marked only after the snapshot is cached, so the journal state always
        // follows the cached state.
        if (result.Allowed) _journal.MarkAuthorized(pending.RequestId);
        else _journal.MarkRejected(pending.RequestId);

        return result;
    }

    private Task CacheAsync(SnapshotBundle bundle, CancellationToken cancellationToken) =>
        _store.Settings.SetAsync(SettingKeys.Entitlement, bundle.Json, _clock.GetUtcNow(), cancellationToken);

    private DeviceIdentity Device()
    {
        var device = ApplicationClient.Current.Device;
        return new DeviceIdentity
        {
            Platform = device.Platform,
            OsVersion = device.OsVersion,
            MachineClass = device.MachineClass,
            AppBuildFlavor = _identity.AppBuildFlavor,
        };
    }
}

/// <summary>A locally signed service outcome that may be consumed once by the matching user action.</summary>
public sealed record EntitlementAuthorization(bool Allowed, string Reason, Guid? RequestId);

/// <summary>Built-in default used when the configured URL is empty. The licensing service is a public
/// customer-account service, so this is not an internal-service member binding (design §12.5).</summary>
public static class LicensingDefaults
{
    public const string BaseUrl = "https://services.licensing.example";
}
