/*
 * Resolves every on-disk location from one absolute root. The constructor normalizes the root, and
 * each directory and file path is recombined from it on every access. Default takes the root from
 * GARNORIX_DATA_DIR when that variable is set, and otherwise uses the per-user local application
 * data folder. EnsureCreated then makes the six directories before anything writes to them.
 */
namespace Garnorix.MailAi.Storage;

public sealed class AppPaths
{
    public AppPaths(string root)
    {
        if (string.IsNullOrWhiteSpace(root))
            throw new ArgumentException("The data root must not be empty.", nameof(root));
        // GetFullPath makes a relative root absolute against the current directory, so a root of
        // "x" run from C:\work becomes C:\work\x, and later paths don't shift if the current
        // directory changes.
        Root = Path.GetFullPath(root);
    }

    public string Root { get; }

    /// <summary>Environment variable that overrides the local data root.</summary>
    public const string DataDirEnvironmentVariable = "GARNORIX_DATA_DIR";

    public string DataDirectory => Path.Combine(Root, "data");

    public string DatabasePath => Path.Combine(DataDirectory, "garnorix.db");

    public string BackupDirectory => Path.Combine(Root, "backups");

    public string LogDirectory => Path.Combine(Root, "logs");

    public string DiagnosticsDirectory => Path.Combine(Root, "diagnostics");

    public string ServiceDirectory => Path.Combine(Root, "service");

    public string UpdatesDirectory => Path.Combine(Root, "updates");

    public string ServiceStatusFile => Path.Combine(ServiceDirectory, "status.json");

    public static AppPaths Default()
    {
        var overridden = Environment.GetEnvironmentVariable(DataDirEnvironmentVariable);
        // A whitespace-only value counts as unset and falls through to the installed default.
        if (!string.IsNullOrWhiteSpace(overridden))
            return new AppPaths(overridden);

        return InstalledDefault();
    }

    public static AppPaths InstalledDefault()
        => new(
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GarnorixMailAi"));

    public AppPaths EnsureCreated()
    {
        foreach (var directory in new[] { DataDirectory, BackupDirectory, LogDirectory, DiagnosticsDirectory, ServiceDirectory, UpdatesDirectory })
            Directory.CreateDirectory(directory);

        // Returning the same instance lets callers chain Default().EnsureCreated().
        // CreateDirectory does nothing for folders that already exist, so calling this again is
        // harmless.
        return this;
    }
}
