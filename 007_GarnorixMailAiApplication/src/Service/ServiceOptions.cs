namespace Garnorix.MailAi.Application.Service;

/// <summary>
/// Startup switches of the background service, parsed like the desktop app's: names are
/// case-insensitive and unknown arguments are ignored.
/// </summary>
public sealed record ServiceOptions
{
    /// <summary>--data-dir DIR; empty means AppPaths.Default().</summary>
    public string? DataDirectory { get; init; }

    /// <summary>--interval MINUTES between scheduled cycles.</summary>
    public TimeSpan Interval { get; init; } = TimeSpan.FromMinutes(15);

    /// <summary>--no-tray: no tray icon; the process ends when the work ends.</summary>
    public bool NoTray { get; init; }

    public static ServiceOptions Parse(IReadOnlyList<string> args)
    {
        var options = new ServiceOptions();
        for (var i = 0; i < args.Count; i++)
        {
            string? next() => i + 1 < args.Count ? args[++i] : null;
            options = args[i].ToLowerInvariant() switch
            {
                "--data-dir" => options with { DataDirectory = next() },
                "--interval" => int.TryParse(next(), out var minutes) && minutes > 0
                    ? options with { Interval = TimeSpan.FromMinutes(minutes) }
                    : options,
                "--no-tray" => options with { NoTray = true },
                _ => options,
            };
        }

        return options;
    }
}
