using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Mail;
using Garnorix.MailAi.Mail;
using Garnorix.MailAi.Storage;
using Garnorix.MailAi.Storage.Repositories;

namespace Garnorix.MailAi.Application.Services;

/// <summary>
/// <para>
/// ENGLISH: Read-side mailbox operations. The local cache is the source of truth
/// for lists; the message body is taken from the cache when present and otherwise
/// retrieved from the server.
/// </para>
/// <para>
/// POLSKI: Odczyt skrzynki. Cache jest źródłem prawdy dla list; treść wiadomości
/// bierzemy z cache, a gdy go nie ma — z serwera.
/// </para>
/// </summary>
public sealed class MailboxService
{
    private readonly LocalStore _store;
    private readonly IMailAdapterFactory _mail;
    private readonly TimeProvider _clock;

    public MailboxService(LocalStore store, IMailAdapterFactory mail, TimeProvider clock)
    {
        _store = store;
        _mail = mail;
        _clock = clock;
    }

    public Task<IReadOnlyList<FolderWithCount>> ListFoldersAsync(
        Guid accountId,
        CancellationToken cancellationToken = default) =>
        _store.Folders.ListWithCountsAsync(accountId, cancellationToken);

    public Task<IReadOnlyList<MailMessage>> ListMessagesAsync(
        Guid folderId,
        int skip = 0,
        int take = 100,
        CancellationToken cancellationToken = default) =>
        _store.Messages.ListByFolderAsync(folderId, skip, take, cancellationToken);

    public Task<IReadOnlyList<MailMessage>> SearchAsync(
        Guid? accountId,
        string query,
        int take = 100,
        CancellationToken cancellationToken = default) =>
        _store.Messages.SearchAsync(accountId, query, take, cancellationToken);

    /// <summary>
    /// ENGLISH: Full detail for the detail view: the message, its folder, the body, all artifacts
    /// and the active draft.
    /// POLSKI: Pełne dane do widoku szczegółu: wiadomość, jej folder, treść, wszystkie artefakty
    /// i aktywny szkic.
    /// </summary>
    public async Task<MessageDetail> GetDetailAsync(Guid messageId, CancellationToken cancellationToken = default)
    {
        // Missing message or folder throws NOT_FOUND, unlike body lookup failures, which come back
        // inside the result instead of throwing.
        var message = await _store.Messages.GetAsync(messageId, cancellationToken).ConfigureAwait(false)
                      ?? throw new DomainException("NOT_FOUND", "The message does not exist.");

        var folder = await _store.Folders.GetAsync(message.FolderId, cancellationToken).ConfigureAwait(false)
                     ?? throw new DomainException("NOT_FOUND", "The folder does not exist.");

        var body = await GetBodyAsync(message, folder, cancellationToken).ConfigureAwait(false);
        var artifacts = await _store.Artifacts.ListForMessageAsync(messageId, cancellationToken).ConfigureAwait(false);
        // Keeps one artifact per type, the newest by CreatedAt; older ones of the same type are
        // dropped from the map. Two artifacts of one type created at 10:00 and 10:05 leave only
        // the 10:05 one.
        var artifactMap = artifacts
            .GroupBy(a => a.ArtifactType)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(a => a.CreatedAt).First());

        var draft = await _store.Drafts.GetActiveForMessageAsync(messageId, cancellationToken).ConfigureAwait(false);

        // Thread: cached messages from the same account sharing the EffectiveThreadKey.
        var thread = await _store.Messages.ListByThreadAsync(
            message.LocalAccountId, message.EffectiveThreadKey, cancellationToken).ConfigureAwait(false);

