using System.Security.Cryptography;
using System.Text;

using Garnorix.MailAi.Domain.Contracts;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Storage.Repositories;

namespace Garnorix.MailAi.Application.Backend;

/// <summary>
/// The identifier for one install on the backend.
///
/// <para>
/// The id and the fingerprint are cached together, against the account that minted them, so
/// a repeated call answers from the cache instead of registering the install again.
/// </para>
///
/// <para>
/// <b>Why the fingerprint is stored, not re-derived.</b> Keeping it means a re-registration
/// presents the same fingerprint as before, so the backend sees the same install rather than
/// a new device.
/// </para>
///
/// <para>
/// Registration requires a signed-in account. An install that is not signed in therefore has
/// no device and does no AI.
/// </para>
/// </summary>
public sealed class DeviceRegistrar
{
    private readonly IBackendApi api;
    private readonly BackendSession session;
    private readonly SettingsRepository settings;
    private readonly IDeviceFingerprintSource fingerprintSource;
    private readonly string? appVersion;

    /// <summary>
    /// Serialises registration on this instance. Without it, two concurrent first-callers
    /// (a reserve racing a usage sync) would each see an empty cache and register twice.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public DeviceRegistrar(
        IBackendApi api,
        BackendSession session,
        SettingsRepository settings,
        IDeviceFingerprintSource fingerprintSource,
        string? appVersion = null)
    {
        this.api = api;
        this.session = session;
        this.settings = settings;
        this.fingerprintSource = fingerprintSource;
        this.appVersion = appVersion;
    }

    /// <summary>
    /// Returns this install's device id, registering it first if necessary.
    /// Requires a signed-in account - see the type remarks.
    /// </summary>
    public async Task<Guid> EnsureAsync(CancellationToken cancellationToken = default)
    {
        BackendIdentity? identity = await session.GetIdentityAsync(cancellationToken).ConfigureAwait(false);
        // Checked before taking the gate so a signed-out caller never waits on another caller's
        // registration.
        if (identity is null)
        {
            throw new DomainException(
                "UNAUTHORIZED",
                "Sign in to your account to continue.",
                retryable: false);
        }

        // Cancellation while waiting throws before the try, so Release is never called for a slot
        // that was not taken.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            DeviceRegistration? cached = await settings
                .GetAsync<DeviceRegistration>("device_id", cancellationToken)
                .ConfigureAwait(false);

            // Only trust the cache for the account it was minted under - a sign-in as a
            // different user must register their own device, not reuse the previous one.
            if (cached is not null && cached.UserId == identity.UserId)
            {
                // A record cleared by ForgetAsync has UserId Guid.Empty, which no signed-in
                // identity matches, so it falls through to registration.
                return cached.DeviceId;
            }

            // ONE fingerprint per install. It is kept so a sign-in as a DIFFERENT USER
            // registers a device without also changing the hardware fingerprint.
            string fingerprint = cached?.Fingerprint ?? ComputeFingerprint();

            // If this throws, the cache is left as it was, so a later call tries again with the
            // same fingerprint.
            DeviceDto device = await api.RegisterDeviceAsync(
                new RegisterDeviceRequest
                {
                    DeviceName = Environment.MachineName.Length == 0
                        ? "Windows"
                        : Environment.MachineName,
                    DeviceFingerprintHash = fingerprint,
                    AppVersion = appVersion,
                    OsVersion = Environment.OSVersion.VersionString,
                },
                cancellationToken).ConfigureAwait(false);

            // Id, owner and fingerprint are written together so the next call can answer from the
            // cache.
            await settings.SetAsync(
                "device_id",
                new DeviceRegistration(device.Id, identity.UserId, fingerprint),
                cancellationToken).ConfigureAwait(false);

            return device.Id;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Forgets the cached device record while keeping the fingerprint, so a retry registers
    /// the SAME install again rather than minting a new one and consuming another seat.
    /// </summary>
    public async Task ForgetAsync(CancellationToken cancellationToken = default)
    {
        // Shares the gate with EnsureAsync so a forget cannot interleave with a registration in
        // progress.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            DeviceRegistration? current = await settings
                .GetAsync<DeviceRegistration>("device_id", cancellationToken)
                .ConfigureAwait(false);

            // With nothing cached there is nothing to keep, so the next EnsureAsync computes a
            // fresh fingerprint.
            if (current is not null)
            {
                await settings.SetAsync(
                    "device_id",
                    current with { UserId = Guid.Empty },
                    cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Hashes the host's own identifier, so the fingerprint does not depend on anything the
    /// application itself stores.
    ///
    /// <para>
    /// Reading the identifier is delegated to <see cref="IDeviceFingerprintSource"/>.
    /// <b>If the identifier is absent</b> a random installation id is substituted,
    /// which registers a distinct device.
    /// </para>
    /// </summary>
    private string ComputeFingerprint()
    {
        string? machineId = fingerprintSource.ReadMachineIdentifier();

        // Blank counts as absent, so whitespace is never hashed as an identifier.
        if (string.IsNullOrWhiteSpace(machineId))
        {
            machineId = "installation:" + Guid.NewGuid().ToString("N");
        }

        // The prefix keeps this hash distinct from a plain hash of the same identifier; output is
        // 64 lowercase hex characters.
        return Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes("garnorix.mailai.next.device.v1|" + machineId)))
            .ToLowerInvariant();
    }
}
