using System.Reflection;
using System.Runtime.InteropServices;
using Garnorix.MailAi.Ai.Providers;

namespace Garnorix.MailAi.Application;

/// <summary>
/// Settings that vary by environment. Loaded once at startup, immutable.
/// <see cref="AppConfigLoader"/> owns precedence:
///   1. environment variables        2. config.json (user-saved choice)
///   3. dev.local.json               4. release.json                 5. built-in defaults
/// </summary>
public sealed record AppOptions
{
    /// <summary>
    /// No initializer: with no layer setting a mode, this stays default(AppMode).
    /// </summary>
    public AppMode Mode { get; init; }

    /// <summary>Root of the backend endpoints.</summary>
    public string BackendBaseUrl { get; init; } = "http://localhost:5080";

    public int BackendTimeoutSeconds { get; init; } = 20;

    /// <summary>The one AI provider.</summary>
    public AiProviderOptions Ai { get; init; } = AiProviderOptions.MockDefaults;

    /// <summary>
    /// The self-update public key, taken from release.json.
    /// </summary>
    public string? UpdatePublicKey { get; init; }

    /// <summary>
    /// Host allowlist for update downloads, taken from release.json.
    /// </summary>
    public IReadOnlyList<string> UpdateAllowedHosts { get; init; } = [];

    /// <summary>
    /// Only GARNORIX_SANDBOX_LIMIT overrides this value.
    /// </summary>
    public int SandboxMonthlyAiLimit { get; init; } = 20;

    /// <summary>Messages fetched per page of a folder.</summary>
    public int SyncPageSize { get; init; } = 50;

    public int MaxMessagesPerFolder { get; init; } = 300;

    /// <summary>Caps the per-thread body fetches.</summary>
    public int MaxThreadBodyFetches { get; init; } = 8;

    /// <summary>Maximum automation operations per single run.</summary>
    public int AutomationMaxOperationsPerRun { get; init; } = 10;

    /// <summary>How long a cached entitlement stays valid.</summary>
    public TimeSpan EntitlementCacheTtl { get; init; } = TimeSpan.FromHours(6);

    public bool IsSandbox => Mode == AppMode.Sandbox;
}

/// <summary>
/// The application's version (<see cref="Current"/>) plus OS and runtime descriptions.
/// </summary>
public sealed record AppInfo(string Version, string OsDescription, string RuntimeDescription)
{
    /// <summary>
    /// Computed once on first access and then reused.
    /// </summary>
    public static AppInfo Current { get; } = Read();

    private static AppInfo Read()
    {
        // GetEntryAssembly can be null when the entry point is not managed code; this assembly is
        // used instead.
        var assembly = Assembly.GetEntryAssembly() ?? typeof(AppInfo).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString() ?? "unknown";

        // Drop a build-metadata suffix ('+<sha>') and keep the plain version.
        var separator = informational.IndexOf('+');
        // Example: "1.4.2+abc123" gives "1.4.2"; a '+' at index 0 leaves the string whole.
        var version = separator > 0 ? informational[..separator] : informational;
        return new AppInfo(version, RuntimeInformation.OSDescription, RuntimeInformation.FrameworkDescription);
    }
}
