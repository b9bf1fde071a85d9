using Garnorix.MailAi.Diagnostics;
using System.Collections.Concurrent;
using System.Diagnostics;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Mail;
using Garnorix.MailAi.Domain.Resilience;
using Garnorix.MailAi.Mail;
using Garnorix.MailAi.Storage;
using Garnorix.MailAi.Storage.Repositories;

namespace Garnorix.MailAi.Application.Services;

/// <summary>
/// Explicit synchronization only. It downloads folders and headers into the metadata
/// store, optionally caches bodies, and reconciles which messages the server still
/// holds — it never permanently deletes a message on the server.
/// </summary>
public sealed class SyncService
{
    /// <summary>Transient provider failures are retried with bounded backoff.</summary>
    private static readonly RetryOptions ProviderRetry = new()
    {
        MaxAttempts = 3,
        BaseDelay = TimeSpan.FromMilliseconds(400),
        MaxDelay = TimeSpan.FromSeconds(3),
        AttemptTimeout = TimeSpan.FromSeconds(90)
    };

    /// <summary>
    /// How long a server-deleted message is kept in the cache. The grace window lets a
    /// message that briefly left the window come back without losing its thread links;
    /// past it, the record is removed so the cache never grows without bound.
    /// </summary>
    public static readonly TimeSpan ServerDeletedRetention = TimeSpan.FromDays(30);

    private readonly LocalStore _store;
    private readonly IMailAdapterFactory _mail;
    private readonly AppOptions _options;
    private readonly TimeProvider _clock;
    private readonly IDiagnosticSink _diagnostics;
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _locks = new();

    public SyncService(LocalStore store, IMailAdapterFactory mail, AppOptions options,
        TimeProvider clock, IDiagnosticSink diagnostics)
    {
        _store = store;
        _mail = mail;
        _options = options;
        _clock = clock;
        _diagnostics = diagnostics;
    }

