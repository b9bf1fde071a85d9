namespace Garnorix.MailAi.Application;

/// <summary>
/// Whether the app is pointed at the real backend or the sandbox one.
/// </summary>
public enum AppMode
{
    /// <summary>
    /// Sandbox is 0, so a default or unset value points at the sandbox backend, not production.
    /// </summary>
    Sandbox = 0,
    Production = 1,
}
