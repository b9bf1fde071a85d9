/*
 * Manages reply drafts for stored messages: creating manual drafts, saving edits, approving,
 * sending and discarding. Every method that changes a draft loads it through RequireAsync and asks
 * the draft for its next state using the shared clock. It then saves that result in the draft
 * store and returns it. The calls must come in order: create or edit, then approve, then send.
 * SendAsync refuses any draft whose status is not Approved, and both it and ApproveAsync refuse
 * content that still holds a placeholder marker. A successful send writes a plain-text reply to
 * the original sender and records the send both on the draft and in diagnostics.
 */
using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Mail;
using Garnorix.MailAi.Diagnostics;
using Garnorix.MailAi.Mail;
using Garnorix.MailAi.Storage;

namespace Garnorix.MailAi.Application.Services;

/// <summary>
/// Reply drafts: manual creation, editing and the approve/send workflow.
/// </summary>
public sealed class DraftService
{
    // Indicators left behind by the model that the text was never filled in.
    private static readonly string[] PlaceholderMarkers = { "[UZUPEŁNIJ", "[FILL IN" };

    private LocalStore store;
    private IMailAdapterFactory mail;
    private System.TimeProvider clock;
    private IDiagnosticSink diagnostics;

    public DraftService(LocalStore store, IMailAdapterFactory mail, System.TimeProvider clock, IDiagnosticSink diagnostics)
    {
        this.store = store;
        this.mail = mail;
        this.clock = clock;
        this.diagnostics = diagnostics;
    }

    /// <summary>The single active draft for a message.</summary>
    public Task<DraftReply?> GetActiveAsync(Guid messageId, CancellationToken cancellationToken = default)
    {
        return store.Drafts.GetActiveForMessageAsync(messageId, cancellationToken);
    }

