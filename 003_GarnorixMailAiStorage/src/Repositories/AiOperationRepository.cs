/*
 * Persists AI call records to the ai_operations SQLite table and reads them back, using Dapper for
 * SQL and parameter binding. Writing goes through AddAsync, which treats a repeated idempotency
 * key as a duplicate rather than an error. Reads turn rows into domain records through the private
 * Row class, and SqliteMapping converts values in both directions. Each method opens and disposes
 * its own connection from LocalDatabase, so the methods can be called in any order.
 * ListUnmeteredAsync and MarkMeteredAsync form a batch loop: rows are fetched, processed
 * elsewhere, then flagged so later batches skip them.
 */
using Dapper;
using Garnorix.MailAi.Domain.Ai;
using Microsoft.Data.Sqlite;

namespace Garnorix.MailAi.Storage.Repositories;

/// <summary>ai_operations 표 저장소 — 페이로드는 기록하지 않는다.</summary>
public sealed class AiOperationRepository
{
    /// <summary>
    /// Connection source shared by every method; each call opens a fresh connection from it rather
    /// than holding one open.
    /// </summary>
    private readonly LocalDatabase _database;

    /// <summary>
    /// Column list reused by every SELECT so that the result columns line up with the properties of
    /// Row; adding a column means changing this list, the INSERT in AddAsync and Row together.
    /// </summary>
    private const string SelectColumns =
        "id, idempotency_key, operation_type, model, message_id, input_chars, output_chars, input_tokens, output_tokens, estimated_cost_usd, actual_cost_usd, duration_ms, status, error_code, is_mock, metered, created_at";

    /// <summary>저장소 생성자.</summary>
    public AiOperationRepository(LocalDatabase database)
    {
        _database = database;
    }

