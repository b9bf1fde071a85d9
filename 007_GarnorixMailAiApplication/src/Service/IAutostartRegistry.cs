namespace Garnorix.MailAi.Application.Service;

/// <summary>
/// Reads and sets the per-user auto-start entry of the service.
/// </summary>
public interface IAutostartRegistry
{
    /// <summary>True while this application's auto-start entry exists.</summary>
    bool IsEnabled();

    /// <summary>
    /// Registers or clears the entry. <paramref name="command"/> is the COMPLETE command line
    /// written VERBATIM - callers must not assume quoting or trailing arguments survive.
    /// </summary>
    void Set(bool enabled, string command);
}
