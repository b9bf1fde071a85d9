/*
 * Controls the background service from the desktop app. Each status request or command is sent as
 * one text line over the named pipe for the data folder, and one reply line is read back.
 * SendAsync returns null when nothing answers. Status then falls back to the status file, while
 * commands throw SERVICE_UNAVAILABLE. Starting the service and setting autostart bypass the pipe:
 * they locate the executable through the launcher and pass the data folder.
 */
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using Garnorix.MailAi.Application.Service;
using Garnorix.MailAi.Application.Services;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Serialization;
using Garnorix.MailAi.Storage;

namespace Garnorix.MailAi.Windows.Infrastructure;

/// <summary>
/// The desktop's side of the background service: commands go through its pipe; when nothing
/// answers, the status file tells the last state (Error after a failed start, otherwise Stopped).
/// </summary>
public sealed class WindowsServiceController : IBackgroundServiceController
{
    /// <summary>
    /// Bounds how long each call waits when no service is listening.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(1);

    private readonly AppPaths _paths;
    private readonly IServiceProcessLauncher _launcher;
    private readonly IAutostartRegistry _autostart;

    public WindowsServiceController(AppPaths paths, TimeProvider clock, IServiceProcessLauncher launcher, IAutostartRegistry autostart)
    {
        _paths = paths;
        _launcher = launcher;
        _autostart = autostart;
    }

    public async Task<ServiceStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        var reply = await SendAsync(ServiceCommands.Status, cancellationToken);
        var status = reply is not null ? JsonSerializer.Deserialize<ServiceStatus>(reply, JsonDefaults.Options)! : ReadStatusFile();
        // The `with` copy replaces AutostartEnabled with the registry state, which overrides
        // whatever the service reported.
        return status with { AutostartEnabled = _autostart.IsEnabled() };
    }

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        // FindExecutable throws NOT_FOUND before anything is launched. Nothing here waits for the
        // started service to answer.
        _launcher.Start(FindExecutable(), _paths);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken = default) => CommandAsync(ServiceCommands.Stop, cancellationToken);

    public Task PauseAsync(CancellationToken cancellationToken = default) => CommandAsync(ServiceCommands.Pause, cancellationToken);

    public Task ResumeAsync(CancellationToken cancellationToken = default) => CommandAsync(ServiceCommands.Resume, cancellationToken);

    public Task SyncNowAsync(CancellationToken cancellationToken = default) => CommandAsync(ServiceCommands.SyncNow, cancellationToken);

    public Task SetAutostartAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        // Both paths are quoted so that spaces in them survive the Run command. Disabling passes
        // an empty command and never looks up the executable, so it works even when the program is
        // missing.
        _autostart.Set(enabled, enabled ? $"\"{FindExecutable()}\" --data-dir \"{_paths.Root}\"" : string.Empty);
        return Task.CompletedTask;
    }

    private string FindExecutable() => _launcher.FindExecutable()
        ?? throw new DomainException("NOT_FOUND", "The background service program was not found beside the app.");

    private async Task CommandAsync(string command, CancellationToken cancellationToken)
    {
        // A null reply means either no connection or a stream that ended before any line came
        // back.
        if (await SendAsync(command, cancellationToken) is null)
        {
            throw new DomainException("SERVICE_UNAVAILABLE", "The background service is not running.");
        }
    }

    /// <summary>Null when no service answers on this data folder's pipe.</summary>
    private async Task<string?> SendAsync(string command, CancellationToken cancellationToken)
    {
        // The pipe name is derived from the data folder paths, so the controller only reaches the
        // service for this data folder.
        await using var pipe = new NamedPipeClientStream(".", ServiceNaming.PipeName(_paths), PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await pipe.ConnectAsync(ConnectTimeout, cancellationToken);
            // Both reader and writer leave the pipe open because the pipe has its own await using.
            // AutoFlush pushes the command out before the read, which would otherwise wait on
            // unsent data.
            using var reader = new StreamReader(pipe, leaveOpen: true);
            await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
            await writer.WriteLineAsync(command.AsMemory(), cancellationToken);
            return await reader.ReadLineAsync(cancellationToken);
        }
        catch (Exception e) when (e is TimeoutException or IOException)
        {
            return null;
        }
    }

    private ServiceStatus ReadStatusFile()
    {
        // With no status file, a default ServiceStatus is returned.
        if (!File.Exists(_paths.ServiceStatusFile))
        {
            return new ServiceStatus();
        }

        var file = JsonSerializer.Deserialize<ServiceStatusFile>(File.ReadAllText(_paths.ServiceStatusFile), JsonDefaults.Options)!;
        return new ServiceStatus
        {
            State = file.Status == "error" ? ServiceState.Error : ServiceState.Stopped,
            UpdatedAt = file.At,
            LastSyncAt = file.LastSyncAt,
            SyncRuns = file.SyncRuns,
            AutoAnalysisOperations = file.AutoAnalysisOperations,
            LastError = file.Code,
        };
    }
}