    /// <summary>멱등 삽입 — 같은 키가 있으면 false.</summary>
    public async Task<bool> AddAsync(AiOperationRecord record,
        CancellationToken cancellationToken = default)
    {
        // Only the record returned by Validated is written; the argument itself is not used again
        // after this line.
        var valid = record.Validated();
        await using var connection = await _database.OpenAsync(cancellationToken)
            .ConfigureAwait(false);
        // The try covers only the insert, so a failure to open the connection is never caught as a
        // duplicate.
        try
        {
            await connection.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO ai_operations (id, idempotency_key, operation_type, model, message_id, input_chars, output_chars, input_tokens, output_tokens, estimated_cost_usd, actual_cost_usd, duration_ms, status, error_code, is_mock, metered, created_at)
                VALUES (@Id, @IdempotencyKey, @OperationType, @Model, @MessageId, @InputChars, @OutputChars, @InputTokens, @OutputTokens,
                        @EstimatedCostUsd, @ActualCostUsd, @DurationMs, @Status, @ErrorCode, @IsMock, @Metered, @CreatedAt)
                """,
                new
                {
                    Id = SqliteMapping.Id(valid.Id), valid.IdempotencyKey,
                    OperationType = SqliteMapping.Code(valid.OperationType), valid.Model,
                    MessageId = SqliteMapping.Id(valid.MessageId),
                    valid.InputChars, valid.OutputChars, valid.InputTokens, valid.OutputTokens,
                    EstimatedCostUsd = SqliteMapping.Money(valid.EstimatedCostUsd),
                    ActualCostUsd = SqliteMapping.Money(valid.ActualCostUsd), valid.DurationMs,
                    Status = SqliteMapping.Code(valid.Status), valid.ErrorCode,
                    IsMock = SqliteMapping.Bool(valid.IsMock), Metered = SqliteMapping.Bool(valid.Metered),
                    CreatedAt = SqliteMapping.Time(valid.CreatedAt),
                },
                cancellationToken: cancellationToken)).ConfigureAwait(false);
            return true;
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode == 19
                                                && exception.Message.Contains(
                                                    "idempotency_key",
                                                    StringComparison.Ordinal))
        {
            // SQLite error code 19 is a constraint failure; only one whose message names
            // idempotency_key counts as a duplicate key, and any other constraint failure still
            // propagates to the caller.
            return false;
        }
    }

    /// <summary>멱등 키로 조회.</summary>
    public async Task<AiOperationRecord?> GetByKeyAsync(string idempotencyKey,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await _database.OpenAsync(cancellationToken)
            .ConfigureAwait(false);
        // With QuerySingleOrDefaultAsync, no matching row gives null, while more than one row for
        // the key would throw.
        var row = await connection.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(
            $"SELECT {SelectColumns} FROM ai_operations WHERE idempotency_key = @Key",
            new { Key = idempotencyKey }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return row?.ToDomain();
    }

    /// <summary>지정 기간의 호출 이력(최근순, 페이로드 없음).</summary>
    public async Task<IReadOnlyList<AiOperationRecord>> ListAsync(DateTimeOffset from,
        DateTimeOffset to, int take = 200, CancellationToken cancellationToken = default)
    {
        // Bounds the page size, so a take of 0 becomes 1 and a take of 10000 becomes 5000.
        take = Math.Clamp(take, 1, 5000);
        await using var connection = await _database.OpenAsync(cancellationToken)
            .ConfigureAwait(false);
        // The range is half-open, from inclusive and to exclusive, and it compares stored
        // created_at values against values encoded by the same SqliteMapping.Time.
        var rows = await connection.QueryAsync<Row>(new CommandDefinition(
            $"""
            SELECT {SelectColumns} FROM ai_operations
            WHERE created_at >= @From AND created_at < @To
            ORDER BY created_at DESC LIMIT @Take
            """,
            new { From = SqliteMapping.Time(from), To = SqliteMapping.Time(to), Take = take },
            cancellationToken: cancellationToken)).ConfigureAwait(false);
        return rows.Select(r => r.ToDomain()).ToList();
    }

    /// <summary>미수집(Metered=0) 이면서 마감 상태인 행 일괄.</summary>
    public async Task<IReadOnlyList<AiOperationRecord>> ListUnmeteredAsync(
        int take = 100, CancellationToken cancellationToken = default)
    {
        await using var connection = await _database.OpenAsync(cancellationToken)
            .ConfigureAwait(false);
        // Rows are returned oldest first and only once they are in a final status and are not mock
        // calls; take is clamped to 1 through 1000.
        var rows = await connection.QueryAsync<Row>(new CommandDefinition(
            $"""
            SELECT {SelectColumns} FROM ai_operations
            WHERE metered = 0 AND status IN ('succeeded', 'failed', 'cancelled') AND is_mock = 0
            ORDER BY created_at
            LIMIT @Take
            """,
            new { Take = Math.Clamp(take, 1, 1000) }, cancellationToken: cancellationToken))
            .ConfigureAwait(false);
        return rows.Select(r => r.ToDomain()).ToList();
    }

    /// <summary>미터링 완료 플래그 설정.</summary>
    public async Task MarkMeteredAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var connection = await _database.OpenAsync(cancellationToken)
            .ConfigureAwait(false);
        // The number of affected rows is not checked, so an id that matches no row changes nothing
        // and raises no error.
        await connection.ExecuteAsync(new CommandDefinition(
            "UPDATE ai_operations SET metered = 1 WHERE id = @Id",
            new { Id = SqliteMapping.Id(id) }, cancellationToken: cancellationToken))
            .ConfigureAwait(false);
    }

    /// <summary>기간 내 성공 호출 건수(예산 감시용).</summary>
    public async Task<int> CountSucceededAsync(DateTimeOffset from, DateTimeOffset to,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await _database.OpenAsync(cancellationToken)
            .ConfigureAwait(false);
        // Counts only succeeded rows in the same half-open range that ListAsync uses.
        return await connection.ExecuteScalarAsync<int>(new CommandDefinition(
            """
            SELECT COUNT(*) FROM ai_operations
            WHERE status = 'succeeded' AND created_at >= @From AND created_at < @To
            """,
            new { From = SqliteMapping.Time(from), To = SqliteMapping.Time(to) },
            cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>지정 기간의 AI 사용 집계(성공·실패·취소와 토큰·비용·지연).</summary>
    public async Task<AiUsageAggregate> SummarizeAsync(DateTimeOffset from, DateTimeOffset to,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await _database.OpenAsync(cancellationToken)
            .ConfigureAwait(false);
        // The whole range is loaded with no LIMIT and aggregated in memory, so memory use grows
        // with the number of rows in the period.
        var rows = await connection.QueryAsync<Row>(new CommandDefinition(
            $"SELECT {SelectColumns} FROM ai_operations WHERE created_at >= @From AND created_at < @To",
            new { From = SqliteMapping.Time(from), To = SqliteMapping.Time(to) },
            cancellationToken: cancellationToken)).ConfigureAwait(false);
        var records = rows.Select(r => r.ToDomain()).ToList();

        // Records are grouped per operation type, and each group's cost uses the actual cost when
        // present, otherwise the estimate. For example, rows with actual 0.03 and with actual null
        // but estimate 0.02 sum to 0.05. Average is safe here because every group holds at least
        // one record.
        var byType = records.GroupBy(r => r.OperationType)
            .Select(g => new AiUsageByType(
                g.Key, g.Count(),
                g.Sum(r => r.InputTokens),
                g.Sum(r => r.OutputTokens),
                g.Sum(r => r.ActualCostUsd ?? r.EstimatedCostUsd),
                g.Average(r => r.DurationMs)))
            .OrderBy(t => t.OperationType).ToList();
        // Mock calls are counted too. The first cost total sums estimates only, and the second
        // uses actual cost with the estimate as fallback, so the two differ only where an actual
        // cost was recorded. Statuses other than the three counted appear only in the overall
        // count.
        return new AiUsageAggregate(records.Count,
            records.Count(r => r.Status == AiOperationStatus.Succeeded),
            records.Count(r => r.Status == AiOperationStatus.Failed),
            records.Count(r => r.Status == AiOperationStatus.Cancelled),
            records.Sum(r => r.InputTokens),
            records.Sum(r => r.OutputTokens),
            records.Sum(r => r.EstimatedCostUsd),
            records.Sum(r => r.ActualCostUsd ?? r.EstimatedCostUsd),
            byType);
    }

    /// <summary>ai_operations 읽기 행.</summary>
    private sealed class Row
    {
        public string Id { get; set; } = string.Empty;

        public string IdempotencyKey { get; set; } = string.Empty;

        public string OperationType { get; set; } = string.Empty;

        public string Model { get; set; } = string.Empty;

        public string? MessageId { get; set; }

        public long InputChars { get; set; }

        public long OutputChars { get; set; }

        public long InputTokens { get; set; }

        public long OutputTokens { get; set; }

        /// <summary>
        /// Money is read as text and parsed by SqliteMapping.ParseMoney, with a default of "0"
        /// before Dapper fills the property.
        /// </summary>
        public string EstimatedCostUsd { get; set; } = "0";

        public string? ActualCostUsd { get; set; }

        public long DurationMs { get; set; }

        public string Status { get; set; } = string.Empty;

        public string? ErrorCode { get; set; }

        public long IsMock { get; set; }

        public long Metered { get; set; }

        public string CreatedAt { get; set; } = string.Empty;

        /// <summary>
        /// Chars are narrowed back to int while tokens and duration stay long; a null MessageId or
        /// ActualCostUsd stays null through the nullable parsers.
        /// </summary>
        public AiOperationRecord ToDomain()
            => new()
            {
                Id = SqliteMapping.ParseId(Id), IdempotencyKey = IdempotencyKey,
                OperationType = SqliteMapping.ParseCode<AiOperationType>(OperationType),
                Model = Model, MessageId = SqliteMapping.ParseNullableId(MessageId),
                InputChars = (int)InputChars, OutputChars = (int)OutputChars,
                InputTokens = InputTokens, OutputTokens = OutputTokens,
                EstimatedCostUsd = SqliteMapping.ParseMoney(EstimatedCostUsd),
                ActualCostUsd = SqliteMapping.ParseNullableMoney(ActualCostUsd),
                DurationMs = DurationMs,
                Status = SqliteMapping.ParseCode<AiOperationStatus>(Status),
                ErrorCode = ErrorCode, IsMock = IsMock != 0, Metered = Metered != 0,
                CreatedAt = SqliteMapping.ParseTime(CreatedAt),
            };
    }
}
