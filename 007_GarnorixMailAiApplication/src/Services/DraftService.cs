/*
 * Manages reply drafts tied to stored messages. Each operation loads or creates a DraftReply,
 * applies one domain transition (edit, approve, send or discard) using the injected clock, and
 * saves the resulting value to the draft store. Sending passes through gates in a fixed order:
 * explicit user consent, Approved status, no placeholder markers, and then the original message
 * and its mailbox account must exist before the mail adapter is called. A send failure raised as a
 * DomainException is logged as a warning and rethrown, and the draft is not saved in that case.
 */
using Garnorix.MailAi.Diagnostics;
using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Mail;
using Garnorix.MailAi.Storage;

namespace Garnorix.MailAi.Application.Services;

/// <summary>
/// Draft lifecycle: manual and AI drafts, editing, approval, and sending.
/// The send path never happens here without <c>userConfirmedSend</c>
/// (no auto-send in any form).
/// </summary>
public sealed class DraftService
{
    public DraftService(
        LocalStore store,
        IMailAdapterFactory mail,
        TimeProvider clock,
        Diagnostics.IDiagnosticSink diagnostics)
    {
        Store = store;
        Mail = mail;
        Clock = clock;
        Diagnostics = diagnostics;
    }

    private LocalStore Store { get; }
    private IMailAdapterFactory Mail { get; }
    private TimeProvider Clock { get; }
    private Diagnostics.IDiagnosticSink Diagnostics { get; }

    /// <summary>
    /// Returns null when the message has no active draft; the store decides which draft counts as
    /// active.
    /// </summary>
    public Task<DraftReply?> GetActiveAsync(Guid messageId, CancellationToken cancellationToken = default) =>
        Store.Drafts.GetActiveForMessageAsync(messageId, cancellationToken);

    /// <summary>Bracketed placeholders the AI is told to use when facts are missing.</summary>
    private static readonly string[] PlaceholderMarkers = ["[UZUPEŁNIJ", "[FILL IN"];

    /// <summary>True when the content still holds a placeholder to fill in (checked before approving and sending).</summary>
    public static bool HasUnfilledPlaceholders(string content) =>
        PlaceholderMarkers.Any(m => content.Contains(m, StringComparison.OrdinalIgnoreCase));

    public async Task<DraftReply> CreateManualAsync(
        Guid messageId, string text = "", CancellationToken cancellationToken = default)
    {
        // The lookup only proves the message exists and its value is discarded, so creating a
        // draft for an unknown message id fails with NOT_FOUND.
        _ = await Store.Messages.GetAsync(messageId, cancellationToken).ConfigureAwait(false)
            ?? throw new DomainException("NOT_FOUND", "The message does not exist.");
        // Manual drafts are always authored as DraftAuthor.User, and the text defaults to empty.
        var draft = DraftReply.Create(messageId, text, DraftAuthor.User, Clock);
        await Store.Drafts.SaveAsync(draft, cancellationToken).ConfigureAwait(false);
        return draft;
    }

    public async Task<DraftReply> SaveEditAsync(
        Guid draftId, string text, CancellationToken cancellationToken = default)
    {
        var draft = await RequireAsync(draftId, cancellationToken).ConfigureAwait(false);
        // The value returned by Edit is what gets saved and returned; the loaded draft itself is
        // not saved again.
        var edited = draft.Edit(text, Clock);
        await Store.Drafts.SaveAsync(edited, cancellationToken).ConfigureAwait(false);
        return edited;
    }

    public async Task<DraftReply> ApproveAsync(
        Guid draftId, bool confirmedByUser, CancellationToken cancellationToken = default)
    {
        var draft = await RequireAsync(draftId, cancellationToken).ConfigureAwait(false);
        // The check runs before Approve, so a draft containing "[FILL IN: date]" or "[fill in"
        // never reaches Approved, because matching ignores case.
        if (HasUnfilledPlaceholders(draft.Content))
        {
            throw DomainException.Validation(
                "content", "The draft still contains placeholders to fill in ([UZUPEŁNIJ: ...]).");
        }

        // confirmedByUser is passed through unchanged; what Approve does with it is decided by
        // DraftReply.
        var approved = draft.Approve(confirmedByUser, Clock);
        await Store.Drafts.SaveAsync(approved, cancellationToken).ConfigureAwait(false);
        return approved;
    }

