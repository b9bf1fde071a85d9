using System.Text.Json;
using Garnorix.MailAi.Application.Services;
using Garnorix.MailAi.Domain.Serialization;
using Garnorix.MailAi.Storage;

namespace Garnorix.MailAi.Application.Service;

/// <summary>
/// Runs a work cycle at start, then each interval and on a sync-now request, unless paused. Every
/// change of its status raises StatusChanged and is written to the status file, in the shape a
/// failed start writes there.
/// </summary>
public sealed class ServiceRuntime
{
    private readonly BackgroundWorkEngine _work;
    private readonly AppPaths _paths;
    private readonly TimeProvider _clock;
    private readonly TimeSpan _interval;
    private readonly string _version;
    private readonly int _processId;
    private readonly SemaphoreSlim _wake = new(0);
    private readonly object _gate = new();
    private ServiceState _state = ServiceState.Stopped;
    private DateTimeOffset? _updatedAt;
    private DateTimeOffset? _lastSyncAt;
    private int _syncRuns;
    private int _autoAnalysisOperations;
    private string? _lastError;
    private bool _syncRequested;
    private volatile bool _stopRequested;

    public ServiceRuntime(BackgroundWorkEngine work, AppPaths paths, TimeProvider clock, TimeSpan interval, string version, int processId)
    {
        _work = work;
        _paths = paths;
        _clock = clock;
        _interval = interval;
        _version = version;
        _processId = processId;
    }

    /// <summary>Raised from whichever thread changed the status.</summary>
    public event EventHandler? StatusChanged;

    public ServiceStatus Snapshot()
    {
        lock (_gate)
        {
            return new ServiceStatus
            {
                State = _state,
                UpdatedAt = _updatedAt,
                LastSyncAt = _lastSyncAt,
                SyncRuns = _syncRuns,
                AutoAnalysisOperations = _autoAnalysisOperations,
                LastError = _lastError,
            };
        }
    }

    public void Pause() => Change(() => _state = _state == ServiceState.Running ? ServiceState.Paused : _state);

    /// <summary>A cycle that fell due while paused runs at once.</summary>
    public void Resume()
    {
        Change(() => _state = _state == ServiceState.Paused ? ServiceState.Running : _state);
        _wake.Release();
    }

    public void RequestSyncNow()
    {
        lock (_gate) _syncRequested = true;
        _wake.Release();
    }

    public void RequestStop()
    {
        _stopRequested = true;
        _wake.Release();
    }

    /// <summary>Returns on a stop request; an exception other than cancellation leaves the state Error.</summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var end = ServiceState.Stopped;
        Change(() => _state = ServiceState.Running);
        try
        {
            var due = true;
            while (!_stopRequested)
            {
                if (due && Snapshot().State == ServiceState.Running)
                {
                    var result = await _work.RunCycleAsync(cancellationToken).ConfigureAwait(false);
                    Change(() =>
                    {
                        _syncRuns++;
                        _lastSyncAt = result.Error is null ? _clock.GetUtcNow() : _lastSyncAt;
                        _autoAnalysisOperations += result.AutoAnalysisOperations;
                        _lastError = result.Error;
                    });
                    due = false;
                }

                // A timeout means the interval has passed; a wake-up is a request, due only for sync-now.
                due |= !await _wake.WaitAsync(_interval, cancellationToken).ConfigureAwait(false);
                lock (_gate)
                {
                    due |= _syncRequested;
                    _syncRequested = false;
                }
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            end = ServiceState.Error;
            _lastError = e.GetType().Name;
            throw;
        }
        finally
        {
            Change(() => _state = end);
        }
    }

    private void Change(Action change)
    {
        lock (_gate)
        {
            change();
            _updatedAt = _clock.GetUtcNow();
            File.WriteAllText(_paths.ServiceStatusFile, JsonSerializer.Serialize(new ServiceStatusFile(
                _state.ToString().ToLowerInvariant(), _updatedAt, _lastError, _processId, _version,
                _lastSyncAt, _syncRuns, _autoAnalysisOperations), JsonDefaults.Options));
        }

        StatusChanged?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>
/// The status file: what ServiceRuntime writes, and what a failed start writes (Status, At, Code and ProcessId only).
/// </summary>
public sealed record ServiceStatusFile(
    string? Status, DateTimeOffset? At, string? Code, int ProcessId, string? Version,
    DateTimeOffset? LastSyncAt, int SyncRuns, int AutoAnalysisOperations);
