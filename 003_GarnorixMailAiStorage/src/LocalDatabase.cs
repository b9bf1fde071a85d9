using Dapper;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Storage.Migrations;
using Garnorix.MailAi.Storage.Repositories;
using Garnorix.MailAi.Storage.Security;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Garnorix.MailAi.Storage;

/// <summary>
/// Owns the one local SQLite database and opens WAL connections with the project's required pragmas.
/// </summary>
public sealed class LocalDatabase : IDisposable
{
    private readonly LocalDatabaseOptions _options;
    private readonly MigrationRunner _runner;
    private readonly ILogger _logger;
    /// <summary>
    /// Allows one holder at a time and is taken only by MigrateAsync and RestoreFromBackupAsync.
    /// </summary>
    private readonly SemaphoreSlim _migrationGate = new(1, 1);

    public LocalDatabase(
        LocalDatabaseOptions options,
        MigrationRunner? runner = null,
        TimeProvider? clock = null,
        ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Runs at most once per process, guarded by an interlocked flag, so Dapper maps
        // underscored column names to properties before any query runs.
        SqliteMapping.EnsureConfigured();
        _options = options;
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        // When no runner is given, the default one shares this instance's clock and logger.
        _runner = runner ?? new MigrationRunner(null, clock, _logger);
    }

    /// <summary>
    /// Disposes only the gate; connections handed out by OpenAsync remain owned by their callers.
    /// </summary>
    public void Dispose() => _migrationGate.Dispose();

    public string DatabasePath => _options.DatabasePath;

    public MigrationRunner Migrations => _runner;

    /// <summary>Opens a short-lived connection for the caller; the caller owns disposal.</summary>
    public Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken = default)
        => OpenCoreAsync(enableWal: true, cancellationToken);

    private async Task<SqliteConnection> OpenCoreAsync(bool enableWal, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(_options.DatabasePath)!;
        // GetDirectoryName yields empty for a bare file name, which lives in the current
        // directory, so nothing is created in that case.
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        var connection = new SqliteConnection(BuildConnectionString(_options.DatabasePath));
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var pragma = connection.CreateCommand();
            // foreign_keys is a per-connection SQLite setting and is re-applied on every open,
            // whereas journal_mode = WAL persists in the file once set.
            pragma.CommandText = enableWal
                ? "PRAGMA foreign_keys = ON; PRAGMA journal_mode = WAL; PRAGMA synchronous = NORMAL;"
                : "PRAGMA foreign_keys = ON;";
            await pragma.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch (SqliteException ex)
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw new DomainException("STORAGE_FAILURE", "The local database could not be opened.", cause: ex);
        }
        catch (OperationCanceledException)
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// DefaultTimeout is in seconds. Pooling keeps native handles alive after Dispose, which is why
    /// ReleaseConnections rebuilds this exact string to find the pool.
    /// </summary>
    private static string BuildConnectionString(string databasePath) =>
        new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            ForeignKeys = true,
            DefaultTimeout = 5,
            Pooling = true
        }.ToString();

    public async Task<MigrationResult> MigrateAsync(CancellationToken cancellationToken = default)
    {
        await _migrationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            MigrationResult result;
            // The migration connection gets only foreign_keys and is closed before the next open.
            await using (var connection = await OpenCoreAsync(enableWal: false, cancellationToken).ConfigureAwait(false))
            {
                result = await _runner.MigrateAsync(connection, _options.DatabasePath, _options.BackupDirectory, _options.MaxBackups, cancellationToken).ConfigureAwait(false);
            }

            await using (var verification = await OpenAsync(cancellationToken).ConfigureAwait(false))
            {
            }

            // A database already at the latest version applies nothing and migrates without a log
            // line.
            if (result.AppliedVersions.Count > 0)
                _logger.LogInformation("Local database migrated from {From} to {To}.", result.PreviousVersion, result.CurrentVersion);
            return result;
        }
        finally
        {
            _migrationGate.Release();
        }
    }

    public async Task<DatabaseStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var version = await _runner.GetCurrentVersionAsync(connection, cancellationToken).ConfigureAwait(false);
        // The length counts only the main file, not the -wal sidecar, so recent writes may not
        // show yet. The size is 0 when the file is absent.
        var size = File.Exists(_options.DatabasePath) ? new FileInfo(_options.DatabasePath).Length : 0;
        return new DatabaseStatus(_options.DatabasePath, version, _runner.LatestKnownVersion, size);
    }

    /// <summary>
    /// Closes pooled native SQLite handles; required before replacing the file.
    /// </summary>
    public void ReleaseConnections() => ReleaseConnections(_options.DatabasePath);

    /// <summary>
    /// Pools are keyed by connection string, so this never-opened connection, built with the same
    /// string as OpenCoreAsync, selects exactly this file's pool.
    /// </summary>
    public static void ReleaseConnections(string databasePath)
    {
        using var sentinel = new SqliteConnection(BuildConnectionString(databasePath));
        SqliteConnection.ClearPool(sentinel);
    }

    public static void ReleaseAllConnections() => SqliteConnection.ClearAllPools();

    /// <summary>Removes the copies MigrationRunner.BackupAsync took before migrations.</summary>
    public void DeleteMigrationBackups()
    {
        // A missing backup folder means there is nothing to delete. Only files matching the
        // runner's backup pattern are removed, and anything else in the folder stays.
        if (!Directory.Exists(_options.BackupDirectory))
            return;

        foreach (var backup in Directory.EnumerateFiles(_options.BackupDirectory, MigrationRunner.BackupSearchPattern))
            File.Delete(backup);
    }

    /// <summary>Rebuilds the file, dropping the free pages that deleted rows leave behind.</summary>
    public async Task CompactAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await connection.ExecuteAsync(new CommandDefinition("VACUUM", cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    public async Task RestoreFromBackupAsync(string backupPath, CancellationToken cancellationToken = default)
    {
        // Checked before waiting on the gate, so a wrong path fails without blocking behind a
        // migration.
        if (!File.Exists(backupPath))
            throw new DomainException("NOT_FOUND", "The backup file does not exist.");

        await _migrationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // close all pooled connections first; SQLite may keep the file open
            ReleaseConnections();

            // The -wal and -shm sidecars go with the main file, since a leftover -wal from the old
            // database would otherwise be applied to the restored copy on the next open.
            foreach (var suffix in new[] { string.Empty, "-wal", "-shm" })
            {
                var sidecar = _options.DatabasePath + suffix;
                if (File.Exists(sidecar))
                    File.Delete(sidecar);
            }

            // overwrite: false holds because the target was just deleted; if the file reappeared
            // meanwhile, the copy throws instead of replacing it.
            File.Copy(backupPath, _options.DatabasePath, overwrite: false);
        }
        finally
        {
            _migrationGate.Release();
        }
    }
}