    /// <summary>
    /// Sends an approved draft. <paramref name="userConfirmedSend"/> must come from an explicit
    /// action in the UI — this method refuses without it (no silent/auto path).
    /// </summary>
    public async Task<DraftReply> SendAsync(
        Guid draftId, bool userConfirmedSend, CancellationToken cancellationToken = default)
    {
        // Consent is checked before any store access, so a false flag fails with CONSENT_REQUIRED
        // even for a draft id that does not exist.
        if (!userConfirmedSend)
        {
            throw new DomainException(
                "CONSENT_REQUIRED",
                "A message is only sent after the user explicitly confirmed sending.");
        }

        var draft = await RequireAsync(draftId, cancellationToken).ConfigureAwait(false);
        if (draft.Status != DraftStatus.Approved)
        {
            throw new DomainException("CONFLICT", "Approve the draft before sending it.");
        }

        // The placeholder check runs again at send time as a separate gate from the approval
        // check.
        if (HasUnfilledPlaceholders(draft.Content))
        {
            throw DomainException.Validation(
                "content", "The draft still contains placeholders to fill in.");
        }

        var message = await Store.Messages.GetAsync(draft.MessageId, cancellationToken).ConfigureAwait(false)
            ?? throw new DomainException("NOT_FOUND", "The original message does not exist.");
        var account = await Store.Accounts.GetAsync(message.LocalAccountId, cancellationToken).ConfigureAwait(false)
            ?? throw new DomainException("NOT_FOUND", "The mailbox does not exist.");

        // The reply goes only to the original sender, as a plain-text body with "Re: " prefixed to
        // the normalized original subject.
        var outgoing = new OutgoingMessage
        {
            To = new[] { message.FromEmail },
            Subject = "Re: " + Domain.Mail.MailThread.NormalizeSubject(message.Subject),
            PlainTextBody = draft.Content,
            InReplyToThreadId = message.ThreadId,
        };

        try
        {
            await Mail.CreateSender(account).SendAsync(outgoing, cancellationToken).ConfigureAwait(false);
        }
        catch (DomainException ex)
        {
            // CancellationToken.None lets the warning be written even if the caller's token is
            // already cancelled; only the error code is logged, and exceptions of other types
            // propagate with no log entry.
            await Diagnostics.WarningAsync("mail", "SEND_FAILED", ex.Code, Clock, CancellationToken.None).ConfigureAwait(false);
            throw;
        }

        // The draft is marked Sent only after the adapter returns; saving with
        // CancellationToken.None keeps a late cancellation from leaving a sent mail recorded as
        // unsent.
        var sent = draft.MarkSent(Clock);
        await Store.Drafts.SaveAsync(sent, CancellationToken.None).ConfigureAwait(false);
        await Diagnostics.InfoAsync("mail", "DRAFT_SENT", "A reply was sent after explicit user approval.", Clock, CancellationToken.None).ConfigureAwait(false);
        return sent;
    }

    public async Task<DraftReply> DiscardAsync(
        Guid draftId, CancellationToken cancellationToken = default)
    {
        var draft = await RequireAsync(draftId, cancellationToken).ConfigureAwait(false);
        var discarded = draft.Discard(Clock);
        await Store.Drafts.SaveAsync(discarded, cancellationToken).ConfigureAwait(false);
        return discarded;
    }

    /// <summary>
    /// Throws NOT_FOUND for an unknown id, so every caller works with a non-null draft.
    /// </summary>
    private async Task<DraftReply> RequireAsync(Guid draftId, CancellationToken ct) =>
        await Store.Drafts.GetAsync(draftId, ct).ConfigureAwait(false)
            ?? throw new DomainException("NOT_FOUND", "The draft does not exist.");
}
