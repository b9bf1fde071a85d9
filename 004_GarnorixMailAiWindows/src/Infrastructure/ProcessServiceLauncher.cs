using System.Diagnostics;
using System.IO;
using Garnorix.MailAi.Application.Service;
using Garnorix.MailAi.Storage;

namespace Garnorix.MailAi.Windows.Infrastructure;

/// <summary>Starts the background service that is installed beside the app.</summary>
public sealed class ProcessServiceLauncher : IServiceProcessLauncher
{
    private const string ExecutableName = "Garnorix.MailAi.BackgroundService.exe";

    public string? FindExecutable()
    {
        var path = Path.Combine(AppContext.BaseDirectory, ExecutableName);
        return File.Exists(path) ? path : null;
    }

    /// <summary>A started process is not tied to this one, so it outlives the app.</summary>
    public void Start(string executable, AppPaths paths)
    {
        var start = new ProcessStartInfo(executable) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(executable)! };
        start.ArgumentList.Add("--data-dir");
        start.ArgumentList.Add(paths.Root);
        Process.Start(start)?.Dispose();
    }
}
