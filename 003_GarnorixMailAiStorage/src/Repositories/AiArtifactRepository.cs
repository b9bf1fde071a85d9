namespace Garnorix.MailAi.Storage.Repositories;

using Dapper;
using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Storage.Security;

/// <summary>
/// SQLite persistence for <see cref="AiArtifact"/> rows.
/// </summary>
public sealed class AiArtifactRepository
{
    private readonly LocalDatabase _database;
    private readonly IContentProtector _protector;

    public AiArtifactRepository(LocalDatabase database, IContentProtector protector)
    {
        _database = database;
        _protector = protector;
    }

    const string SelectColumns =
        "id, message_id, artifact_type, content, model, input_tokens, output_tokens, estimated_cost_usd, created_at";

    public async Task AddAsync(AiArtifact artifact, CancellationToken cancellationToken = default)
    {
        // Validation runs before a connection is opened, so an invalid artifact fails without
        // touching the database.
        var valid = artifact.Validated();
        await using var connection = await _database.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Content is stored as the protector's output bytes, and cost goes through
        // SqliteMapping.Money, which ParseMoney reverses on read; token counts and model are
        // written as they are.
        await connection.ExecuteAsync(new CommandDefinition(
            @"INSERT INTO ai_artifacts (id, message_id, artifact_type, content, model, input_tokens, output_tokens, estimated_cost_usd, created_at)
VALUES (@Id, @MessageId, @ArtifactType, @Content, @Model, @InputTokens, @OutputTokens, @EstimatedCostUsd, @CreatedAt)",
            new
            {
                Id = SqliteMapping.Id(valid.Id),
                MessageId = SqliteMapping.Id(valid.MessageId),
                ArtifactType = SqliteMapping.Code(valid.ArtifactType),
                Content = _protector.Protect(valid.Content),
                valid.Model,
                valid.InputTokens,
                valid.OutputTokens,
                EstimatedCostUsd = SqliteMapping.Money(valid.EstimatedCostUsd),
                CreatedAt = SqliteMapping.Time(valid.CreatedAt)
            }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<AiArtifact>> ListForMessageAsync(Guid messageId, CancellationToken cancellationToken = default)
    {
        await using var connection = await _database.OpenAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync<Row>(new CommandDefinition(
            $"SELECT {SelectColumns} FROM ai_artifacts WHERE message_id = @Id ORDER BY created_at DESC",
            new { Id = SqliteMapping.Id(messageId) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return rows.Select(ToDomain).ToList();
    }

    public async Task<AiArtifact?> GetLatestAsync(Guid messageId, AiArtifactType type, CancellationToken cancellationToken = default)
    {
        await using var connection = await _database.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Sorting newest first with LIMIT 1 picks the most recent artifact of this type;
        // QueryFirstOrDefault returns null when the message has none.
        var row = await connection.QueryFirstOrDefaultAsync<Row>(new CommandDefinition(
            $"SELECT {SelectColumns} FROM ai_artifacts WHERE message_id = @Id AND artifact_type = @Type ORDER BY created_at DESC LIMIT 1",
            new { Id = SqliteMapping.Id(messageId), Type = SqliteMapping.Code(type) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return row is null ? null : ToDomain(row);
    }

    public async Task<int> CountAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await _database.OpenAsync(cancellationToken).ConfigureAwait(false);
        return await connection.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT COUNT(*) FROM ai_artifacts", cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes every artifact for every message and returns the number of rows removed, which is 0
    /// when the table was already empty.
    /// </summary>
    public async Task<int> ClearAllAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await _database.OpenAsync(cancellationToken).ConfigureAwait(false);
        return await connection.ExecuteAsync(new CommandDefinition(
            "DELETE FROM ai_artifacts", cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Holds column values in stored form: content as protected bytes, cost as text, and ids, type
    /// and times as strings.
    /// </summary>
    private sealed class Row
    {
        public string Id { get; set; } = string.Empty;
        public string MessageId { get; set; } = string.Empty;
        public string ArtifactType { get; set; } = string.Empty;
        public byte[] Content { get; set; } = Array.Empty<byte>();
        public string Model { get; set; } = string.Empty;
        public long InputTokens { get; set; }
        public long OutputTokens { get; set; }
        public string EstimatedCostUsd { get; set; } = "0";
        public string CreatedAt { get; set; } = string.Empty;
    }

    /// <summary>
    /// Rebuilds the domain artifact and unprotects its content; any exception thrown by Unprotect
    /// or a parse step propagates to the list or get call that read the row.
    /// </summary>
    private AiArtifact ToDomain(Row row) => new()
    {
        Id = SqliteMapping.ParseId(row.Id),
        MessageId = SqliteMapping.ParseId(row.MessageId),
        ArtifactType = SqliteMapping.ParseCode<AiArtifactType>(row.ArtifactType),
        Content = _protector.Unprotect(row.Content),
        Model = row.Model,
        InputTokens = row.InputTokens,
        OutputTokens = row.OutputTokens,
        EstimatedCostUsd = SqliteMapping.ParseMoney(row.EstimatedCostUsd),
        CreatedAt = SqliteMapping.ParseTime(row.CreatedAt)
    };
}
