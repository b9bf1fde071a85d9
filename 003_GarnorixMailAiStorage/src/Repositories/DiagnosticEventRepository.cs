/*
 * Stores diagnostic events in diagnostic_events and keeps that table bounded. WriteAsync redacts
 * the message, validates the event and inserts it. Once its write counter reaches 100, it resets
 * the counter and prunes all but the newest events on the same open connection. ListRecentAsync
 * reads events back newest first, and ClearAsync empties the table. The counter is the only state
 * shared between calls, and Interlocked updates it so concurrent writers can share one instance.
 */
using Garnorix.MailAi.Domain.Diagnostics;
using Garnorix.MailAi.Diagnostics;
using Microsoft.Data.Sqlite;
using Dapper;

namespace Garnorix.MailAi.Storage.Repositories;

/// <summary>Persistent diagnostics. Messages are redacted before they are stored.</summary>
public sealed class DiagnosticEventRepository : IDiagnosticSink
{
    private readonly LocalDatabase _database;
    /// <summary>
    /// Number of newest events PruneAsync keeps: 2000 unless the caller passes another value.
    /// </summary>
    private readonly int _maxStoredEvents;
    /// <summary>
    /// Counts inserts since the last prune. It is set back to 0 when a prune is triggered.
    /// </summary>
    private int _writesSincePrune;

    public DiagnosticEventRepository(LocalDatabase database, int maxStoredEvents = 2000)
    {
        _database = database;
        _maxStoredEvents = maxStoredEvents;
    }

    public async Task WriteAsync(DiagnosticEvent diagnosticEvent, CancellationToken cancellationToken = default)
    {
        // Redact again before storing, as a last line of defense.
        DiagnosticEvent evt = (diagnosticEvent with { Message = SecretRedactor.Redact(diagnosticEvent.Message, null) }).Validated();
        await using SqliteConnection connection = await _database.OpenAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            INSERT INTO diagnostic_events (id, severity, component, code, message, created_at)
            VALUES (@Id, @Severity, @Component, @Code, @Message, @CreatedAt)
            """;
        await connection.ExecuteAsync(new CommandDefinition(sql, new
        {
            Id = SqliteMapping.Id(evt.Id),
            Severity = SqliteMapping.Code(evt.Severity),
            evt.Component,
            evt.Code,
            evt.Message,
            CreatedAt = SqliteMapping.Time(evt.CreatedAt)
        }, cancellationToken: cancellationToken)).ConfigureAwait(false);

        // The prune runs after the insert, so the new event counts toward the limit. Example: with
        // the default of 2000 and 2050 stored rows, the write that brings the counter to 100
        // triggers a prune that deletes the 50 oldest rows.
        if (Interlocked.Increment(ref _writesSincePrune) >= 100)
        {
            // The counter is reset before the prune is awaited, so writes that arrive during the
            // prune start a fresh count.
            Interlocked.Exchange(ref _writesSincePrune, 0);
            await PruneAsync(connection, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task<IReadOnlyList<DiagnosticEvent>> ListRecentAsync(int take = 200, CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = await _database.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Newest first, ordered by the created_at text that SqliteMapping.Time stored.
        const string sql = "SELECT id, severity, component, code, message, created_at FROM diagnostic_events ORDER BY created_at DESC LIMIT @Take";
        // take is clamped to 1..2000, so 0 becomes 1 and 5000 becomes 2000.
        IEnumerable<Row> rows = await connection.QueryAsync<Row>(new CommandDefinition(sql,
            new { Take = Math.Clamp(take, 1, 2000) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return rows.Select(r => new DiagnosticEvent
        {
            Id = SqliteMapping.ParseId(r.Id),
            Severity = SqliteMapping.ParseCode<DiagnosticSeverity>(r.Severity),
            Component = r.Component,
            Code = r.Code,
            Message = r.Message,
            CreatedAt = SqliteMapping.ParseTime(r.CreatedAt)
        }).ToList();
    }

    public async Task<int> ClearAsync(CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = await _database.OpenAsync(cancellationToken).ConfigureAwait(false);
        const string sql = "DELETE FROM diagnostic_events";
        return await connection.ExecuteAsync(new CommandDefinition(sql, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    private async Task PruneAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        // In SQLite, LIMIT -1 means no upper limit. The subquery therefore selects every row after
        // the @Keep newest ones, and those rows are deleted. Example: with Keep 2000 and 1900
        // rows, the subquery is empty and nothing is deleted.
        const string sql = """
            DELETE FROM diagnostic_events WHERE id IN (
                SELECT id FROM diagnostic_events ORDER BY created_at DESC LIMIT -1 OFFSET @Keep)
            """;
        await connection.ExecuteAsync(new CommandDefinition(sql, new { Keep = _maxStoredEvents },
            cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    private sealed class Row
    {
        public string Id { get; set; } = string.Empty;

        public string Severity { get; set; } = string.Empty;

        public string Component { get; set; } = string.Empty;

        public string Code { get; set; } = string.Empty;

        public string Message { get; set; } = string.Empty;

        public string CreatedAt { get; set; } = string.Empty;
    }
}
