/*
 * Immutable records for one embedded migration, the outcome of a migration run, and a database
 * file's path, size and version. A database counts as up to date only when its version equals the
 * latest known version.
 */
using Garnorix.MailAi.Domain.Errors;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;

namespace Garnorix.MailAi.Storage.Migrations;

public sealed record Migration(int Version, string Name, string Sql, string Checksum);

public sealed record MigrationResult(
    int PreviousVersion,
    int CurrentVersion,
    IReadOnlyList<int> AppliedVersions,
    string? BackupPath);

public sealed record DatabaseStatus(
    string Path,
    int CurrentVersion,
    int LatestKnownVersion,
    long SizeBytes)
{
    public bool IsUpToDate => CurrentVersion == LatestKnownVersion;
}
