using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Storage.Security;
using Microsoft.Data.Sqlite;
using Dapper;

namespace Garnorix.MailAi.Storage.Repositories;

/// <summary>Draft replies are mail content too: what the model wrote about a mail is encrypted at rest.</summary>
public sealed class DraftRepository
{
    private readonly LocalDatabase _database;
    private readonly IContentProtector _protector;

    public DraftRepository(LocalDatabase database, IContentProtector protector)
    {
        _database = database;
        _protector = protector;
    }

    public async Task SaveAsync(DraftReply draft, CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = await _database.OpenAsync(cancellationToken).ConfigureAwait(false);
        // On conflict only status, content and updated_at change. message_id, created_by and
        // created_at keep their values from the first insert, so a later save cannot move a draft
        // to another message or change who created it.
        const string sql = """
            INSERT INTO draft_replies (id, message_id, status, content, created_by, created_at, updated_at) VALUES (@Id, @MessageId, @Status, @Content, @CreatedBy, @CreatedAt, @UpdatedAt)
            ON CONFLICT(id) DO UPDATE SET status = excluded.status, content = excluded.content, updated_at = excluded.updated_at
            """;
        await connection.ExecuteAsync(new CommandDefinition(sql, new
        {
            Id = SqliteMapping.Id(draft.Id),
            MessageId = SqliteMapping.Id(draft.MessageId),
            Status = SqliteMapping.Code(draft.Status),
            Content = _protector.Protect(draft.Content),
            CreatedBy = SqliteMapping.Code(draft.CreatedBy),
            CreatedAt = SqliteMapping.Time(draft.CreatedAt),
            UpdatedAt = SqliteMapping.Time(draft.UpdatedAt)
        }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    public async Task<DraftReply?> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = await _database.OpenAsync(cancellationToken).ConfigureAwait(false);
        const string sql = "SELECT id, message_id, status, content, created_by, created_at, updated_at FROM draft_replies WHERE id = @Id";
        // id is the upsert key, so at most one row can match.
        Row? row = await connection.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(sql,
            new { Id = SqliteMapping.Id(id) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return row is null ? null : ToDomain(row);
    }

    public async Task<IReadOnlyList<DraftReply>> ListForMessageAsync(Guid messageId, CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = await _database.OpenAsync(cancellationToken).ConfigureAwait(false);
        const string sql = "SELECT id, message_id, status, content, created_by, created_at, updated_at FROM draft_replies WHERE message_id = @Id ORDER BY updated_at DESC";
        IEnumerable<Row> rows = await connection.QueryAsync<Row>(new CommandDefinition(sql,
            new { Id = SqliteMapping.Id(messageId) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return rows.Select(ToDomain).ToList();
    }

    /// <summary>The most recent non-discarded draft for a message, if any.</summary>
    public async Task<DraftReply?> GetActiveForMessageAsync(Guid messageId, CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = await _database.OpenAsync(cancellationToken).ConfigureAwait(false);
        // The 'discarded' literal must match the text SqliteMapping.Code stores for the discarded
        // status, or discarded drafts would not be filtered out. ORDER BY updated_at DESC with
        // LIMIT 1 picks the newest remaining draft.
        const string sql = "SELECT id, message_id, status, content, created_by, created_at, updated_at FROM draft_replies WHERE message_id = @Id AND status <> 'discarded' ORDER BY updated_at DESC LIMIT 1";
        // QueryFirstOrDefault is used rather than Single because the query itself does not
        // guarantee a single match: several drafts can share a message id.
        Row? row = await connection.QueryFirstOrDefaultAsync<Row>(new CommandDefinition(sql,
            new { Id = SqliteMapping.Id(messageId) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return row is null ? null : ToDomain(row);
    }

    public async Task<bool> DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = await _database.OpenAsync(cancellationToken).ConfigureAwait(false);
        const string sql = "DELETE FROM draft_replies WHERE id = @Id";
        int affected = await connection.ExecuteAsync(new CommandDefinition(sql,
            new { Id = SqliteMapping.Id(id) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        // Returns false when no row had that id, so deleting the same draft twice returns true and
        // then false.
        return affected > 0;
    }

    public async Task<int> CountAsync(CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = await _database.OpenAsync(cancellationToken).ConfigureAwait(false);
        const string sql = "SELECT COUNT(*) FROM draft_replies";
        return await connection.ExecuteScalarAsync<int>(new CommandDefinition(sql, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Every read path converts rows through this one method, so ids, codes, times and content are
    /// parsed and unprotected the same way everywhere.
    /// </summary>
    private DraftReply ToDomain(Row row) => new()
    {
        Id = SqliteMapping.ParseId(row.Id),
        MessageId = SqliteMapping.ParseId(row.MessageId),
        Status = SqliteMapping.ParseCode<DraftStatus>(row.Status),
        Content = _protector.Unprotect(row.Content),
        CreatedBy = SqliteMapping.ParseCode<DraftAuthor>(row.CreatedBy),
        CreatedAt = SqliteMapping.ParseTime(row.CreatedAt),
        UpdatedAt = SqliteMapping.ParseTime(row.UpdatedAt)
    };

    private const string SelectColumns = "id, message_id, status, content, created_by, created_at, updated_at";

    /// <summary>
    /// Raw column values. Content still holds the protected bytes here.
    /// </summary>
    private sealed class Row
    {
        public string Id { get; set; } = string.Empty;

        public string MessageId { get; set; } = string.Empty;

        public string Status { get; set; } = string.Empty;

        public byte[] Content { get; set; } = Array.Empty<byte>();

        public string CreatedBy { get; set; } = string.Empty;

        public string CreatedAt { get; set; } = string.Empty;

        public string UpdatedAt { get; set; } = string.Empty;
    }
}