    /// <summary>True while the text still contains an unfilled placeholder.</summary>
    public static bool HasUnfilledPlaceholders(string content)
    {
        // Ordinal, case-insensitive substring test against each marker, so "Dear [fill in: name]"
        // counts as unfilled, while text containing neither marker passes.
        return PlaceholderMarkers.Any(m => content.Contains(m, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>An empty/manual draft for composing a reply by hand.</summary>
    public async Task<DraftReply> CreateManualAsync(Guid messageId, string text = "", CancellationToken cancellationToken = default)
    {
        var message = await store.Messages.GetAsync(messageId, cancellationToken).ConfigureAwait(false);
        // The message must exist before a draft is attached to it; a missing id fails with
        // NOT_FOUND and nothing is saved.
        if (message is null)
        {
            throw new DomainException("NOT_FOUND", "The message does not exist.");
        }

        // The author is recorded as the user.
        var draft = DraftReply.Create(messageId, text, DraftAuthor.User, clock);
        await store.Drafts.SaveAsync(draft, cancellationToken).ConfigureAwait(false);
        return draft;
    }

    public async Task<DraftReply> SaveEditAsync(Guid draftId, string text, CancellationToken cancellationToken = default)
    {
        var draft = await RequireAsync(draftId, cancellationToken).ConfigureAwait(false);
        // Edit yields the updated draft stamped by the clock; that returned value, not the loaded
        // one, is what gets saved and returned.
        var edited = draft.Edit(text, clock);
        await store.Drafts.SaveAsync(edited, cancellationToken).ConfigureAwait(false);
        return edited;
    }

    /// <summary>Marks the draft approved. Refuses while placeholders remain.</summary>
    public async Task<DraftReply> ApproveAsync(Guid draftId, bool confirmedByUser, CancellationToken cancellationToken = default)
    {
        var draft = await RequireAsync(draftId, cancellationToken).ConfigureAwait(false);
        // Approval is blocked while any marker remains, so this method cannot move a draft with
        // unfilled text to Approved.
        if (HasUnfilledPlaceholders(draft.Content))
        {
            throw DomainException.Validation("content", "The draft still contains placeholders to fill in ([UZUPEŁNIJ: ...]).");
        }

        // The confirmedByUser flag is not checked here; it is passed straight to Approve.
        var approved = draft.Approve(confirmedByUser, clock);
        await store.Drafts.SaveAsync(approved, cancellationToken).ConfigureAwait(false);
        return approved;
    }

    /// <summary>
    /// Sends an approved draft. Requires explicit user consent.
    /// </summary>
    public async Task<DraftReply> SendAsync(Guid draftId, bool userConfirmedSend, CancellationToken cancellationToken = default)
    {
        // Consent is checked before any store access, so an unconfirmed call fails with
        // CONSENT_REQUIRED even for a draft id that does not exist.
        if (!userConfirmedSend)
        {
            throw new DomainException("CONSENT_REQUIRED", "A message is only sent after the user explicitly confirmed sending.");
        }

        var draft = await RequireAsync(draftId, cancellationToken).ConfigureAwait(false);
        // Only an Approved draft may be sent; any other status fails with CONFLICT before anything
        // is built.
        if (draft.Status != DraftStatus.Approved)
        {
            throw new DomainException("CONFLICT", "Approve the draft before sending it.");
        }

        // Placeholders are checked again on the content read now, because that exact text becomes
        // the mail body.
        if (HasUnfilledPlaceholders(draft.Content))
        {
            throw DomainException.Validation("content", "The draft still contains placeholders to fill in.");
        }

        // The reply is built from the original message and the mailbox that received it, and each
        // of them must still exist.
        var message = await store.Messages.GetAsync(draft.MessageId, cancellationToken).ConfigureAwait(false)
                      ?? throw new DomainException("NOT_FOUND", "The original message does not exist.");
        var account = await store.Accounts.GetAsync(message.LocalAccountId, cancellationToken).ConfigureAwait(false)
                      ?? throw new DomainException("NOT_FOUND", "The mailbox does not exist.");

        // The reply goes only to the original sender, with "Re: " before the normalized subject
        // and the thread id kept so it joins the same thread.
        var outgoing = new OutgoingMessage
        {
            To = new[] { message.FromEmail },
            Subject = "Re: " + MailThread.NormalizeSubject(message.Subject),
            PlainTextBody = draft.Content,
            InReplyToThreadId = message.ThreadId,
        };

        // Only a DomainException is logged, as a SEND_FAILED warning with its code, before it is
        // rethrown. On any failure MarkSent below is skipped, so the draft stays Approved.
        try
        {
            var sender = mail.CreateSender(account);
            await sender.SendAsync(outgoing, cancellationToken).ConfigureAwait(false);
        }
        catch (DomainException ex)
        {
            await diagnostics.WarningAsync("mail", "SEND_FAILED", ex.Code, clock).ConfigureAwait(false);
            throw;
        }

        var sent = draft.MarkSent(clock);
        // CancellationToken.None is used because the mail has already gone out; a cancellation at
        // this point must not stop the draft from being recorded as sent.
        await store.Drafts.SaveAsync(sent, CancellationToken.None).ConfigureAwait(false);
        await diagnostics.InfoAsync("mail", "DRAFT_SENT", "A reply was sent after explicit user approval.", clock).ConfigureAwait(false);
        return sent;
    }

    public async Task<DraftReply> DiscardAsync(Guid draftId, CancellationToken cancellationToken = default)
    {
        var draft = await RequireAsync(draftId, cancellationToken).ConfigureAwait(false);
        // Discard is called whatever the draft's current status; its result is saved and returned.
        var discarded = draft.Discard(clock);
        await store.Drafts.SaveAsync(discarded, cancellationToken).ConfigureAwait(false);
        return discarded;
    }

    private async Task<DraftReply> RequireAsync(Guid draftId, CancellationToken ct)
    {
        // Shared lookup for every draft operation; a missing id becomes a NOT_FOUND
        // DomainException instead of null.
        return await store.Drafts.GetAsync(draftId, ct).ConfigureAwait(false)
               ?? throw new DomainException("NOT_FOUND", "The draft does not exist.");
    }
}
