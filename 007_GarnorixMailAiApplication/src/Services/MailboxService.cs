/*
 * Serves mailbox reads from the local store and supplies message bodies, taken from the body cache
 * when one exists and otherwise fetched from the account's mail provider. GetDetailAsync and
 * GetThreadTextsAsync both get bodies through GetBodyAsync, so the cache lookup, the write-back
 * rule and the error mapping sit in one place. A fetched body is written back only when the
 * privacy settings allow body caching and the message's cache policy is Auto. A DomainException
 * from the fetch becomes an Unavailable result carrying its error code, while a missing message or
 * folder record in the detail and thread paths throws instead.
 */
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Mail;
using Garnorix.MailAi.Mail;
using Garnorix.MailAi.Storage;
using Garnorix.MailAi.Storage.Repositories;

namespace Garnorix.MailAi.Application.Services;

/// <summary>Read-only mailbox queries plus on-demand body retrieval.</summary>
public sealed class MailboxService
{
    private readonly LocalStore store;
    private readonly IMailAdapterFactory factory;
    private readonly TimeProvider clock;

    public MailboxService(LocalStore store, IMailAdapterFactory mail, TimeProvider clock)
    {
        this.store = store;
        this.factory = mail;
        this.clock = clock;
    }

    public Task<IReadOnlyList<FolderWithCount>> ListFoldersAsync(
        Guid accountId,
        CancellationToken cancellationToken = default) =>
        store.Folders.ListWithCountsAsync(accountId, cancellationToken);

    public Task<IReadOnlyList<MailMessage>> ListMessagesAsync(
        Guid folderId,
        int skip = 0,
        int take = 100,
        CancellationToken cancellationToken = default) =>
        store.Messages.ListByFolderAsync(folderId, skip, take, cancellationToken);

    public Task<IReadOnlyList<MailMessage>> SearchAsync(
        Guid? accountId,
        string query,
        int take = 100,
        CancellationToken cancellationToken = default) =>
        store.Messages.SearchAsync(accountId, query, take, cancellationToken);

    public async Task<MessageDetail> GetDetailAsync(Guid messageId, CancellationToken cancellationToken = default)
    {
        // A missing message throws a NOT_FOUND DomainException rather than returning null, and the
        // same holds for its folder.
        MailMessage message = await store.Messages.GetAsync(messageId, cancellationToken).ConfigureAwait(false)
            ?? throw new DomainException("NOT_FOUND", "The message does not exist.");
        MailFolder folder = await store.Folders.GetAsync(message.FolderId, cancellationToken).ConfigureAwait(false)
            ?? throw new DomainException("NOT_FOUND", "The folder does not exist.");
        MessageBodyResult body = await GetBodyAsync(message, folder, cancellationToken).ConfigureAwait(false);

        IReadOnlyList<Domain.Ai.AiArtifact> artifactList =
            await store.Artifacts.ListForMessageAsync(messageId, cancellationToken).ConfigureAwait(false);
        // Keeps one artifact per type, the newest by CreatedAt. For example, two summary artifacts
        // created at 10:00 and 11:00 leave only the 11:00 one. Grouping first means duplicate
        // types cannot make ToDictionary throw.
        Dictionary<Domain.Ai.AiArtifactType, Domain.Ai.AiArtifact> artifacts = artifactList
            .GroupBy(a => a.ArtifactType)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(a => a.CreatedAt).First());

        Domain.Ai.DraftReply? draft = await store.Drafts.GetActiveForMessageAsync(messageId, cancellationToken).ConfigureAwait(false);
        IReadOnlyList<MailMessage> thread = await store.Messages
            .ListByThreadAsync(message.LocalAccountId, message.EffectiveThreadKey, cancellationToken).ConfigureAwait(false);

