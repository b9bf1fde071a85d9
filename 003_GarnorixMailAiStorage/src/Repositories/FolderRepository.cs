using System.Data.Common;
using Dapper;
using Garnorix.MailAi.Domain.Mail;
using Microsoft.Data.Sqlite;

namespace Garnorix.MailAi.Storage.Repositories;

public sealed class FolderRepository
{
    private readonly LocalDatabase _database;

    /// <summary>
    /// ListAsync and GetAsync share this column list, and its names must keep matching Row's
    /// properties so Dapper can fill them.
    /// </summary>
    private const string SelectColumns =
        "id, local_account_id, provider_folder_id, name, parent_id, last_sync_at";

    /// <summary>指定されたデータベースを使用して、リポジトリの新しいインスタンスを初期化します。</summary>
    /// <param name="database">フォルダ情報を格納するために使用するローカルデータベースのインスタンス。</param>
    public FolderRepository(LocalDatabase database)
    {
        _database = database;
    }

    /// <summary>
    /// 単一のトランザクション内でフォルダをアップサートし、親フォルダをローカル ID で解決したうえで、
    /// 保存されたフォルダを返します。
    /// </summary>
    public async Task<IReadOnlyList<MailFolder>> UpsertAsync(
        IEnumerable<MailFolder> folders,
        CancellationToken cancellationToken = default)
    {
        // Every folder passes through Validated and is copied into a list before any connection
        // opens, so a failure there touches no data; the list also fixes batch order, which the
        // second pass relies on when zipping with result.
        List<MailFolder> incoming = folders.Select(folder => folder.Validated()).ToList();
        List<MailFolder> result = new(incoming.Count);

        await using SqliteConnection connection = await _database.OpenAsync(cancellationToken)
            .ConfigureAwait(false);
        // All reads and writes below go through this transaction, and if anything throws before
        // CommitAsync, disposing it uncommitted rolls the whole batch back.
        await using DbTransaction transaction = await connection.BeginTransactionAsync(cancellationToken)
            .ConfigureAwait(false);

        foreach (MailFolder folder in incoming)
        {
            // A folder is matched by its account plus provider folder id, not by the caller's Id,
            // so a re-synced folder finds its existing row even when the caller supplies a fresh
            // Guid.
            string? existingId = await connection.ExecuteScalarAsync<string?>(new CommandDefinition(
                    "SELECT id FROM mail_folders WHERE local_account_id = @Account AND provider_folder_id = @ProviderFolderId",
                    new
                    {
                        Account = SqliteMapping.Id(folder.LocalAccountId),
                        folder.ProviderFolderId,
                    },
                    transaction: transaction,
                    cancellationToken: cancellationToken))
                .ConfigureAwait(false);

            if (existingId is null)
            {
                // New rows take the caller's Id and start with parent_id NULL; parents are filled
                // in after the loop because a parent may appear later in the batch than its child.
                await connection.ExecuteAsync(new CommandDefinition(
                        """
                        INSERT INTO mail_folders (id, local_account_id, provider_folder_id, name, parent_id, last_sync_at)
                        VALUES (@Id, @Account, @ProviderFolderId, @Name, NULL, @LastSyncAt)
                        """,
                        new
                        {
                            Id = SqliteMapping.Id(folder.Id),
                            Account = SqliteMapping.Id(folder.LocalAccountId),
                            folder.ProviderFolderId,
                            folder.Name,
                            LastSyncAt = SqliteMapping.Time(folder.LastSyncAt),
                        },
                        transaction: transaction,
                        cancellationToken: cancellationToken))
                    .ConfigureAwait(false);
                result.Add(folder);
            }
            else
            {
                // Only the name is refreshed here; parent_id is rewritten in the second pass and
                // last_sync_at is left as stored.
                await connection.ExecuteAsync(new CommandDefinition(
                        "UPDATE mail_folders SET name = @Name WHERE id = @Id",
                        new { folder.Name, Id = existingId },
                        transaction: transaction,
                        cancellationToken: cancellationToken))
                    .ConfigureAwait(false);

                // The returned folder carries the stored id in place of the caller's, so later
                // steps and callers use the id the rows actually hold.
                result.Add(folder with { Id = SqliteMapping.ParseId(existingId) });
            }
        }

        // Maps provider folder id to stored id; two folders in one batch with the same provider
        // folder id make ToDictionary throw, which rolls the batch back.
        Dictionary<string, Guid> storedIds = result.ToDictionary(f => f.ProviderFolderId, f => f.Id);
        List<MailFolder> resolved = new(result.Count);
        // Zip pairs each incoming folder with its stored form by position, which holds because
        // result was filled in incoming order.
        foreach ((MailFolder incomingFolder, MailFolder folder) in incoming.Zip(result))
        {
            Guid? parentLocalId = null;
            if (incomingFolder.ParentId is Guid requestedParent)
            {
                // ParentId refers to the caller's Id, so a parent in the batch is found by that Id
                // and translated through its provider folder id to the stored id. Example: the
                // batch holds inbox with Id g1, already stored as s1, plus a child whose ParentId
                // is g1; storedIds maps inbox to s1, so the child gets parent s1.
                MailFolder? parentFromBatch = incoming.FirstOrDefault(f => f.Id == requestedParent);
                if (parentFromBatch is not null)
                {
                    parentLocalId = storedIds.GetValueOrDefault(parentFromBatch.ProviderFolderId);
                }
                else
                {
                    // A parent outside the batch is kept only if a row with that id exists for the
                    // same account; otherwise the link becomes null instead of failing.
                    bool exists = await connection.ExecuteScalarAsync<long>(new CommandDefinition(
                            "SELECT COUNT(*) FROM mail_folders WHERE id = @Id AND local_account_id = @Account",
                            new
                            {
                                Id = SqliteMapping.Id(requestedParent),
                                Account = SqliteMapping.Id(incomingFolder.LocalAccountId),
                            },
                            transaction: transaction,
                            cancellationToken: cancellationToken))
                        .ConfigureAwait(false) > 0;
                    parentLocalId = exists ? requestedParent : null;
                }
            }

            // Every folder in the batch has parent_id rewritten, to NULL when no parent resolved,
            // so a stored parent link is cleared when the incoming folder names none.
            await connection.ExecuteAsync(new CommandDefinition(
                    "UPDATE mail_folders SET parent_id = @Parent WHERE id = @Id",
                    new { Parent = SqliteMapping.Id(parentLocalId), Id = SqliteMapping.Id(folder.Id) },
                    transaction: transaction,
                    cancellationToken: cancellationToken))
                .ConfigureAwait(false);
            resolved.Add(folder with { ParentId = parentLocalId });
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return resolved;
    }

    public async Task<IReadOnlyList<MailFolder>> ListAsync(
        Guid accountId,
        CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = await _database.OpenAsync(cancellationToken)
            .ConfigureAwait(false);
        // Sorted by name ignoring case; SQLite's NOCASE folds only ASCII letters.
        IEnumerable<Row> rows = await connection.QueryAsync<Row>(new CommandDefinition(
                $"SELECT {SelectColumns} FROM mail_folders WHERE local_account_id = @Account ORDER BY name COLLATE NOCASE",
                new { Account = SqliteMapping.Id(accountId) },
                cancellationToken: cancellationToken))
            .ConfigureAwait(false);
        return rows.Select(r => r.ToDomain()).ToList();
    }

    public async Task<IReadOnlyList<FolderWithCount>> ListWithCountsAsync(
        Guid accountId,
        CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = await _database.OpenAsync(cancellationToken)
            .ConfigureAwait(false);
        // message_count includes messages in the folder not marked deleted on the server, plus
        // deleted ones still referenced by a draft reply, so such messages keep counting toward
        // their folder.
        IEnumerable<CountRow> rows = await connection.QueryAsync<CountRow>(new CommandDefinition(
                """
                SELECT f.id, f.local_account_id, f.provider_folder_id, f.name, f.parent_id, f.last_sync_at,
                       (SELECT COUNT(*) FROM mail_messages m WHERE m.folder_id = f.id
                           AND (m.server_deleted_at IS NULL OR EXISTS (SELECT 1 FROM draft_replies d WHERE d.message_id = m.id))) AS message_count
                  FROM mail_folders f
                 WHERE f.local_account_id = @Account
                 ORDER BY f.name COLLATE NOCASE
                """,
                new { Account = SqliteMapping.Id(accountId) },
                cancellationToken: cancellationToken))
            .ConfigureAwait(false);
        // SQLite's COUNT arrives as a 64-bit value in CountRow and is narrowed to int here.
        return rows.Select(r => new FolderWithCount(r.ToDomain(), (int)r.MessageCount)).ToList();
    }

    public async Task<MailFolder?> GetAsync(
        Guid id,
        CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = await _database.OpenAsync(cancellationToken)
            .ConfigureAwait(false);
        // Yields null when no row has this id.
        Row? row = await connection.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(
                $"SELECT {SelectColumns} FROM mail_folders WHERE id = @Id",
                new { Id = SqliteMapping.Id(id) },
                cancellationToken: cancellationToken))
            .ConfigureAwait(false);
        return row?.ToDomain();
    }

