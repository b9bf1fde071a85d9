/*
 * Reads and writes one sync-state row per folder in folder_sync_state, made of a folder token, a
 * history cursor and a flag saying whether older history is exhausted. GetAsync returns null for a
 * folder never saved. SaveAsync inserts or overwrites the row in one statement, stamping
 * updated_at from the injected clock.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace Garnorix.MailAi.Storage.Repositories;

public sealed class FolderStateRepository
{
    private readonly LocalDatabase _database;
    /// <summary>
    /// Supplies updated_at on each save and falls back to the system clock when none is given.
    /// </summary>
    private readonly TimeProvider _clock;

    /// <summary>指定されたデータベースで FolderStateRepository の新しいインスタンスを初期化します。</summary>
    /// <param name="database">フォルダの状態情報を格納するために使用するローカルデータベースのインスタンス。</param>
    /// <param name="clock">更新時刻の取得に使用する時刻プロバイダ。省略時は <see cref="TimeProvider.System" /> を使用します。</param>
    public FolderStateRepository(LocalDatabase database, TimeProvider? clock = null)
    {
        _database = database;
        _clock = clock ?? TimeProvider.System;
    }

    public async Task<FolderSyncState?> GetAsync(
        Guid folderId,
        CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = await _database.OpenAsync(cancellationToken)
            .ConfigureAwait(false);
        Row? row = await connection.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(
                "SELECT folder_id, folder_token, history_cursor, history_complete FROM folder_sync_state WHERE folder_id = @Id",
                new { Id = SqliteMapping.Id(folderId) },
                cancellationToken: cancellationToken))
            .ConfigureAwait(false);

        // history_complete is stored as an integer, and any nonzero value reads as true;
        // updated_at is written by SaveAsync but never returned here.
        return row is null
            ? null
            : new FolderSyncState(
                SqliteMapping.ParseId(row.FolderId),
                row.FolderToken,
                row.HistoryCursor,
                row.HistoryComplete != 0);
    }

    public async Task SaveAsync(
        FolderSyncState state,
        CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = await _database.OpenAsync(cancellationToken)
            .ConfigureAwait(false);
        // On conflict every stored field is replaced, so saving a state with a null token or
        // cursor clears the value already stored.
        await connection.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO folder_sync_state (folder_id, folder_token, history_cursor, history_complete, updated_at)
                VALUES (@Id, @Token, @Cursor, @Complete, @At)
                ON CONFLICT(folder_id) DO UPDATE SET folder_token = excluded.folder_token, history_cursor = excluded.history_cursor,
                    history_complete = excluded.history_complete, updated_at = excluded.updated_at
                """,
                new
                {
                    Id = SqliteMapping.Id(state.FolderId),
                    Token = state.FolderToken,
                    Cursor = state.HistoryCursor,
                    Complete = SqliteMapping.Bool(state.HistoryComplete),
                    At = SqliteMapping.Time(_clock.GetUtcNow()),
                },
                cancellationToken: cancellationToken))
            .ConfigureAwait(false);
    }

    private sealed class Row
    {
        public string FolderId { get; set; } = string.Empty;

        public string? FolderToken { get; set; }

        public string? HistoryCursor { get; set; }

        /// <summary>
        /// SQLite returns integers as 64-bit values, so the flag is read as long and converted in
        /// GetAsync.
        /// </summary>
        public long HistoryComplete { get; set; }
    }
}

/// <summary>
/// Example: HistoryCursor "abc" with HistoryComplete false gives CanLoadOlder true, while an empty
/// cursor or a completed history gives false.
/// </summary>
public sealed record FolderSyncState(Guid FolderId, string? FolderToken, string? HistoryCursor = null, bool HistoryComplete = false)
{
    /// <summary>Older mail can be fetched while a cut is recorded and history is not exhausted.</summary>
    public bool CanLoadOlder => !HistoryComplete && !string.IsNullOrEmpty(HistoryCursor);
}
