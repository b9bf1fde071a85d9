namespace Garnorix.MailAi.Application.Services;

/// <summary>The last known online state, set by a probe or reported by a backend call.</summary>
public sealed class ConnectivityService
{
    private readonly IConnectivityProbe _probe;

    public ConnectivityService(IConnectivityProbe probe)
    {
        _probe = probe;
    }

    public bool IsOnline { get; private set; } = true;

    /// <summary>Raised only when the state changes.</summary>
    public event EventHandler? StatusChanged;

    public async Task<bool> CheckAsync(CancellationToken cancellationToken = default)
    {
        Report(await _probe.ProbeAsync(cancellationToken).ConfigureAwait(false));
        return IsOnline;
    }

    public void Report(bool online)
    {
        if (IsOnline == online)
        {
            return;
        }

        IsOnline = online;
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>Sandbox mode: nothing to reach, so always online.</summary>
public sealed class AlwaysOnlineProbe : IConnectivityProbe
{
    public Task<bool> ProbeAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);
}
