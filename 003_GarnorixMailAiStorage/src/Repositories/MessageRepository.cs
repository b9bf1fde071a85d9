/*
 * Caches mail message metadata in SQLite through Dapper, handling inserts and updates, paged
 * folder reads, search, thread lookup and server reconciliation. Each method opens its own
 * connection from the shared database, and multi-step writes run inside one transaction. Snippets
 * are stored only in the form the content protector produces and are turned back into text when
 * rows are read. A row whose message the server no longer holds is not deleted at first:
 * reconciliation stamps server_deleted_at, which hides the row from most reads. A later purge
 * removes it, except while a draft reply still points at it.
 */
using System.Data;
using System.Data.Common;
using Dapper;
using Garnorix.MailAi.Domain.Mail;
using Garnorix.MailAi.Storage.Security;
using Microsoft.Data.Sqlite;

namespace Garnorix.MailAi.Storage.Repositories;

/// <summary>Persists mail message metadata and snippets.</summary>
public sealed class MessageRepository
{
    /// <summary>
    /// SQL filter shared by the folder, count, search and thread reads: a row shows if the server
    /// still holds it, or if a draft reply references it even after server deletion. GetAsync and
    /// CountServerDeletedAsync do not apply it.
    /// </summary>
    const string Visible = "(server_deleted_at IS NULL OR EXISTS (SELECT 1 FROM draft_replies d WHERE d.message_id = mail_messages.id))";

    /// <summary>
    /// Source of connections; every method opens and disposes its own connection, so nothing is
    /// held open between calls.
    /// </summary>
    LocalDatabase database;
    IContentProtector protector;

    /// <summary>
    /// One column list used by every read, so rows always map onto Row the same way; the two halves
    /// of the UNION in ListByThreadAsync must select the same columns.
    /// </summary>
    const string SelectColumns =
        "id, local_account_id, folder_id, provider_message_id, thread_id, from_name, from_email, subject, received_at, snippet, " +
        "has_attachments, body_cache_policy, analysis_status, created_at, updated_at";

    public MessageRepository(LocalDatabase database, IContentProtector protector)
    {
        this.database = database;
        this.protector = protector;
    }