    /// <summary>
    /// Synchronizes one mailbox. A mailbox is never synchronized concurrently with
    /// itself: a second request while one is running fails rather than queueing.
    /// </summary>
    public async Task<SyncResult> SyncAccountAsync(Guid accountId,
        IProgress<SyncProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var account = await _store.Accounts.GetAsync(accountId, cancellationToken).ConfigureAwait(false)
            ?? throw new DomainException("NOT_FOUND", "The mailbox does not exist.");
        // One semaphore per mailbox is created on first use and shared with LoadOlderAsync.
        // Entries are never removed, so every mailbox that has ever been synced keeps its gate.
        var gate = _locks.GetOrAdd(account.Id, _ => new SemaphoreSlim(1, 1));
        // A zero timeout tries the gate without waiting. A second caller gets CONFLICT immediately
        // instead of queueing behind the running sync.
        if (!await gate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            throw new DomainException("CONFLICT",
                "This mailbox is already being synchronized.");
        }

        try
        {
            var stopwatch = Stopwatch.StartNew();
            var privacy = await _store.Settings.GetPrivacyAsync(cancellationToken).ConfigureAwait(false);
            var provider = _mail.CreateProvider(account);

            progress?.Report(new SyncProgress("folders", 0, 0, 0));
            IReadOnlyList<ProviderFolder> remoteFolders;
            try
            {
                remoteFolders = await BoundedRetry.ExecuteAsync(
                    ct => provider.ListFoldersAsync(ct), ProviderRetry, _clock, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (DomainException ex)
            {
                await _diagnostics.ErrorAsync("mail", "SYNC_FOLDERS_FAILED", ex.Code, _clock, cancellationToken)
                    .ConfigureAwait(false);
                throw;
            }

            var folders = await StoreFoldersAsync(account, remoteFolders, cancellationToken)
                .ConfigureAwait(false);

            var mailbox = await _store.Settings.GetMailboxAsync(cancellationToken).ConfigureAwait(false);
            // A stored per-mailbox setting overrides the application default. Without one, the
            // configured maximum applies.
            var windowSize = mailbox?.MessagesPerFolder ?? _options.MaxMessagesPerFolder;

            var inserted = 0;
            var updated = 0;
            var skipped = 0;
            var missing = 0;
            var failures = new List<SyncFolderError>();
            var done = 0;

            foreach (var folder in folders)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(new SyncProgress("messages", done, folders.Count, inserted + updated));
                try
                {
                    // A folder that throws DomainException is recorded and the loop moves on. Any
                    // other exception, including cancellation, ends the whole sync.
                    var result = await SyncFolderAsync(account, folder, provider, privacy.CacheMessageBodies,
                        windowSize, cancellationToken).ConfigureAwait(false);
                    inserted += result.Inserted;
                    updated += result.Updated;
                    skipped += result.Skipped;
                    missing += result.Missing;
                    // Only folders that synced without error get a new synced timestamp, so a
                    // failed folder keeps its previous one.
                    await _store.Folders.MarkSyncedAsync(folder.Id, _clock.GetUtcNow(), cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (DomainException ex)
                {
                    failures.Add(new SyncFolderError(ex.Code, ex.IsTransient));
                    await _diagnostics.WarningAsync("mail", "SYNC_FOLDER_FAILED", ex.Code, _clock, cancellationToken)
                        .ConfigureAwait(false);
                }
                done++;
            }

            // Purging runs once per mailbox after every folder, whether or not some folders
            // failed. Its own errors are logged, not thrown.
            await PurgeMissingAsync(account.Id, cancellationToken).ConfigureAwait(false);

            var summary = new SyncResult
            {
                FoldersSynced = folders.Count - failures.Count,
                FoldersFailed = failures.Count,
                MessagesInserted = inserted,
                MessagesUpdated = updated,
                MessagesSkipped = skipped,
                MessagesMissingOnServer = missing,
                Errors = failures,
                Duration = stopwatch.Elapsed
            };

            progress?.Report(new SyncProgress("done", folders.Count, folders.Count, inserted + updated));
            await _store.Settings.SetAsync("last_sync_summary",
                new { at = _clock.GetUtcNow(), summary.MessagesInserted, summary.MessagesUpdated, summary.FoldersFailed },
                cancellationToken).ConfigureAwait(false);
            await _diagnostics.InfoAsync("mail", "SYNC_COMPLETED",
                $"folders={folders.Count} inserted={inserted} updated={updated} skipped={skipped} missingOnServer={missing} failedFolders={failures.Count}",
                _clock, cancellationToken).ConfigureAwait(false);
            return summary;
        }
        finally
        {
            // The gate is released only here, after it was acquired above, so a failed acquire
            // never releases it.
            gate.Release();
        }
    }

    /// <summary>
    /// Synchronizes every enabled mailbox, one at a time. A mailbox that fails does not
    /// stop the rest; its entry in the result is null.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, SyncResult>> SyncAllAsync(
        CancellationToken cancellationToken = default)
    {
        var results = new Dictionary<Guid, SyncResult>();
        var accounts = await _store.Accounts.ListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var account in accounts)
        {
            // Disabled mailboxes get no entry at all, which callers can tell apart from a null
            // entry that marks a failed mailbox.
            if (!account.SyncEnabled)
            {
                continue;
            }
            try
            {
                results[account.Id] = await SyncAccountAsync(account.Id, cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (DomainException)
            {
                // The rest still run.
                results[account.Id] = null!;
            }
        }
        return results;
    }

    /// <summary>
    /// Reconciles the folder list. Folders are keyed by the provider's folder path, so an
    /// existing folder keeps its local identifier and any state attached to it.
    /// </summary>
    private async Task<IReadOnlyList<MailFolder>> StoreFoldersAsync(
        MailAccount account, IReadOnlyList<ProviderFolder> remote, CancellationToken ct)
    {
        var existing = (await _store.Folders.ListAsync(account.Id, ct).ConfigureAwait(false))
            .ToDictionary(f => f.ProviderFolderId, StringComparer.Ordinal);
        // A duplicate provider folder id in the remote list makes ToDictionary throw. Ordinal
        // comparison treats paths that differ only in case as different folders.
        var idByProviderId = remote.ToDictionary(f => f.ProviderFolderId,
            f => existing.TryGetValue(f.ProviderFolderId, out var known) ? known.Id : Guid.NewGuid(),
            StringComparer.Ordinal);

        var folders = remote.Select(f => new MailFolder
        {
            Id = idByProviderId[f.ProviderFolderId],
            LocalAccountId = account.Id,
            ProviderFolderId = f.ProviderFolderId,
            ParentId = f.ParentProviderFolderId is not null && idByProviderId.TryGetValue(f.ParentProviderFolderId, out var parent)
                ? parent
                : null,
            Name = f.Name
        }).ToList();
        return await _store.Folders.UpsertAsync(folders, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Pulls one folder: every page of the message window, headers into the store,
    /// bodies into the cache only where the privacy setting allows. Synchronization is
    /// incremental in the sense that nothing is re-downloaded beyond the bounded window,
    /// and what is stored is upserted rather than duplicated.
    /// </summary>
    private async Task<(int Inserted, int Updated, int Skipped, int Missing)> SyncFolderAsync(
        MailAccount account, MailFolder folder, IMailProvider provider, bool cacheBodies,
        int windowSize, CancellationToken ct)
    {
        var inserted = 0;
        var updated = 0;
        var skipped = 0;
        var seen = 0;
        string? cursor = null;
        do
        {
            var page = await BoundedRetry.ExecuteAsync(
                c => provider.ListMessagesAsync(folder.ProviderFolderId, _options.SyncPageSize, cursor, c),
                ProviderRetry, _clock, ct).ConfigureAwait(false);
            var (messages, invalid) = ToMessages(account, folder, page.Messages, cacheBodies);
            skipped += invalid;
            var result = await _store.Messages.UpsertAsync(messages, ct).ConfigureAwait(false);
            inserted += result.Inserted;
            updated += result.Updated;
            // The window counts raw headers from the provider, including those skipped as invalid,
            // so invalid headers still use up window space.
            seen += page.Messages.Count;
            cursor = page.NextCursor;
        }
        while (cursor is not null && seen < windowSize);

        // This receives the cursor where the window stopped, not the first page's, so the stored
        // cut starts exactly past what was just fetched.
        var missing = await UpdateFolderStateAsync(folder, provider, cursor, ct).ConfigureAwait(false);
        return (inserted, updated, skipped, missing);
    }

    /// <summary>
    /// Maps provider headers to validated domain messages. A header that fails domain
    /// validation is counted as skipped rather than failing the whole batch.
    /// </summary>
    private (List<MailMessage> Messages, int Skipped) ToMessages(
        MailAccount account, MailFolder folder, IReadOnlyList<ProviderMessageHeader> headers, bool cacheBodies)
    {
        var now = _clock.GetUtcNow();
        var messages = new List<MailMessage>(headers.Count);
        var skipped = 0;
        foreach (var header in headers)
        {
            try
            {
                messages.Add(new MailMessage
                {
                    Id = Guid.NewGuid(),
                    LocalAccountId = account.Id,
                    FolderId = folder.Id,
                    ProviderMessageId = header.ProviderMessageId,
                    ThreadId = header.ThreadId,
                    FromName = header.FromName,
                    FromEmail = header.FromEmail,
                    Subject = header.Subject,
                    ReceivedAt = header.ReceivedAt,
                    Snippet = header.Snippet,
                    HasAttachments = header.HasAttachments,
                    BodyCachePolicy = cacheBodies
                        ? BodyCachePolicy.Auto
                        : BodyCachePolicy.Never,
                    CreatedAt = now,
                    UpdatedAt = now
                }.Validated());
            }
            catch (DomainException)
            {
                skipped++;
            }
        }
        return (messages, skipped);
    }

    /// <summary>
    /// Records how far history has been reached and reconciles deletions: cached
    /// messages the server no longer lists are marked server-deleted, never silently
    /// dropped. Returns how many were marked.
    /// </summary>
    private async Task<int> UpdateFolderStateAsync(MailFolder folder, IMailProvider provider,
        string? windowEndCursor, CancellationToken ct)
    {
        var state = await _store.FolderStates.GetAsync(folder.Id, ct).ConfigureAwait(false);
        var token = state?.FolderToken;
        var missing = 0;
        ProviderMessageIds? ids = null;

        // Reconciliation is best effort. A failure here leaves ids null, so no message is marked
        // and the folder token stays unchanged.
        try
        {
            ids = await BoundedRetry.ExecuteAsync(
                c => provider.ListMessageIdsAsync(folder.ProviderFolderId, c),
                ProviderRetry, _clock, ct).ConfigureAwait(false);
        }
        catch (DomainException ex)
        {
            // The server refused to list the folder's messages, not the sync. The window was
            // still fetched, so the next sync will reconcile.
            await _diagnostics.WarningAsync("mail", "RECONCILE_SKIPPED", ex.Code, _clock, ct)
                .ConfigureAwait(false);
        }

        if (ids is not null)
        {
            // The token changing between two syncs means the server rebuilt the folder, so the
            // stored history cursor no longer applies. Resetting it lets the seeding step below
            // record a fresh cut from this window.
            if (state?.FolderToken is not null && ids.FolderToken is not null
                && !string.Equals(state.FolderToken, ids.FolderToken, StringComparison.Ordinal))
            {
                state = state with { HistoryCursor = null, HistoryComplete = false };
                await _diagnostics.WarningAsync("mail", "FOLDER_REBUILT",
                    "The folder was rebuilt on the server.", _clock, ct).ConfigureAwait(false);
            }
            var result = await _store.Messages.ReconcileWithServerAsync(folder.Id, ids.Ids, _clock.GetUtcNow(), ct)
                .ConfigureAwait(false);
            missing = result.Marked;
            // A provider that returns no folder token keeps the previously stored one rather than
            // clearing it.
            token = ids.FolderToken ?? token;
        }

        // A folder with no saved state gets a new state here, so the first sync always persists
        // one even when reconciliation was skipped.
        var updated = (state ?? new FolderSyncState(folder.Id, token)) with { FolderToken = token };
        if (updated.HistoryCursor is null && !updated.HistoryComplete)
        {
            // The backward cut is seeded only once, from the end of the first window: a null
            // cursor with the history not yet complete means no cut has been recorded. A window
            // that reached the folder's end leaves no cursor, so history is complete from the
            // start.
            updated = updated with { HistoryCursor = windowEndCursor, HistoryComplete = windowEndCursor is null };
        }
        await _store.FolderStates.SaveAsync(updated, ct).ConfigureAwait(false);
        return missing;
    }

    /// <summary>Removes server-deleted messages that have been gone past the retention window.</summary>
    private async Task PurgeMissingAsync(Guid accountId, CancellationToken ct)
    {
        try
        {
            var removed = await _store.Messages
                .PurgeServerDeletedAsync(accountId, _clock.GetUtcNow() - ServerDeletedRetention, ct)
                .ConfigureAwait(false);
            if (removed > 0)
            {
                await _diagnostics.InfoAsync("mail", "MISSING_MESSAGES_REMOVED", $"removed={removed}",
                    _clock, ct).ConfigureAwait(false);
            }
        }
        catch (DomainException ex)
        {
            await _diagnostics.WarningAsync("mail", "PURGE_SKIPPED", ex.Code, _clock, ct).ConfigureAwait(false);
        }
    }

    // --- Older mail ---------------------------------------------------------------

    /// <summary>Where a folder's backward fetch currently stands.</summary>
    public async Task<FolderSyncState?> GetHistoryAsync(Guid folderId,
        CancellationToken cancellationToken = default)
    {
        return await _store.FolderStates.GetAsync(folderId, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Pulls up to <paramref name="count"/> messages older than the stored cut for the
    /// folder. This is the explicit, user-chosen deepening of history:
    /// nothing runs it in the background, and `GetHistoryAsync` reports how far the
    /// cache now reaches.
    /// </summary>
    public async Task<LoadOlderResult> LoadOlderAsync(Guid folderId, int count,
        IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        var folder = await _store.Folders.GetAsync(folderId, cancellationToken).ConfigureAwait(false)
            ?? throw new DomainException("NOT_FOUND", "The folder does not exist.");
        var account = await _store.Accounts.GetAsync(folder.LocalAccountId, cancellationToken)
            .ConfigureAwait(false)
            ?? throw new DomainException("NOT_FOUND", "The mailbox does not exist.");

        // The same mailbox gate as `SyncAccountAsync`: the incremental sync already
        // walks history, so two concurrent walks would adopt the same headers and the
        // later cut would erase what the first one learned.
        var gate = _locks.GetOrAdd(account.Id, _ => new SemaphoreSlim(1, 1));
        if (!await gate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            throw new DomainException("CONFLICT",
                "This mailbox is already being synchronized.");
        }
        try
        {
            var state = await _store.FolderStates.GetAsync(folder.Id, cancellationToken)
                .ConfigureAwait(false);
            // A folder that was never synced, or whose cut was cleared without history being
            // complete, cannot be deepened until a regular sync seeds the cursor again.
            if (state is null || (!state.HistoryComplete && string.IsNullOrEmpty(state.HistoryCursor)))
            {
                return new LoadOlderResult(0, false, NeedsRefresh: true);
            }
            if (state.HistoryComplete)
            {
                return new LoadOlderResult(0, true, NeedsRefresh: false);
            }
            // The count is clamped to 1 through 5000, so zero or a negative value still fetches at
            // least one page and large requests are capped. Whole pages are fetched, so the loaded
            // total can exceed the count.
            count = Math.Clamp(count, 1, 5000);

            var privacy = await _store.Settings.GetPrivacyAsync(cancellationToken).ConfigureAwait(false);
            var provider = _mail.CreateProvider(account);

            var loaded = 0;
            var cursor = state.HistoryCursor;
            while (cursor is not null && loaded < count)
            {
                cancellationToken.ThrowIfCancellationRequested();
                ProviderMessagePage page;
                try
                {
                    // The cursor is copied into a local so the retried lambda always asks for the
                    // same page, even after cursor is reassigned later in the loop.
                    var from = cursor;
                    page = await BoundedRetry.ExecuteAsync(
                        c => provider.ListMessagesAsync(folder.ProviderFolderId, _options.SyncPageSize, from, c),
                        ProviderRetry, _clock, cancellationToken).ConfigureAwait(false);
                }
                catch (DomainException ex) when (ex.Code == "NOT_FOUND")
                {
                    // The provider's cursor belongs to an older sync that no longer
                    // holds. The cut goes with it: nothing older is reachable any more, and
                    // the folder state must say so rather than offer a dead cursor.
                    await _store.FolderStates.SaveAsync(state with
                    {
                        FolderToken = null, HistoryCursor = null, HistoryComplete = false
                    }, CancellationToken.None).ConfigureAwait(false);
                    // Messages loaded by earlier pages in this call stay stored and are still
                    // reported in the result.
                    return new LoadOlderResult(loaded, false, NeedsRefresh: true);
                }
                // Invalid headers are dropped here without being counted, unlike in the regular
                // sync.
                var (messages, _) = ToMessages(account, folder, page.Messages, privacy.CacheMessageBodies);
                await _store.Messages.UpsertAsync(messages, cancellationToken).ConfigureAwait(false);
                // The raw page size is counted, including headers that failed validation.
                loaded += page.Messages.Count;
                cursor = page.NextCursor;

                state = state with { HistoryCursor = cursor, HistoryComplete = cursor is null };
                // Saved un-cancellably next to the rows it describes: a cancellation
                // between the two writes would leave stored messages the cut does not
                // know about — the state the cut exists to prevent.
                await _store.FolderStates.SaveAsync(state, CancellationToken.None).ConfigureAwait(false);
                progress?.Report(loaded);
            }

            await _diagnostics.InfoAsync("mail", "OLDER_MAIL_LOADED",
                $"loaded={loaded} complete={cursor is null}", _clock, cancellationToken)
                .ConfigureAwait(false);
            // A null cursor here means history reached the folder's end. Otherwise the loop
            // stopped because the requested count was met.
            return new LoadOlderResult(loaded, cursor is null, NeedsRefresh: false);
        }
        finally
        {
            gate.Release();
        }
    }
}
