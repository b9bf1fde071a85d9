/*
 * Stores one protected body per message in mail_message_bodies and reads it back on request.
 * SaveAsync validates the body, passes its plain text through the content protector and upserts
 * the resulting bytes keyed by message id. GetAsync reverses this by handing the stored bytes to
 * Unprotect and parsing the stored time. Each method opens its own connection from LocalDatabase
 * and disposes it before returning. Rows written by SaveAsync can only be read back by GetAsync
 * through a protector that can unprotect what was stored.
 */
using Garnorix.MailAi.Domain.Mail;
using Garnorix.MailAi.Storage.Security;
using Microsoft.Data.Sqlite;
using Dapper;

namespace Garnorix.MailAi.Storage.Repositories;

/// <summary>Heavy bodies live here, encrypted, and are always fetched on demand.</summary>
public sealed class BodyRepository
{
    private readonly LocalDatabase _database;
    private readonly IContentProtector _protector;

    public BodyRepository(LocalDatabase database, IContentProtector protector)
    {
        _database = database;
        _protector = protector;
    }

    public async Task SaveAsync(MailMessageBody body, CancellationToken cancellationToken = default)
    {
        // Protection and the insert both use the validated copy, not the argument as passed in.
        MailMessageBody valid = body.Validated();
        byte[] protectedBody = _protector.Protect(valid.PlainText);
        await using SqliteConnection connection = await _database.OpenAsync(cancellationToken).ConfigureAwait(false);
        // message_id is the conflict target, so a message keeps at most one body row. Saving again
        // replaces body and fetched_at instead of adding a second row.
        const string sql = """
            INSERT INTO mail_message_bodies (message_id, body, fetched_at) VALUES (@MessageId, @Body, @FetchedAt)
            ON CONFLICT(message_id) DO UPDATE SET body = excluded.body, fetched_at = excluded.fetched_at
            """;
        await connection.ExecuteAsync(new CommandDefinition(sql,
            new { MessageId = SqliteMapping.Id(valid.MessageId), Body = protectedBody, FetchedAt = SqliteMapping.Time(valid.FetchedAt) },
            cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    public async Task<MailMessageBody?> GetAsync(Guid messageId, CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = await _database.OpenAsync(cancellationToken).ConfigureAwait(false);
        const string sql = "SELECT message_id, body, fetched_at FROM mail_message_bodies WHERE message_id = @Id";
        // QuerySingleOrDefault fits here because the upsert keeps message_id unique. No row means
        // the body was never saved or has since been cleared.
        Row? row = await connection.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(sql,
            new { Id = SqliteMapping.Id(messageId) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        if (row is null)
        {
            return null;
        }

        // MessageId is taken from the argument, so row.MessageId is read but never parsed back.
        return new MailMessageBody
        {
            MessageId = messageId,
            PlainText = _protector.Unprotect(row.Body),
            FetchedAt = SqliteMapping.ParseTime(row.FetchedAt)
        };
    }

    /// <summary>
    /// Returns the number of body rows deleted, as ExecuteAsync reports it.
    /// </summary>
    public async Task<int> ClearAllAsync(CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = await _database.OpenAsync(cancellationToken).ConfigureAwait(false);
        const string sql = "DELETE FROM mail_message_bodies";
        return await connection.ExecuteAsync(new CommandDefinition(sql, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    public async Task<int> CountAsync(CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = await _database.OpenAsync(cancellationToken).ConfigureAwait(false);
        const string sql = "SELECT COUNT(*) FROM mail_message_bodies";
        return await connection.ExecuteScalarAsync<int>(new CommandDefinition(sql, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Raw column values before time parsing and unprotection.
    /// </summary>
    private sealed class Row
    {
        public string MessageId { get; set; } = string.Empty;

        public byte[] Body { get; set; } = Array.Empty<byte>();

        public string FetchedAt { get; set; } = string.Empty;
    }
}
