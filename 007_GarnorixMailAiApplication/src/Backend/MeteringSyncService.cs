using Garnorix.MailAi.Application.Services;
using Garnorix.MailAi.Storage;

namespace Garnorix.MailAi.Application.Backend;

/// <summary>
/// Replays usage reports that could not be delivered when they were produced.
/// </summary>
public sealed class MeteringSyncService
{
    /// <summary>Result of one synchronisation pass.</summary>
    public sealed record SyncResult(int Pending, int Delivered, int Failed);

    /// <summary>
    /// Holds the undelivered reports that this service replays.
    /// </summary>
    private readonly LocalStore store;
    private readonly IBackendApi api;
    private readonly BackendSession session;
    private readonly DeviceRegistrar devices;
    /// <summary>
    /// Used to record whether the backend was reachable during a pass.
    /// </summary>
    private readonly ConnectivityService connectivity;

    /// <summary>
    /// All collaborators are shared with BackendUsageGate, so both see one device registration and
    /// one online state.
    /// </summary>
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
}
