/*
 * Drives the mail window by building a flat folder list, paging the selected folder's messages,
 * fetching older server history, debouncing search and loading the selected message's detail.
 * ReloadFoldersAsync rebuilds Folders with an account header row followed by that account's
 * folders, then reselects a folder, which either restarts or keeps the message list. Selection and
 * search setters start background work through SafeAsync, which shows failures as host banners.
 * _loaded and _listVersion tie each fetched page to the list it belongs to. _searchCts and
 * _detailCts let a newer request cancel an older one.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Garnorix.MailAi.Application;
using Garnorix.MailAi.Application.Services;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Mail;
using Garnorix.MailAi.Storage.Repositories;
using Garnorix.MailAi.Windows.Infrastructure;

namespace Garnorix.MailAi.Windows.ViewModels;

public sealed class MailViewModel : ObservableObject
{
    private readonly CoreServices _core;
    private readonly IUiHost _host;
    private FolderListItem? _selectedFolder;
    private MessageItemViewModel? _selectedMessage;
    private MessageDetailViewModel? _detail;
    private bool _isLoading;
    private bool _isSyncing;
    private bool _canLoadMore;
    private bool _canLoadOlder;
    /// <summary>
    /// Cancelled and replaced on every detail load so that only the most recent selection can fill
    /// the detail pane.
    /// </summary>
    private CancellationTokenSource? _detailCts;
    /// <summary>
    /// Replaced on every debounced search and cancelled by a folder change, so only the latest text
    /// can write its results into Messages.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// A page that comes back exactly this full is taken to mean more messages may follow, which
    /// drives CanLoadMore.
    /// </summary>
    private const int PageSize = 100;
    /// <summary>
    /// Number of older messages requested from the server per LoadOlderAsync, and also the cap on
    /// search results.
    /// </summary>
    private const int OlderBatch = 200;
    /// <summary>
    /// Count of the current folder's messages already appended, used as the offset for the next
    /// page.
    /// </summary>
    private int _loaded;
    /// <summary>
    /// Bumped on every reset so a page fetched for an earlier list can tell it is stale and be
    /// dropped.
    /// </summary>
    private int _listVersion;
    private string _searchText = string.Empty;
    private string _syncText = string.Empty;
    private string _emptyText = string.Empty;
    private string _olderText = string.Empty;

    public ObservableCollection<FolderListItem> Folders { get; } = new();

    public ObservableCollection<MessageItemViewModel> Messages { get; } = new();

    public MailViewModel(CoreServices core, IUiHost host)
    {
        _core = core;
        _host = host;
        // The predicates read properties whose setters raise RaiseCanExecuteChanged, which keeps
        // the buttons in step without polling.
        SyncCommand = new AsyncRelayCommand(SyncAsync, () => HasAccounts);
        AddMailboxCommand = new AsyncRelayCommand(AddMailboxAsync);
        RemoveMailboxCommand = new AsyncRelayCommand(RemoveMailboxAsync, () => SelectedFolder is not null);
        LoadMoreCommand = new AsyncRelayCommand(LoadMoreAsync, () => CanLoadMore);
        LoadOlderCommand = new AsyncRelayCommand(LoadOlderAsync, () => CanLoadOlder);
    }

    public AsyncRelayCommand SyncCommand { get; }

    public AsyncRelayCommand AddMailboxCommand { get; }

    public AsyncRelayCommand RemoveMailboxCommand { get; }

    public AsyncRelayCommand LoadMoreCommand { get; }

    public AsyncRelayCommand LoadOlderCommand { get; }

    /// <summary>
    /// Each listed account adds a header row, so this is true exactly when at least one account
    /// exists; ReloadFoldersAsync raises its change by hand.
    /// </summary>
    public bool HasAccounts => Folders.Count > 0;

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    public bool IsSyncing
    {
        get => _isSyncing;
        private set => SetProperty(ref _isSyncing, value);
    }

    public string SyncText
    {
        get => _syncText;
        private set => SetProperty(ref _syncText, value);
    }

    public string EmptyText
    {
        get => _emptyText;
        private set => SetProperty(ref _emptyText, value);
    }

    public bool CanLoadMore
    {
        get => _canLoadMore;
        private set
        {
            // The command is refreshed only when the value actually changes.
            if (SetProperty(ref _canLoadMore, value))
            {
                LoadMoreCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool CanLoadOlder
    {
        get => _canLoadOlder;
        private set
        {
            if (SetProperty(ref _canLoadOlder, value))
            {
                LoadOlderCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string OlderText
    {
        get => _olderText;
        private set => SetProperty(ref _olderText, value);
    }

    public MessageDetailViewModel? Detail
    {
        get => _detail;
        private set => SetProperty(ref _detail, value);
    }

    public FolderListItem? SelectedFolder
    {
        get => _selectedFolder;
        set
        {
            // The field is left unchanged, and the notification lets a bound control read back the
            // previous selection instead of keeping the header highlighted.
            if (value is { IsHeader: true })
            {
                // A mailbox header is a grouping label, not a message source.
                OnPropertyChanged(nameof(SelectedFolder));
                return;
            }

            // Selecting the folder that is already selected changes nothing and does not reload.
            if (SetProperty(ref _selectedFolder, value))
            {
                RemoveMailboxCommand.RaiseCanExecuteChanged();
                // A search still waiting for its delay would replace the new folder's messages.
                _searchCts?.Cancel();
                // Goes through SearchTextCore so clearing the box does not start a new debounced
                // search.
                SearchTextCore = string.Empty;
                // The returned task is discarded because SafeAsync already catches and reports
                // every exception.
                _ = SafeAsync(() => LoadMessagesAsync(reset: true));
            }
        }
    }

    public MessageItemViewModel? SelectedMessage
    {
        get => _selectedMessage;
        set
        {
            if (SetProperty(ref _selectedMessage, value))
            {
                // A null value still goes through LoadDetailAsync, which cancels any pending
                // detail load and empties the pane.
                _ = SafeAsync(() => LoadDetailAsync(value));
            }
        }
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetProperty(ref _searchText, value))
            {
                // Every keystroke starts a new debounce, which cancels the previous one.
                _ = SafeAsync(() => SearchDebouncedAsync(value));
            }
        }
    }

    /// <summary>
    /// Write-only setter that updates the box and notifies bindings without starting a search.
    /// </summary>
    private string SearchTextCore
    {
        set
        {
            _searchText = value;
            OnPropertyChanged(nameof(SearchText));
        }
    }

    public async Task InitializeAsync()
    {
        await ReloadFoldersAsync(selectInbox: true);
    }

    /// <summary>
    /// Every account and its folders are read before Folders is touched, so a failing call leaves
    /// the old list in place.
    /// </summary>
    public async Task ReloadFoldersAsync(bool selectInbox = false, Guid? keepFolderId = null, bool keepMessages = false)
    {
        var items = new List<FolderListItem>();
        var accounts = await _core.Accounts.ListAsync();
        foreach (var account in accounts)
        {
            var folders = await _core.Mailbox.ListFoldersAsync(account.Id);
            items.Add(new FolderListItem
            {
                Title = account.DisplayName,
                Subtitle = account.Provider == MailProviderKind.Mock
                    ? "test • " + account.EmailAddress
                    : account.EmailAddress,
                IsHeader = true,
                AccountId = account.Id
            });

            // Inbox sorts first and the rest by name, ignoring case. For example, Sent, Inbox and
            // archive end up as Inbox, archive, Sent.
            foreach (var folder in folders
                         .OrderBy(f => f.Folder.Kind == FolderKind.Inbox ? 0 : 1)
                         .ThenBy(f => f.Folder.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                items.Add(new FolderListItem
                {
                    Title = folder.Folder.Name,
                    AccountId = account.Id,
                    Folder = folder.Folder,
                    Count = folder.MessageCount
                });
            }
        }

        Folders.Clear();
        foreach (var item in items)
        {
            Folders.Add(item);
        }

        OnPropertyChanged(nameof(HasAccounts));
        SyncCommand.RaiseCanExecuteChanged();

        // keepFolderId takes precedence. Otherwise the first Inbox in the list is chosen only when
        // selectInbox is set. Header rows have no Folder, so they never match, and an id that no
        // longer exists gives null.
        var current = keepFolderId is null
            ? (selectInbox ? Folders.FirstOrDefault(f => f.Folder?.Kind == FolderKind.Inbox) : null)
            : Folders.FirstOrDefault(f => f.Folder?.Id == keepFolderId);

        // Cleared without notification so that reselecting the same folder still counts as a
        // change in SetProperty and reloads its messages from the first page. keepMessages keeps
        // the shown list and only points the selection at the rebuilt item.
        _selectedFolder = keepMessages ? current : null;
        if (current is not null && keepMessages)
        {
            OnPropertyChanged(nameof(SelectedFolder));
        }
        else if (current is not null)
        {
            SelectedFolder = current;
        }
        else
        {
            // No folder to show, either because none was asked for or because the kept one
            // disappeared, so the list and detail are emptied.
            Messages.Clear();
            Detail = null;
            OnPropertyChanged(nameof(SelectedFolder));
            RemoveMailboxCommand.RaiseCanExecuteChanged();
            EmptyText = HasAccounts
                ? "Wybierz folder."
                : "Nie masz jeszcze skrzynki. Dodaj skrzynkę testową lub IMAP, aby zobaczyć wiadomości.";
        }
    }

    /// <summary>
    /// The dialog yields the new account, or null when cancelled.
    /// </summary>
    private async Task AddMailboxAsync(CancellationToken ct)
    {
        var account = await _host.ShowAsync<MailAccount>(new AddMailboxViewModel(_core));
        if (account is null)
        {
            return;
        }

        // The first reload shows the new account right away. With no folder requested it also
        // clears the current selection and messages while the sync runs.
        await ReloadFoldersAsync(selectInbox: false);
        _host.Notify("Skrzynka dodana. Pobieram wiadomości…", BannerKind.Success);
        await SyncAccountAsync(account.Id, ct);
        // Picks the first Inbox in the list, which belongs to the first listed account rather than
        // necessarily the new one.
        await ReloadFoldersAsync(selectInbox: true);
    }

    private async Task RemoveMailboxAsync(CancellationToken ct)
    {
        // The command can run only with a folder selected, and a header cannot be selected, so
        // this holds the selected folder's account.
        var accountId = SelectedFolder!.AccountId;
        // The account is looked up again to get its display name for the prompt. If it is already
        // gone, nothing happens.
        var accounts = await _core.Accounts.ListAsync(ct);
        var account = accounts.FirstOrDefault(a => a.Id == accountId);
        if (account is null)
        {
            return;
        }

        var confirm = await _host.ConfirmAsync(
            "Usunąć skrzynkę z aplikacji?",
            $"Skrzynka „{account.DisplayName}” zostanie usunięta razem ze wszystkimi jej lokalnymi danymi: wiadomościami, zapamiętanymi treściami, wynikami AI i szkicami, oraz zapisanym hasłem. Wiadomości na serwerze poczty pozostaną nietknięte.",
            "Usuń skrzynkę",
            danger: true);
        if (!confirm)
        {
            return;
        }

        await _core.Accounts.RemoveAsync(accountId, ct);
        Messages.Clear();
        Detail = null;
        await ReloadFoldersAsync(selectInbox: true);
        _host.Notify("Skrzynka została usunięta z aplikacji.", BannerKind.Info);
    }

    private async Task SyncAsync(CancellationToken ct)
    {
        var accounts = await _core.Accounts.ListAsync(ct);
        // Only accounts with SyncEnabled are synced, one after another, and the token is shared
        // across them.
        foreach (var account in accounts.Where(a => a.SyncEnabled))
        {
            await SyncAccountAsync(account.Id, ct);
        }

        var selectedId = SelectedFolder?.Folder?.Id;
        // Keeps the selected folder by id. Because the reload reselects it, its list restarts from
        // the first page with fresh counts.
        await ReloadFoldersAsync(selectInbox: SelectedFolder is null, keepFolderId: selectedId);
    }

    /// <summary>
    /// Only DomainException is turned into a banner. Cancellation and other exceptions pass up to
    /// the caller after IsSyncing is reset.
    /// </summary>
    private async Task SyncAccountAsync(Guid accountId, CancellationToken ct)
    {
        IsSyncing = true;
        SyncText = "Pobieranie wiadomości…";
        try
        {
            var progress = new Progress<SyncProgress>(p =>
            {
                // Reports are posted to the UI thread and may run after the result below is
                // written; those are dropped.
                if (!IsSyncing)
                {
                    return;
                }

                // FoldersDone is zero-based, so 2 done of 5 shows folder 3 of 5.
                SyncText = p.Stage == "messages"
                    ? $"Pobieranie wiadomości… folder {p.FoldersDone + 1} z {p.FoldersTotal}"
                    : "Pobieranie wiadomości…";
            });
            var result = await _core.Sync.SyncAccountAsync(accountId, progress, ct);
            SyncText = result.Completed
                ? $"Zsynchronizowano: {result.MessagesInserted} nowych, {result.MessagesUpdated} zaktualizowanych."
                : $"Zsynchronizowano częściowo: {result.FoldersFailed} folderów z błędem (kod: {result.Errors[0].ErrorCode}).";
            _host.Notify(
                SyncText,
                result.Completed ? BannerKind.Success : BannerKind.Warning);
        }
        catch (DomainException ex)
        {
            SyncText = "Synchronizacja nie powiodła się.";
            _host.Notify(ErrorTranslator.ToMessage(ex), BannerKind.Error);
        }
        finally
        {
            IsSyncing = false;
        }
    }

    private async Task LoadMessagesAsync(bool reset)
    {
        // Does nothing when no folder is selected.
        if (SelectedFolder?.Folder is not { } folder)
        {
            return;
        }

        IsLoading = true;
        try
        {
            if (reset)
            {
                Messages.Clear();
                Detail = null;
                _loaded = 0;
                _listVersion++;
            }

            // Captured after any reset, so a reset started during the await makes the page stale.
            var version = _listVersion;
            var page = await _core.Mailbox.ListMessagesAsync(folder.Id, _loaded, PageSize);
            // A list started again meanwhile (another folder selected) drops this page.
            if (version != _listVersion)
            {
                return;
            }

            var now = _core.Clock.GetUtcNow();
            foreach (var message in page)
            {
                Messages.Add(new MessageItemViewModel(message, now));
            }

            _loaded += page.Count;
            // With 250 messages, pages of 100, 100 and 50 arrive and only the last one clears the
            // flag. With exactly 200, a third page of 0 is needed to clear it.
            CanLoadMore = page.Count == PageSize;

            // Загружать ранее ещё можно, пока серверная история точно не исчерпана.
            var syncState = await _core.Sync.GetHistoryAsync(folder.Id);
            // Fetching older history is offered only once every locally stored page is shown.
            CanLoadOlder = !CanLoadMore && syncState is { CanLoadOlder: true };
            // Only a reset writes OlderText, so appending pages after LoadOlderAsync leaves its
            // status message in place.
            if (reset)
            {
                OlderText = syncState is { HistoryComplete: true } && Messages.Count > 0
                    ? "To wszystkie wiadomości z tego folderu."
                    : string.Empty;
            }

            EmptyText = Messages.Count == 0
                ? "Ten folder jest pusty. Użyj „Odśwież”, aby pobrać wiadomości."
                : string.Empty;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// The token is not used, so a page load cannot be cancelled.
    /// </summary>
    private async Task LoadMoreAsync(CancellationToken ct)
    {
        await LoadMessagesAsync(reset: false);
    }

    private async Task LoadOlderAsync(CancellationToken ct)
    {
        if (SelectedFolder?.Folder is not { } folder)
        {
            return;
        }

        // Clearing the flag first disables the command so a second fetch cannot start while this
        // one runs.
        CanLoadOlder = false;
        IsSyncing = true;
        OlderText = "Wczytywanie starszych wiadomości…";
        try
        {
            // Set once the result arrives, so late progress reports cannot overwrite the final
            // message while IsSyncing is still true.
            var done = false;
            var progress = new Progress<int>(n =>
            {
                // Reports posted to the UI thread after the outcome below is written are dropped.
                if (IsSyncing && !done)
                {
                    OlderText = $"Wczytano {n} starszych wiadomości…";
                }
            });

            var result = await _core.Sync.LoadOlderAsync(folder.Id, OlderBatch, progress, ct);
            done = true;
            OlderText = result.NeedsRefresh
                ? "Najpierw użyj „Odśwież” — folder wymaga ponownego pobrania."
                : result.HistoryComplete
                    ? $"Wczytano {result.Loaded} starszych wiadomości. To wszystkie wiadomości z tego folderu."
                    : $"Wczytano {result.Loaded} starszych wiadomości.";

            // Odśwież liczniki folderów, a jeśli ten folder pozostał wybrany, pokaż poszerzoną listę.
            var target = _loaded + result.Loaded;
            // keepMessages keeps the appended list instead of resetting to the first page. If the
            // folder vanished, the reload empties the list instead.
            await ReloadFoldersAsync(selectInbox: false, keepFolderId: folder.Id, keepMessages: true);
            // The reload above may have dropped this folder. reset: false appends from the current
            // _loaded offset, so only newly stored messages are added, page by page up to the batch.
            if (SelectedFolder?.Folder?.Id == folder.Id)
            {
                // For example, with 300 shown and 150 older stored, the target is 450. Pages are
                // fetched from offset 300 and stop at 450 or at a short page.
                do
                {
                    await LoadMessagesAsync(reset: false);
                }
                while (CanLoadMore && _loaded < target);
            }
        }
        catch (OperationCanceledException)
        {
            OlderText = "Wczytywanie przerwane. To, co już wczytano, zostaje.";
        }
        catch (DomainException ex)
        {
            OlderText = "Nie udało się wczytać starszych wiadomości.";
            _host.Notify(ErrorTranslator.ToMessage(ex), BannerKind.Error);
        }
        finally
        {
            IsSyncing = false;
            // Re-reads the server history state whatever the outcome. Older loading is offered
            // only if this folder is still selected and no local pages remain.
            var state = await _core.Sync.GetHistoryAsync(folder.Id);
            CanLoadOlder = !CanLoadMore && state is { CanLoadOlder: true } && SelectedFolder?.Folder?.Id == folder.Id;
        }
    }

    private async Task SearchDebouncedAsync(string? text)
    {
        _searchCts?.Cancel();
        _searchCts = new CancellationTokenSource();
        var token = _searchCts.Token;

        try
        {
            // Only text left unchanged for 250 ms is searched, because each newer keystroke
            // cancels this delay.
            await Task.Delay(250, token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Empty or blank text restores the folder's normal first page.
        if (string.IsNullOrWhiteSpace(text))
        {
            await LoadMessagesAsync(reset: true);
            return;
        }

        IsLoading = true;
        try
        {
            var accountId = SelectedFolder?.AccountId;
            // Scoped to the selected folder's account, or null when nothing is selected, and
            // limited to OlderBatch results.
            var found = await _core.Mailbox.SearchAsync(accountId, text, take: OlderBatch, token);
            // A newer search or a folder change arriving during the query discards these results.
            if (token.IsCancellationRequested)
            {
                return;
            }

            Messages.Clear();
            var now = _core.Clock.GetUtcNow();
            foreach (var message in found)
            {
                Messages.Add(new MessageItemViewModel(message, now));
            }

            // Search results are one unpaged list, so both paging commands are turned off.
            CanLoadMore = false;
            CanLoadOlder = false;
            EmptyText = Messages.Count == 0
                ? "Brak wyników wyszukiwania w wiadomościach wczytanych na ten komputer."
                : string.Empty;
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task LoadDetailAsync(MessageItemViewModel? item)
    {
        _detailCts?.Cancel();
        _detailCts = new CancellationTokenSource();
        var token = _detailCts.Token;

        // Cancelling before this null check also stops any pending load when the selection is
        // cleared.
        if (item is null)
        {
            Detail = null;
            return;
        }

        var detail = await _core.Mailbox.GetDetailAsync(item.Id, token);
        if (token.IsCancellationRequested)
        {
            return;
        }

        // The existing detail view model is reused and only reloaded, so the pane keeps the same
        // object.
        var view = Detail ?? new MessageDetailViewModel(_core, _host);
        await view.LoadAsync(detail);
        Detail = view;
    }

    /// <summary>
    /// Wraps fire-and-forget work started from setters. Cancellation is silent, DomainException
    /// gets its translated message, and anything else gets a generic error banner, so no exception
    /// escapes a discarded task.
    /// </summary>
    private async Task SafeAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (OperationCanceledException)
        {
            // Cancelled by newer interaction.
        }
        catch (DomainException ex)
        {
            _host.Notify(ErrorTranslator.ToMessage(ex), BannerKind.Error);
        }
        catch (Exception ex)
        {
            _host.Notify(ErrorTranslator.UnexpectedMessage(ex), BannerKind.Error);
        }
    }
}