    /// <summary>Inserts or refreshes messages for later folder reads. Bodies are not stored by this repository.</summary>
    public async Task<UpsertResult> UpsertAsync(IEnumerable<MailMessage> messages, CancellationToken cancellationToken = default)
    {
        // Materializes the input once and runs Validated on every message before any connection is
        // opened.
        var list = messages.Select(m => m.Validated()).ToList();
        if (list.Count == 0)
        {
            return new UpsertResult(0, 0);
        }

        int inserted = 0;
        int updated = 0;
        await using SqliteConnection connection = await database.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using DbTransaction transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        foreach (var message in list)
        {
            // The natural key is folder plus provider id, not the local Id. If the input holds the
            // same pair twice, the second lookup finds the row inserted earlier in this
            // transaction, so it counts as an update.
            string? existingId = await connection.ExecuteScalarAsync<string?>(
                new CommandDefinition(
                    "SELECT id FROM mail_messages WHERE folder_id = @Folder AND provider_message_id = @ProviderMessageId",
                    new { Folder = SqliteMapping.Id(message.FolderId), message.ProviderMessageId },
                    transaction: transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);

            if (existingId is null)
            {
                // A new row takes the message's own Id, account, body cache policy and analysis
                // status; ToParameters supplies names that match these placeholders.
                await connection.ExecuteAsync(
                    new CommandDefinition(
                        @"INSERT INTO mail_messages (id, local_account_id, folder_id, provider_message_id, thread_id, from_name, from_email, subject, received_at, snippet, has_attachments, body_cache_policy, analysis_status, created_at, updated_at)
VALUES (@Id, @Account, @Folder, @ProviderMessageId, @ThreadId, @FromName, @FromEmail, @Subject, @ReceivedAt, @Snippet,
        @HasAttachments, @BodyCachePolicy, @AnalysisStatus, @CreatedAt, @UpdatedAt)",
                        ToParameters(message, protector), transaction: transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
                inserted++;
            }
            else
            {
                // An existing row keeps its id, account, folder, body cache policy, analysis
                // status and created_at. Only provider-side fields and updated_at change, and
                // clearing server_deleted_at brings a row marked deleted back into view.
                await connection.ExecuteAsync(
                    new CommandDefinition(
                        @"UPDATE mail_messages
   SET thread_id = @ThreadId, from_name = @FromName, from_email = @FromEmail, subject = @Subject,
       received_at = @ReceivedAt, snippet = @Snippet, has_attachments = @HasAttachments, updated_at = @UpdatedAt,
       server_deleted_at = NULL
 WHERE id = @ExistingId",
                        new
                        {
                            message.ThreadId,
                            message.FromName,
                            message.FromEmail,
                            message.Subject,
                            ReceivedAt = SqliteMapping.Time(message.ReceivedAt),
                            Snippet = protector.Protect(message.Snippet),
                            HasAttachments = SqliteMapping.Bool(message.HasAttachments),
                            UpdatedAt = SqliteMapping.Time(message.UpdatedAt),
                            ExistingId = existingId
                        },
                        transaction: transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
                updated++;
            }
        }

        // Nothing is visible until here; if any step throws first, the transaction is disposed
        // uncommitted and every insert and update is discarded.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new UpsertResult(inserted, updated);
    }

    /// <summary>Returns metadata rows newest first.</summary>
    public async Task<IReadOnlyList<MailMessage>> ListByFolderAsync(Guid folderId, int skip, int take, CancellationToken cancellationToken = default)
    {
        // Bounds the page. For example, take 0 becomes 1, take 1000 becomes 500, and skip -5
        // becomes 0.
        take = Math.Clamp(take, 1, 500);
        skip = Math.Max(0, skip);
        await using SqliteConnection connection = await database.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Sorting by id after received_at gives messages with equal timestamps a fixed order, so
        // paging with OFFSET does not skip or repeat rows between pages.
        IEnumerable<Row> rows = await connection.QueryAsync<Row>(
            new CommandDefinition(
                $"SELECT {SelectColumns} FROM mail_messages WHERE folder_id = @Folder AND {Visible} ORDER BY received_at DESC, id LIMIT @Take OFFSET @Skip",
                new { Folder = SqliteMapping.Id(folderId), Take = take, Skip = skip },
                cancellationToken: cancellationToken)).ConfigureAwait(false);
        return rows.Select(r => r.ToDomain(protector)).ToList();
    }

    /// <summary>Returns the number of cached messages in a folder.</summary>
    public async Task<int> CountByFolderAsync(Guid folderId, CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = await database.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Uses the same Visible filter as ListByFolderAsync, so the count agrees with the rows
        // that paging can reach.
        return await connection.ExecuteScalarAsync<int>(
            new CommandDefinition($"SELECT COUNT(*) FROM mail_messages WHERE folder_id = @Folder AND {Visible}", new { Folder = SqliteMapping.Id(folderId) },
                cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>Returns one metadata row, or null.</summary>
    public async Task<MailMessage?> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = await database.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Looks up by primary key without the Visible filter, so a row marked deleted on the
        // server is still returned.
        Row? row = await connection.QuerySingleOrDefaultAsync<Row>(
            new CommandDefinition($"SELECT {SelectColumns} FROM mail_messages WHERE id = @Id", new { Id = SqliteMapping.Id(id) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return row?.ToDomain(protector);
    }

    /// <summary>Returns cached messages whose subject, sender email or sender name matches the query (case-insensitive substring).
    /// Passing null for <paramref name="accountId"/> searches across every mailbox.</summary>
    public async Task<IReadOnlyList<MailMessage>> SearchAsync(Guid? accountId, string query, int take, CancellationToken cancellationToken = default)
    {
        // Null, empty or whitespace-only queries return no results without touching the database.
        if (string.IsNullOrWhiteSpace(query))
        {
            return Array.Empty<MailMessage>();
        }

        take = Math.Clamp(take, 1, 200);
        // Escapes LIKE wildcards in the user text, then wraps it for a contains match. The ESCAPE
        // '\' clauses below tell SQLite which escape character that is.
        string pattern = "%" + SqliteMapping.EscapeLike(query.Trim()) + "%";
        await using SqliteConnection connection = await database.OpenAsync(cancellationToken).ConfigureAwait(false);
        // When the mapped account id is NULL, the first predicate holds for every row, so all
        // accounts are searched.
        IEnumerable<Row> rows = await connection.QueryAsync<Row>(
            new CommandDefinition(
                $@"SELECT {SelectColumns} FROM mail_messages
 WHERE (@Account IS NULL OR local_account_id = @Account) AND {Visible}
   AND (subject LIKE @Pattern ESCAPE '\' OR from_email LIKE @Pattern ESCAPE '\'
        OR from_name LIKE @Pattern ESCAPE '\')
 ORDER BY received_at DESC LIMIT @Take",
                new { Account = SqliteMapping.Id(accountId), Pattern = pattern, Take = take }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return rows.Select(r => r.ToDomain(protector)).ToList();
    }

    /// <summary>Returns the cached messages of one thread: those in the thread itself (by <see cref="MailMessage.ThreadId"/>) and those that have it as their anchor via <see cref="MailMessage.ProviderMessageId"/> (for servers that leave ThreadId empty), across every folder of the account, chronological.</summary>
    public async Task<IReadOnlyList<MailMessage>> ListByThreadAsync(Guid accountId, string threadKey, CancellationToken cancellationToken = default)
    {
        // An empty key would match every message whose thread_id is empty in the second branch, so
        // it returns early.
        if (string.IsNullOrEmpty(threadKey))
        {
            return Array.Empty<MailMessage>();
        }

        await using SqliteConnection connection = await database.OpenAsync(cancellationToken).ConfigureAwait(false);
        // The first branch takes messages tagged with the thread key. The second adds the message
        // whose own provider id is the key, but only when its thread_id is null or empty, matched
        // through the account's folders. UNION drops identical rows, and the result is oldest
        // first.
        IEnumerable<Row> rows = await connection.QueryAsync<Row>(
            new CommandDefinition(
                $@"SELECT {SelectColumns} FROM mail_messages
 WHERE local_account_id = @Account AND thread_id = @Key AND {Visible}
UNION
SELECT {SelectColumns} FROM mail_messages
 WHERE folder_id IN (SELECT id FROM mail_folders WHERE local_account_id = @Account)
   AND provider_message_id = @Key AND (thread_id IS NULL OR thread_id = '') AND {Visible}
ORDER BY received_at",
                new { Account = SqliteMapping.Id(accountId), Key = threadKey }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return rows.Select(r => r.ToDomain(protector)).ToList();
    }

    /// <summary>Reconciles a folder's cache with the ids the server still holds: rows the server no longer has are marked deleted server-side, and rows whose provider id reappears are restored.</summary>
    public async Task<ReconcileResult> ReconcileWithServerAsync(Guid folderId, IReadOnlyCollection<string> serverIds, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = await database.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using DbTransaction transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        /* The server can hold more ids than SQLite's 999 bound parameters, so they go through a temp table instead. */
        await connection.ExecuteAsync(
            new CommandDefinition("CREATE TEMP TABLE server_ids (id TEXT PRIMARY KEY NOT NULL) WITHOUT ROWID", transaction: transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
        // Given a sequence, Dapper runs the insert once per id. INSERT OR IGNORE skips duplicates
        // that would break the primary key.
        await connection.ExecuteAsync(
            new CommandDefinition("INSERT OR IGNORE INTO server_ids (id) VALUES (@Id)", serverIds.Select(id => new { Id = id }), transaction: transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
        // An empty serverIds marks every visible row in the folder. The id column is NOT NULL, so
        // NOT IN is never defeated by a NULL in the subquery.
        int marked = await connection.ExecuteAsync(
            new CommandDefinition(
                "UPDATE mail_messages SET server_deleted_at = @Now\n WHERE folder_id = @Folder AND server_deleted_at IS NULL AND provider_message_id NOT IN (SELECT id FROM server_ids)",
                new { Now = SqliteMapping.Time(now), Folder = SqliteMapping.Id(folderId) }, transaction: transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
        // Runs after marking. Rows marked just above are absent from server_ids, so the two counts
        // never overlap.
        int restored = await connection.ExecuteAsync(
            new CommandDefinition(
                "UPDATE mail_messages SET server_deleted_at = NULL\n WHERE folder_id = @Folder AND server_deleted_at IS NOT NULL AND provider_message_id IN (SELECT id FROM server_ids)",
                new { Folder = SqliteMapping.Id(folderId) }, transaction: transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
        // Dropped before commit so the temp table does not outlive this call on the connection,
        // and a later call can create it again.
        await connection.ExecuteAsync(
            new CommandDefinition("DROP TABLE server_ids", transaction: transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new ReconcileResult(marked, restored);
    }

    /// <summary>Deletes messages the server stopped holding before the given instant, keeping any that a draft still references. Returns the number of rows removed.</summary>
    public async Task<int> PurgeServerDeletedAsync(Guid accountId, DateTimeOffset olderThan, CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = await database.OpenAsync(cancellationToken).ConfigureAwait(false);
        // The cutoff is strict: a row stamped exactly at olderThan is kept. The NOT EXISTS check
        // matches the draft exception in Visible, so a row hidden-but-visible is never deleted.
        return await connection.ExecuteAsync(
            new CommandDefinition(
                @"DELETE FROM mail_messages
 WHERE local_account_id = @Account AND server_deleted_at IS NOT NULL AND server_deleted_at < @Cutoff
   AND NOT EXISTS (SELECT 1 FROM draft_replies d WHERE d.message_id = mail_messages.id)",
                new { Account = SqliteMapping.Id(accountId), Cutoff = SqliteMapping.Time(olderThan) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>Returns how many cached messages in the folder are marked deleted on the server.</summary>
    public async Task<int> CountServerDeletedAsync(Guid folderId, CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = await database.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Counts all marked rows, including those still shown because a draft references them.
        return await connection.ExecuteScalarAsync<int>(
            new CommandDefinition(
                "SELECT COUNT(*) FROM mail_messages WHERE folder_id = @Folder AND server_deleted_at IS NOT NULL",
                new { Folder = SqliteMapping.Id(folderId) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>Updates the analysis state for a message and timestamp.</summary>
    public async Task SetAnalysisStatusAsync(Guid id, AnalysisStatus status, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = await database.OpenAsync(cancellationToken).ConfigureAwait(false);
        // An unknown id updates nothing and raises no error.
        await connection.ExecuteAsync(
            new CommandDefinition(
                "UPDATE mail_messages SET analysis_status = @Status, updated_at = @At WHERE id = @Id",
                new { Status = SqliteMapping.Code(status), At = SqliteMapping.Time(now), Id = SqliteMapping.Id(id) },
                cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>Resets every analyzed message back to <see cref="AnalysisStatus.NotAnalyzed"/> for re-analysis.</summary>
    public async Task ResetAnalysisStatusAsync(DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        await using SqliteConnection connection = await database.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Applies to every account. Rows already in that state are skipped, so their updated_at
        // stays as it was.
        await connection.ExecuteAsync(
            new CommandDefinition(
                "UPDATE mail_messages SET analysis_status = 'not_analyzed', updated_at = @At WHERE analysis_status <> 'not_analyzed'",
                new { At = SqliteMapping.Time(now) },
                cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Parameter set for the insert only; the update builds its own smaller set.
    /// </summary>
    static object ToParameters(MailMessage m, IContentProtector protector) => new
    {
        Id = SqliteMapping.Id(m.Id),
        Account = SqliteMapping.Id(m.LocalAccountId),
        Folder = SqliteMapping.Id(m.FolderId),
        m.ProviderMessageId,
        m.ThreadId,
        m.FromName,
        m.FromEmail,
        m.Subject,
        ReceivedAt = SqliteMapping.Time(m.ReceivedAt),
        Snippet = protector.Protect(m.Snippet),
        HasAttachments = SqliteMapping.Bool(m.HasAttachments),
        BodyCachePolicy = SqliteMapping.Code(m.BodyCachePolicy),
        AnalysisStatus = SqliteMapping.Code(m.AnalysisStatus),
        CreatedAt = SqliteMapping.Time(m.CreatedAt),
        UpdatedAt = SqliteMapping.Time(m.UpdatedAt)
    };

    /// <summary>
    /// Holds a row as SQLite stores it: ids, times and codes as text, the snippet as a blob,
    /// has_attachments as an integer.
    /// </summary>
    sealed class Row
    {
        public string Id { get; set; } = string.Empty;
        public string LocalAccountId { get; set; } = string.Empty;
        public string FolderId { get; set; } = string.Empty;
        public string ProviderMessageId { get; set; } = string.Empty;
        public string? ThreadId { get; set; }
        public string? FromName { get; set; }
        public string FromEmail { get; set; } = string.Empty;
        public string Subject { get; set; } = string.Empty;
        public string ReceivedAt { get; set; } = string.Empty;
        public byte[] Snippet { get; set; } = Array.Empty<byte>();
        public long HasAttachments { get; set; }
        public string BodyCachePolicy { get; set; } = string.Empty;
        public string AnalysisStatus { get; set; } = string.Empty;
        public string CreatedAt { get; set; } = string.Empty;
        public string UpdatedAt { get; set; } = string.Empty;

        /// <summary>
        /// An empty snippet blob becomes an empty string without calling Unprotect. Any nonzero
        /// attachment flag reads as true.
        /// </summary>
        public MailMessage ToDomain(IContentProtector protector) => new()
        {
            Id = SqliteMapping.ParseId(Id),
            LocalAccountId = SqliteMapping.ParseId(LocalAccountId),
            FolderId = SqliteMapping.ParseId(FolderId),
            ProviderMessageId = ProviderMessageId,
            ThreadId = ThreadId,
            FromName = FromName,
            FromEmail = FromEmail,
            Subject = Subject,
            ReceivedAt = SqliteMapping.ParseTime(ReceivedAt),
            Snippet = Snippet.Length == 0 ? string.Empty : protector.Unprotect(Snippet)!,
            HasAttachments = HasAttachments != 0,
            BodyCachePolicy = SqliteMapping.ParseCode<BodyCachePolicy>(BodyCachePolicy),
            AnalysisStatus = SqliteMapping.ParseCode<AnalysisStatus>(AnalysisStatus),
            CreatedAt = SqliteMapping.ParseTime(CreatedAt),
            UpdatedAt = SqliteMapping.ParseTime(UpdatedAt)
        };
    }
}

/// <summary>
/// Counts from one UpsertAsync call; a duplicate pair in the input counts once as inserted and once
/// as updated.
/// </summary>
public sealed record UpsertResult(int Inserted, int Updated);

/// <summary>
/// Marked counts rows newly stamped as server-deleted; Restored counts stamped rows whose provider
/// id the server listed again.
/// </summary>
public sealed record ReconcileResult(int Marked, int Restored);
