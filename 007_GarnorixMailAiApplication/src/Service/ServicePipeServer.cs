using System.IO.Pipes;
using System.Text.Json;
using Garnorix.MailAi.Domain.Serialization;

namespace Garnorix.MailAi.Application.Service;

/// <summary>
/// The local command pipe: one ServiceCommands word per connection, answered with one line: the
/// status as JSON for "status", "ok" for the other commands, "invalid" for anything else.
/// </summary>
public sealed class ServicePipeServer
{
    private readonly ServiceRuntime _runtime;
    private readonly string _pipeName;

    public ServicePipeServer(ServiceRuntime runtime, string pipeName)
    {
        _runtime = runtime;
        _pipeName = pipeName;
    }

    /// <summary>Serves until cancelled, then returns without throwing.</summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var next = Listen();
        while (!cancellationToken.IsCancellationRequested)
        {
            await using var pipe = next;
            try
            {
                await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                // The next instance listens before this one closes, so a client that connects
                // meanwhile is never dropped with the closing one.
                next = Listen();
                using var reader = new StreamReader(pipe, leaveOpen: true);
                await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
                var command = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
                await writer.WriteLineAsync(Handle(command ?? string.Empty).AsMemory(), cancellationToken).ConfigureAwait(false);
                if (OperatingSystem.IsWindows())
                {
                    // Otherwise closing the server end could drop the answer before the client reads it.
                    pipe.WaitForPipeDrain();
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (IOException)
            {
                // The client went away mid-request; serve the next one.
            }
        }
        await next.DisposeAsync().ConfigureAwait(false);
    }

    private NamedPipeServerStream Listen() => new(_pipeName, PipeDirection.InOut, 2,
        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    private string Handle(string command)
    {
        switch (command)
        {
            case ServiceCommands.Status:
                return JsonSerializer.Serialize(_runtime.Snapshot(), JsonDefaults.Options);
            case ServiceCommands.Pause:
                _runtime.Pause();
                break;
            case ServiceCommands.Resume:
                _runtime.Resume();
                break;
            case ServiceCommands.SyncNow:
                _runtime.RequestSyncNow();
                break;
            case ServiceCommands.Stop:
                _runtime.RequestStop();
                break;
            default:
                return "invalid";
        }

        return "ok";
    }
}
