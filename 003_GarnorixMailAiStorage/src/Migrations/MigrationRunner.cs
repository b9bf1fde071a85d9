/*
 * Brings a SQLite database up to the newest version in a sorted list of SQL migrations and records
 * each one in a schema_migrations table. The constructor takes a supplied list or the embedded
 * resources, sorts it by version and rejects duplicates; LatestKnownVersion is the last entry.
 * MigrateAsync reads the applied rows and stops if the database is newer than the list or an
 * applied checksum no longer matches. It then backs up a non-empty database with BackupAsync and
 * runs each pending migration, together with its history row, in its own transaction. A failure
 * rolls back only that migration; earlier ones from the same run stay committed.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Dapper;
using Garnorix.MailAi.Diagnostics;
using Garnorix.MailAi.Domain.Errors;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Garnorix.MailAi.Storage.Migrations;

/// <summary>
/// Versioned local-database migrations. Migrations are embedded SQL resources named
/// <c>migrations/NNNN_description.sql</c>; they are applied in order inside one
/// transaction each, and the version table records what has been applied.
/// </summary>
public sealed class MigrationRunner
{
    /// <summary>
    /// Interpolated into every SQL statement here because a table name cannot be bound as a
    /// parameter.
    /// </summary>
    private const string MigrationTable = "schema_migrations";

    /// <summary>Matches every backup BackupAsync names, whatever its version and stamp.</summary>
    internal const string BackupSearchPattern = "garnorix-v*.db";

    /// <summary>
    /// Ascending by version with no repeats, as the constructor enforces; LatestKnownVersion and
    /// the pending selection depend on that order.
    /// </summary>
    private readonly IReadOnlyList<Migration> _migrations;
    private readonly TimeProvider _clock;
    private readonly ILogger _logger;

    public MigrationRunner(IReadOnlyList<Migration>? migrations = null, TimeProvider? clock = null, ILogger? logger = null)
    {
        // Sorted again because a caller-supplied list need not be in order.
        _migrations = (migrations ?? LoadEmbedded()).OrderBy(m => m.Version).ToList();
        _clock = clock ?? TimeProvider.System;
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        // The first version seen more than once fails construction; two entries with version 3
        // give "Duplicate migration version 3."
        var duplicate = _migrations.GroupBy(m => m.Version).FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null)
        {
            throw new InvalidOperationException($"Duplicate migration version {duplicate.Key}.");
        }
    }

    /// <summary>The highest version this build can apply.</summary>
    public int LatestKnownVersion => _migrations.Count == 0 ? 0 : _migrations[^1].Version;

    public IReadOnlyList<Migration> Migrations => _migrations;

    /// <summary>
    /// Version comes from the digits before the first underscore and the name from the rest, so
    /// "migrations/0002_add_index.sql" gives version 2, name "add_index"; resources without the
    /// prefix and suffix are ignored. Duplicates are not checked here.
    /// </summary>
    public static IReadOnlyList<Migration> LoadEmbedded(Assembly? assembly = null)
    {
        assembly ??= typeof(MigrationRunner).Assembly;
        var found = new List<Migration>();
        foreach (var resourceName in assembly.GetManifestResourceNames()
                     .Where(n => n.StartsWith("migrations/", StringComparison.Ordinal) && n.EndsWith(".sql", StringComparison.Ordinal)))
        {
            var stem = resourceName["migrations/".Length..^".sql".Length];
            var underscore = stem.IndexOf('_', StringComparison.Ordinal);
            // A leading or missing underscore fails, and NumberStyles.None rejects signs and
            // spaces, so "_x.sql", "-1_x.sql" or "abc_x.sql" throw, as does a number too large for
            // int.
            if (underscore <= 0 || !int.TryParse(stem[..underscore], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var version))
            {
                throw new InvalidOperationException($"Migration resource '{resourceName}' must be named NNNN_name.sql.");
            }

            using var stream = assembly.GetManifestResourceStream(resourceName)!;
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var sql = reader.ReadToEnd();
            found.Add(new Migration(version, stem[(underscore + 1)..], sql, ComputeChecksum(sql)));
        }

        return found.OrderBy(m => m.Version).ToList();
    }

    /// <summary>SHA-256 over the normalized SQL.</summary>
    public static string ComputeChecksum(string sql)
    {
        // Turning CRLF into LF and trimming lets the same SQL saved with other line endings or
        // outer whitespace hash identically; any other change alters the 64-character lowercase
        // hex result.
        var normalized = sql.Replace("\r\n", "\n", StringComparison.Ordinal).Trim();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized))).ToLowerInvariant();
    }

    /// <summary>
    /// Creates the table when missing, so a fresh database reports 0; COALESCE turns the NULL from
    /// MAX over no rows into 0.
    /// </summary>
    public async Task<int> GetCurrentVersionAsync(SqliteConnection connection, CancellationToken cancellationToken = default)
    {
        await EnsureMigrationTableAsync(connection, cancellationToken).ConfigureAwait(false);
        return await connection.ExecuteScalarAsync<int>(
            new CommandDefinition($"SELECT COALESCE(MAX(version), 0) FROM {MigrationTable}", cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Applies pending migrations in order. If the database already has a version, a backup
    /// is taken before the first pending migration runs; if a migration fails it is rolled
    /// back and the failure reported. If the database version is newer than this
    /// build understands, nothing is touched and a specific error is raised.
    /// </summary>
    public async Task<MigrationResult> MigrateAsync(SqliteConnection connection, string databasePath, string backupDirectory, int maxBackups = 5, CancellationToken cancellationToken = default)
    {
        await EnsureMigrationTableAsync(connection, cancellationToken).ConfigureAwait(false);

        var applied = (await connection.QueryAsync<AppliedRow>(
            new CommandDefinition($"SELECT version, name, checksum FROM {MigrationTable} ORDER BY version", cancellationToken: cancellationToken)).ConfigureAwait(false)).ToList();
        // Rows come back ordered by version, so the last one is the highest; no rows means version
        // 0.
        var currentVersion = applied.Count == 0 ? 0 : applied[^1].Version;

        // Checked before checksums and the backup; a database at 7 with a list ending at 5 fails
        // here.
        if (currentVersion > LatestKnownVersion)
        {
            throw new DomainException("DATABASE_TOO_NEW",
                $"The local database is at version {currentVersion} but this application only knows version {LatestKnownVersion}. " +
                "Install a newer version of the application; the database was not modified.");
        }

        // A migration that changed after it was applied is a hard stop — the database no
        // longer matches the code that will read it.
        foreach (var row in applied)
        {
            // An applied version absent from the list also counts as a mismatch.
            var local = _migrations.FirstOrDefault(m => m.Version == row.Version);
            if (local is null || !string.Equals(local.Checksum, row.Checksum, StringComparison.Ordinal))
            {
                throw new DomainException("MIGRATION_FAILED",
                    $"Migration {row.Version} ({row.Name}) differs from the version that was applied to this database. The database was not modified.");
            }
        }

        // Only versions above the highest applied one are pending; a lower version that has no
        // history row is not run.
        var pending = _migrations.Where(m => m.Version > currentVersion).ToList();
        if (pending.Count == 0)
        {
            // Nothing to apply, so no backup is taken and the version is unchanged.
            return new MigrationResult(currentVersion, currentVersion, Array.Empty<int>(), null);
        }

        string? backupPath = null;
        // Version 0 means no migration has been recorded, so there is nothing to back up; one
        // backup, labelled with the version before migrating, covers the whole batch.
        if (currentVersion > 0)
        {
            backupPath = await BackupAsync(connection, backupDirectory, currentVersion, maxBackups, cancellationToken).ConfigureAwait(false);
        }

        var appliedNow = new List<int>();
        foreach (var migration in pending)
        {
            // Checked only between migrations; versions already committed in this run remain
            // applied.
            cancellationToken.ThrowIfCancellationRequested();
            // Each migration gets its own transaction; the cast is needed because
            // BeginTransactionAsync returns a DbTransaction.
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // The SQL and its history row share the transaction, so a version is recorded
                // exactly when its SQL commits.
                await connection.ExecuteAsync(new CommandDefinition(migration.Sql, transaction: transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
                await connection.ExecuteAsync(new CommandDefinition(
                    $"INSERT INTO {MigrationTable} (version, name, checksum, applied_at) VALUES (@Version, @Name, @Checksum, @AppliedAt)",
                    new { migration.Version, migration.Name, migration.Checksum, AppliedAt = SqliteMapping.Time(_clock.GetUtcNow()) },
                    transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                // Added only after commit, so the result lists committed versions only.
                appliedNow.Add(migration.Version);
                _logger.LogInformation("Applied local migration {Version} ({Name}).", migration.Version, migration.Name);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // CancellationToken.None keeps the rollback running even if the caller's token has
                // been cancelled; cancellation itself is excluded from this catch and propagates
                // unchanged.
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                throw new DomainException("MIGRATION_FAILED",
                    $"Migration {migration.Version} ({migration.Name}) failed and was rolled back: {SecretRedactor.Describe(exception, 300)}" +
                    (backupPath is null ? string.Empty : " A backup taken before the migration is available."), cause: exception);
            }
        }

        // appliedNow is non-empty here because pending was non-empty and any failure throws; its
        // last entry is the highest version, since pending is ascending.
        return new MigrationResult(currentVersion, appliedNow[^1], appliedNow, backupPath);
    }

    /// <summary>
    /// Creates a backup of the database before migration. Uses
    /// SQLite's online backup via <c>VACUUM INTO</c>, which produces a consistent copy
    /// even while other connections are open, then prunes old backups down to
    /// <paramref name="maxBackups"/>.
    /// </summary>
    public async Task<string> BackupAsync(SqliteConnection connection, string backupDirectory, int version, int maxBackups, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(backupDirectory);
        // A fixed-width 17-digit UTC stamp to the millisecond, such as "20250101120000000", so
        // ordinal string order matches time order.
        var stamp = _clock.GetUtcNow().ToString("yyyyMMddHHmmssfff", System.Globalization.CultureInfo.InvariantCulture);
        var target = Path.Combine(backupDirectory, $"garnorix-v{version}-{stamp}.db");
        await connection.ExecuteAsync(new CommandDefinition("VACUUM INTO @Target", new { Target = target }, cancellationToken: cancellationToken)).ConfigureAwait(false);

        // Newest first by stamp regardless of version, keeping Math.Max(1, maxBackups) files
        // including the one just written; with 7 backups and maxBackups 5 the two oldest go, and 0
        // or less still keeps one.
        foreach (var stale in Directory.EnumerateFiles(backupDirectory, BackupSearchPattern).OrderByDescending(BackupStamp, StringComparer.Ordinal).Skip(Math.Max(1, maxBackups)))
        {
            // Only IOException is tolerated; other errors from File.Delete propagate.
            try { File.Delete(stale); } catch (IOException) { /* a stale backup that cannot be removed is kept */ }
        }

        return target;
    }

    private static string BackupStamp(string path)
    {
        // A matching name without a stamp such as "garnorix-v3" yields "v3", which sorts above any
        // digit string ordinally and so counts as newest.
        var name = Path.GetFileNameWithoutExtension(path);
        // The stamp follows the last hyphen, so "garnorix-v3-20250101120000000" yields
        // "20250101120000000".
        return name[(name.LastIndexOf('-') + 1)..];
    }

    /// <summary>
    /// Idempotent; version is the primary key, so inserting an already-recorded version fails and
    /// rolls back its migration.
    /// </summary>
    private static async Task EnsureMigrationTableAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await connection.ExecuteAsync(new CommandDefinition(
            $"""
            CREATE TABLE IF NOT EXISTS {MigrationTable} (
                version    INTEGER PRIMARY KEY NOT NULL,
                name       TEXT NOT NULL,
                checksum   TEXT NOT NULL,
                applied_at TEXT NOT NULL
            )
            """, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Filled by Dapper from the version, name and checksum columns; the string defaults keep the
    /// properties non-null for the compiler.
    /// </summary>
    private sealed class AppliedRow
    {
        public int Version { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Checksum { get; set; } = string.Empty;
    }
}
