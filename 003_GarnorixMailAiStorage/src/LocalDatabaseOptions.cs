namespace Garnorix.MailAi.Storage;

/// <summary>Where the local database and its pre-migration backups live.</summary>
public sealed record LocalDatabaseOptions(string DatabasePath, string BackupDirectory, int MaxBackups = 5)
{
    public static LocalDatabaseOptions From(AppPaths paths) => new(paths.DatabasePath, paths.BackupDirectory);
}
