using Garnorix.MailAi.Storage;

namespace Garnorix.MailAi.Application.Service;

/// <summary>
/// Starts the service process, and knows which executable that is.
/// </summary>
public interface IServiceProcessLauncher
{
    /// <summary>
    /// The executable to start, or <c>null</c> when there is nothing of ours to start.
    /// </summary>
    string? FindExecutable();

    /// <summary>
    /// Starts the service DETACHED, so it outlives this process.
    /// </summary>
    void Start(string executable, AppPaths paths);
}
