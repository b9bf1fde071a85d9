/*
 * Contract for driving and querying the background service from the app, plus the states and the
 * status record it reports back.
 */
using Garnorix.MailAi.Domain.Limits;

namespace Garnorix.MailAi.Application.Services;

public interface IBackgroundServiceController
{
    Task<ServiceStatus> GetStatusAsync(CancellationToken cancellationToken = default);

    Task StartAsync(CancellationToken cancellationToken = default);

    Task StopAsync(CancellationToken cancellationToken = default);

    Task PauseAsync(CancellationToken cancellationToken = default);

    Task ResumeAsync(CancellationToken cancellationToken = default);

    Task SyncNowAsync(CancellationToken cancellationToken = default);

    Task SetAutostartAsync(bool enabled, CancellationToken cancellationToken = default);
}

public enum ServiceState
{
    Stopped = 0,
    Running = 1,
    Paused = 2,
    Error = 3,
}

/// <summary>What the background service last reported; new() is a service that never ran.</summary>
public sealed record ServiceStatus
{
    /// <summary>
    /// Defaults to Stopped, so new() reads as a stopped service with no timestamps, no error and
    /// autostart off.
    /// </summary>
    public ServiceState State { get; init; }
    public DateTimeOffset? UpdatedAt { get; init; }
    public DateTimeOffset? LastSyncAt { get; init; }
    /// <summary>
    /// Counters that start at zero in a new() status.
    /// </summary>
    public int SyncRuns { get; init; }
    public int AutoAnalysisOperations { get; init; }
    public string? LastError { get; init; }
    public bool AutostartEnabled { get; init; }
}