    public async Task MarkSyncedAsync(
        Guid id,
        DateTimeOffset syncedAt,
        CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = await _database.OpenAsync(cancellationToken)
            .ConfigureAwait(false);
        // An id with no matching row updates nothing and raises no error.
        await connection.ExecuteAsync(new CommandDefinition(
                "UPDATE mail_folders SET last_sync_at = @At WHERE id = @Id",
                new { At = SqliteMapping.Time(syncedAt), Id = SqliteMapping.Id(id) },
                cancellationToken: cancellationToken))
            .ConfigureAwait(false);
    }

    private class Row
    {
        public string Id { get; set; } = string.Empty;

        public string LocalAccountId { get; set; } = string.Empty;

        public string ProviderFolderId { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string? ParentId { get; set; }

        public string? LastSyncAt { get; set; }

        public MailFolder ToDomain() => new()
        {
            Id = SqliteMapping.ParseId(Id),
            LocalAccountId = SqliteMapping.ParseId(LocalAccountId),
            ProviderFolderId = ProviderFolderId,
            Name = Name,
            ParentId = SqliteMapping.ParseNullableId(ParentId),
            LastSyncAt = SqliteMapping.ParseNullableTime(LastSyncAt),
        };
    }

    private sealed class CountRow : Row
    {
        public long MessageCount { get; set; }
    }
}

/// <summary>
/// Pairs a folder with the message count computed by ListWithCountsAsync.
/// </summary>
public sealed record FolderWithCount(MailFolder Folder, int MessageCount);