        return new MessageDetail
        {
            Message = message,
            Folder = folder,
            Body = body,
            Artifacts = artifacts,
            Draft = draft,
            Thread = thread,
        };
    }

    /// <summary>Returns the cached body or fetches it from the server on demand.</summary>
    public async Task<MessageBodyResult> GetBodyAsync(
        MailMessage message,
        MailFolder folder,
        CancellationToken cancellationToken = default)
    {
        MailMessageBody? cached = await store.Bodies.GetAsync(message.Id, cancellationToken).ConfigureAwait(false);
        // On a cache hit the account is never looked up and the server is not contacted.
        if (cached is not null)
        {
            return new MessageBodyResult(cached.PlainText, BodySource.Cache, null);
        }

        MailAccount? account = await store.Accounts.GetAsync(message.LocalAccountId, cancellationToken).ConfigureAwait(false);
        // A missing account is reported as an Unavailable result with the NOT_FOUND code, not
        // thrown as in GetDetailAsync.
        if (account is null)
        {
            return new MessageBodyResult(null, BodySource.Unavailable, "NOT_FOUND");
        }

        try
        {
            IMailProvider provider = factory.CreateProvider(account);
            ProviderMessageBody fetched = await provider
                .GetBodyAsync(folder.ProviderFolderId, message.ProviderMessageId, cancellationToken)
                .ConfigureAwait(false);

            Domain.Settings.PrivacySettings privacy = await store.Settings.GetPrivacyAsync(cancellationToken).ConfigureAwait(false);
            // Both conditions must hold. If caching is on but the message's policy is not Auto,
            // the body is still returned but not saved, so the next call fetches it from the
            // server again.
            if (privacy.CacheMessageBodies && message.BodyCachePolicy == BodyCachePolicy.Auto)
            {
                await store.Bodies.SaveAsync(new MailMessageBody
                {
                    MessageId = message.Id,
                    PlainText = fetched.PlainText,
                    FetchedAt = clock.GetUtcNow(),
                }, cancellationToken).ConfigureAwait(false);
            }

            return new MessageBodyResult(fetched.PlainText, BodySource.Server, null);
        }
        catch (DomainException ex)
        {
            // Only DomainException is turned into a result; any other exception type reaches the
            // caller.
            return new MessageBodyResult(null, BodySource.Unavailable, ex.Code);
        }
    }

    /// <summary>
    /// Plain text for every message of the anchor's conversation,
    /// oldest first, for thread-level analysis. Bodies that are not cached are
    /// fetched on demand; at most <paramref name="maxFetches"/> are fetched per
    /// call so a long conversation cannot flood the server, and messages beyond
    /// that fall back to their local snippet.
    /// </summary>
    public async Task<IReadOnlyList<(MailMessage Message, string Text)>> GetThreadTextsAsync(
        MailMessage anchor,
        int maxFetches,
        CancellationToken cancellationToken = default)
    {
        MailFolder folder = await store.Folders.GetAsync(anchor.FolderId, cancellationToken).ConfigureAwait(false)
            ?? throw new DomainException("NOT_FOUND", "The folder does not exist.");
        IReadOnlyList<MailMessage> thread = await store.Messages
            .ListByThreadAsync(anchor.LocalAccountId, anchor.EffectiveThreadKey, cancellationToken)
            .ConfigureAwait(false);

        List<(MailMessage, string)> result = [];
        int fetches = 0;
        // Walks newest first so the fetch budget goes to the most recent messages. For example,
        // with five uncached messages and maxFetches 2, the two newest get full text and the three
        // oldest get their snippet.
        foreach (MailMessage message in thread.OrderByDescending(m => m.ReceivedAt))
        {
            // Reuses the anchor's folder when the message lives there, and falls back to it when
            // the message's own folder record is missing.
            MailFolder messageFolder = message.FolderId == folder.Id
                ? folder
                : await store.Folders.GetAsync(message.FolderId, cancellationToken).ConfigureAwait(false) ?? folder;

            string text;
            // A maxFetches of zero or below sends every message straight to its snippet, cached or
            // not.
            if (fetches < maxFetches)
            {
                MessageBodyResult body = await GetBodyAsync(message, messageFolder, cancellationToken).ConfigureAwait(false);
                // Only server fetches use up the budget; cache hits and Unavailable results are
                // free, so a fully cached thread gets full text for every message whatever
                // maxFetches is.
                if (body.Source == BodySource.Server)
                {
                    fetches++;
                }

                // An Unavailable body has null text, so the local snippet is used instead.
                text = body.Text ?? message.Snippet;
            }
            else
            {
                text = message.Snippet;
            }

            result.Add((message, text));
        }

        // Restores the oldest-first order promised to callers after the newest-first walk.
        result.Reverse();
        return result;
    }
}
