namespace Garnorix.MailAi.Application.Services;

/// <summary>Used when no controller is given (the service itself, tests): reports Stopped, does nothing.</summary>
public sealed class NullBackgroundServiceController : IBackgroundServiceController
{
    public Task<ServiceStatus> GetStatusAsync(CancellationToken cancellationToken = default) => Task.FromResult(new ServiceStatus());

    public Task StartAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task PauseAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task ResumeAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task SyncNowAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task SetAutostartAsync(bool enabled, CancellationToken cancellationToken = default) => Task.CompletedTask;
}
