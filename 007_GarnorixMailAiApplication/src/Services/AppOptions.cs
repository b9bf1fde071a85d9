namespace Garnorix.MailAi.Application.Services;

/// <summary>Application-level runtime switches.</summary>
public sealed class AppOptions
{
    /// <summary><c>true</c> to use the deterministic mock provider instead of calling the real AI provider (tests,
    /// development).</summary>
    public bool UseMockProvider { get; set; }

    /// <summary>Override for the licensing service base URL (empty / <c>null</c> uses the built-in default).</summary>
    public string? LicensingBaseUrl { get; set; }

    /// <summary>Override for the local mail-ingestion gateway port (<c>0</c> uses the built-in default; another
    /// installed product may already use it).</summary>
    public int IngestionPort { get; set; }

    /// <summary>Automation safety cap: never more than this many AI calls in one automation run.</summary>
    public int AutomationMaxOperationsPerRun { get; set; } = 30;

    /// <summary>Maximum conversation messages whose text is fetched when building a thread summary.</summary>
    public int MaxThreadBodyFetches { get; set; } = 5;
}
