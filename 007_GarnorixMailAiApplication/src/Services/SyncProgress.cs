/*
 * Immutable records that carry sync progress snapshots, per-folder error codes, the totals of a
 * sync run and the outcome of loading older messages.
 */
namespace Garnorix.MailAi.Application.Services;

public sealed record SyncProgress(
    string Stage,
    int FoldersDone,
    int FoldersTotal,
    int MessagesSeen);

public sealed record SyncFolderError(
    string ErrorCode,
    bool Transient);

public sealed record SyncResult
{
    public int FoldersSynced { get; init; }
    public int FoldersFailed { get; init; }
    public int MessagesInserted { get; init; }
    public int MessagesUpdated { get; init; }
    public int MessagesSkipped { get; init; }
    public int MessagesMissingOnServer { get; init; }
    /// <summary>
    /// Defaults to an empty array, so it is not null when the initializer leaves it unset.
    /// </summary>
    public IReadOnlyList<SyncFolderError> Errors { get; init; } = Array.Empty<SyncFolderError>();
    public TimeSpan Duration { get; init; }

    /// <summary>
    /// True whenever FoldersFailed is zero, even if Errors holds entries or no folder was synced.
    /// </summary>
    public bool Completed => FoldersFailed == 0;
}

public sealed record LoadOlderResult(int Loaded, bool HistoryComplete, bool NeedsRefresh);