        return new MessageDetail
        {
            Message = message,
            Folder = folder,
            Body = body,
            Artifacts = artifactMap,
            Draft = draft,
            Thread = thread,
        };
    }

    /// <summary>
    /// ENGLISH: Returns the body for a message: from the cache, or - on a cache miss - by fetching
    /// it from the server and caching it when allowed.
    /// POLSKI: Zwraca treść dla wiadomości: z cache'u, a przy cache-miss — pobiera z serwera
    /// i jeśli dozwolone, zapisuje do cache'u.
    /// </summary>
    public async Task<MessageBodyResult> GetBodyAsync(
        MailMessage message, MailFolder folder, CancellationToken cancellationToken = default)
    {
        // A cached body is returned without checking its age or the current privacy settings, so
        // it wins even after caching is turned off until the cache is cleared.
        var cached = await _store.Bodies.GetAsync(message.Id, cancellationToken).ConfigureAwait(false);
        if (cached is not null)
        {
            return new MessageBodyResult(cached.PlainText, BodySource.Cache, null);
        }

        // A missing account is reported as Unavailable with NOT_FOUND rather than thrown, so the
        // detail view still renders.
        var account = await _store.Accounts.GetAsync(message.LocalAccountId, cancellationToken).ConfigureAwait(false);
        if (account is null)
        {
            return new MessageBodyResult(null, BodySource.Unavailable, "NOT_FOUND");
        }

        try
        {
            var provider = _mail.CreateProvider(account);
            var fetched = await provider
                .GetBodyAsync(folder.ProviderFolderId, message.ProviderMessageId, cancellationToken)
                .ConfigureAwait(false);

            // Privacy is read after the fetch, so a successful server read is cached only when
            // both the global setting and the message's own policy allow it.
            var privacy = await _store.Settings.GetPrivacyAsync(cancellationToken).ConfigureAwait(false);
            if (privacy.CacheMessageBodies && message.BodyCachePolicy == BodyCachePolicy.CachePerPrivacy)
            {
                await _store.Bodies.SaveAsync(new MailMessageBody
                {
                    MessageId = message.Id,
                    PlainText = fetched.PlainText,
                    FetchedAt = _clock.GetUtcNow(),
                }, cancellationToken).ConfigureAwait(false);
            }

            return new MessageBodyResult(fetched.PlainText, BodySource.Server, null);
        }
        catch (DomainException ex)
        {
            // Only DomainException is turned into Unavailable with its code; any other exception
            // from the provider or the store propagates to the caller.
            return new MessageBodyResult(null, BodySource.Unavailable, ex.Code);
        }
    }

    /// <summary>
    /// ENGLISH: Collects the thread for analysis: oldest first (the conversation order), each
    /// paired with its best text. Bodies are taken from the cache first; server fetches are
    /// bounded by <paramref name="maxFetches"/> per analysis, after which the snippet is used.
    /// POLSKI: Zbiera wątek do analizy: od najstarszej (kolejność rozmowy), z najlepszym tekstem.
    /// Treść najpierw z cache'u; pobrania z serwera są ograniczone przez
    /// <paramref name="maxFetches"/> na analizę, potem używany jest fragment.
    /// </summary>
    public async Task<IReadOnlyList<(MailMessage Message, string Text)>> GetThreadTextsAsync(
        MailMessage anchor, int maxFetches, CancellationToken cancellationToken = default)
    {
        var folder = await _store.Folders.GetAsync(anchor.FolderId, cancellationToken).ConfigureAwait(false)
                     ?? throw new DomainException("NOT_FOUND", "The folder does not exist.");

        var thread = await _store.Messages.ListByThreadAsync(
            anchor.LocalAccountId, anchor.EffectiveThreadKey, cancellationToken).ConfigureAwait(false);

        // Walk newest first so the fetch budget goes to recent messages; reversed at the end.
        var ordered = thread.OrderByDescending(m => m.ReceivedAt).ToArray();
        // Texts are collected newest first here and reversed before returning, giving oldest first
        // to the caller.
        var result = new List<(MailMessage, string)>();
        var fetches = 0;

        foreach (var message in ordered)
        {
            // The anchor's folder is already in hand; only fetch the folder of other messages.
            var messageFolder = message.FolderId == folder.Id
                ? folder
                : await _store.Folders.GetAsync(message.FolderId, cancellationToken).ConfigureAwait(false) ?? folder;

            string text;
            // Once the budget is spent, even cached bodies are skipped and the snippet is used. A
            // server fetch counts against the budget, a cache hit does not. With maxFetches 2 and
            // five uncached messages, the two newest get full bodies and the other three get
            // snippets. A maxFetches of zero or less yields snippets only.
            if (fetches < maxFetches)
            {
                var body = await GetBodyAsync(message, messageFolder, cancellationToken).ConfigureAwait(false);
                if (body.Source == BodySource.Server) fetches++;
                // An unavailable body falls back to the snippet so every thread member still has
                // text.
                text = body.Text ?? message.Snippet;
            }
            else
            {
                text = message.Snippet;
            }
            result.Add((message, text));
        }

        result.Reverse();
        return result;
    }
}
