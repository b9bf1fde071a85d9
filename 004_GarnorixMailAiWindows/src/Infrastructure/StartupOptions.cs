/*
 * Holds the startup switches parsed from command-line arguments, along with the JSON records for a
 * smoke run's report and its steps.
 */
namespace Garnorix.MailAi.Windows.Infrastructure;

/// <summary>
/// Startup switches of the desktop app.
/// </summary>
public sealed record StartupOptions
{
    public bool HeadlessSmoke { get; init; }

    public bool UiSmoke { get; init; }

    public string? ResultFile { get; init; }

    public string? ScreenshotDirectory { get; init; }

    public string? DataDirectory { get; init; }

    public bool AllowMultipleInstances { get; init; }

    public string? ProductionPhase { get; init; }

    /// <summary>
    /// Either smoke mode counts as an automated run.
    /// </summary>
    public bool IsAutomated => HeadlessSmoke || UiSmoke;

    /// <summary>
    /// Flags are matched case-insensitively, and unknown arguments are skipped. Values keep their
    /// case because they come straight from args. A later flag overrides an earlier one. For
    /// example, ["--RESULT", "out.json", "--smoke-test"] gives ResultFile "out.json", HeadlessSmoke
    /// true and AllowMultipleInstances true.
    /// </summary>
    public static StartupOptions Parse(IReadOnlyList<string> args)
    {
        StartupOptions options = new();
        for (int i = 0; i < args.Count; i++)
        {
            // Consumes the next argument by moving i forward, so that value is not parsed as a
            // flag; a flag in last place gets null. A value is taken as it is, even when it looks
            // like another flag.
            string? next() => i + 1 < args.Count ? args[++i] : null;
            options = args[i].ToLowerInvariant() switch
            {
                "--smoke-test" => options with { HeadlessSmoke = true, AllowMultipleInstances = true },
                "--ui-smoke" => options with { UiSmoke = true, AllowMultipleInstances = true },
                "--result" => options with { ResultFile = next() },
                "--screenshots" => options with { ScreenshotDirectory = next() },
                "--data-dir" => options with { DataDirectory = next() },
                "--allow-multiple-instances" => options with { AllowMultipleInstances = true },
                "--production-phase" => options with { ProductionPhase = next() },
                _ => options,
            };
        }

        return options;
    }
}

/// <summary>Result of the headless scenario, serialized to JSON with --result.</summary>
public sealed record SmokeReport(
    bool Ok,
    string Mode,
    string Version,
    string DataDirectory,
    IReadOnlyList<SmokeStep> Steps,
    string? Failure);

/// <summary>One step of a smoke run: its name, outcome, detail text and duration.</summary>
public sealed record SmokeStep(string Name, bool Ok, string Detail, long ElapsedMs);
