/*
 * Serves the seeded mailbox as an offline mail provider, where the account's local part chooses
 * both a failure mode and the seed set to serve. Every public method first honours cancellation,
 * then runs SimulateFailure, and only then reads data, so the fail-* accounts never reach the
 * seeds. MessagesOf rebuilds the selected folder's messages on each call, sorted newest first.
 * Both the paged listing and the id listing read from it, so paging cursors are plain offsets into
 * that ordering. The only mutable state is the flaky-call counter, which all methods of one
 * instance share.
 */
using System.Globalization;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Mail;

namespace Garnorix.MailAi.Mail.Mock;

/// <summary>
/// An offline <see cref="IMailProvider"/> backed by seeded data. The account's mailbox
/// (local part of its address) decides what it does:
/// <list type="bullet">
/// <item><c>fail-auth</c> / <c>fail-unavailable</c> / <c>fail-timeout</c> / <c>fail-rejected</c> — throw a DomainException</item>
/// <item><c>flaky</c> — the first call fails transiently, then calls succeed</item>
/// <item><c>empty</c> — no mail at all</item>
/// <item><c>big</c> — 650 messages with paging</item>
/// <item>anything else — the standard 19-message set</item>
/// </list>
/// </summary>
public sealed class MockMailProvider(MailAccount account) : IMailProvider
{
    /// <summary>
    /// Counts calls for flaky accounts only. It is never reset, so each provider instance fails
    /// once. Interlocked ensures that when several first calls run at the same time, only one of
    /// them sees 1.
    /// </summary>
    private int _flakyCalls;

    public Task TestConnectionAsync(CancellationToken cancellationToken = default)
    {
        // Checked before SimulateFailure, so a call that is already cancelled does not use up the
        // single flaky failure.
        cancellationToken.ThrowIfCancellationRequested();
        SimulateFailure("test the connection");

        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<ProviderFolder>> ListFoldersAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        SimulateFailure("list folders");

        // The folder tree is the same for every account, including empty and big ones, which
        // differ only in message content.
        return Task.FromResult<IReadOnlyList<ProviderFolder>>(
            MockMailData.Folders.Select(f => new ProviderFolder(f.Id, f.Name, f.ParentId)).ToList());
    }

    public Task<ProviderMessagePage> ListMessagesAsync(
        string providerFolderId,
        int pageSize,
        string? cursor,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        SimulateFailure("list messages");

        if (MockMailData.Folders.All(f => f.Id != providerFolderId))
        {
            throw new DomainException("NOT_FOUND", "The folder does not exist.", false);
        }

        // Clamp a page size that arrived off the wire to a sane band rather than rejecting it.
        pageSize = Math.Clamp(pageSize, 1, 500);

        var offset = 0;
        // A null or empty cursor means offset 0. NumberStyles.None rejects signs, spaces and
        // separators, so "-1", " 5" and values beyond int range all fail. A cursor past the end,
        // such as "9999", is accepted and yields an empty page with no next cursor.
        if (!string.IsNullOrEmpty(cursor)
            && (!int.TryParse(cursor, NumberStyles.None, CultureInfo.InvariantCulture, out offset) || offset < 0))
        {
            // A corrupt cursor would restart the walk and silently re-fetch or skip messages, so
            // it is rejected rather than swallowed.
            throw DomainException.Validation(nameof(cursor), "The page cursor is invalid.");
        }

        var all = MessagesOf(providerFolderId);
        var batch = all.Skip(offset).Take(pageSize).Select(ToHeader).ToList();
        // The next cursor is the offset after this batch, or null once the folder is exhausted.
        // For example, in big INBOX with pageSize 500, offset 0 returns 500 headers and cursor
        // "500". Offset 500 then returns 150, and because 650 is not below 650, next is null.
        var next = offset + batch.Count < all.Count ? (offset + batch.Count).ToString(CultureInfo.InvariantCulture) : null;

        return Task.FromResult(new ProviderMessagePage(batch, next));
    }

    public Task<ProviderMessageIds> ListMessageIdsAsync(string providerFolderId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        SimulateFailure("list message ids");

        if (MockMailData.Folders.All(f => f.Id != providerFolderId))
        {
            throw new DomainException("NOT_FOUND", "The folder does not exist.", false);
        }

        // Returns every id in the folder without paging, in the same newest-first order as
        // ListMessagesAsync.
        return Task.FromResult(new ProviderMessageIds("mock", MessagesOf(providerFolderId).Select(m => m.Id).ToList()));
    }

    public Task<ProviderMessageBody> GetBodyAsync(
        string providerFolderId,
        string providerMessageId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        SimulateFailure("read a message");

        // The message is looked up only inside the given folder, and the folder itself is not
        // checked. So an unknown folder, or a Sent id asked for under INBOX, both yield the
        // message NOT_FOUND.
        var seed = MessagesOf(providerFolderId).FirstOrDefault(m => m.Id == providerMessageId)
                   ?? throw new DomainException("NOT_FOUND", "The message does not exist on the server.", false);

        return Task.FromResult(new ProviderMessageBody(seed.Body.ReplaceLineEndings("\n").Trim(), false));
    }

    private bool IsEmptyMailbox =>
        LocalPart.StartsWith("empty", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This is a prefix test, so a local part such as big2 also gets the generated mailbox.
    /// </summary>
    private bool IsBigMailbox =>
        LocalPart.StartsWith("big", StringComparison.OrdinalIgnoreCase);

    private List<MockMessageSeed> MessagesOf(string providerFolderId)
    {
        if (IsEmptyMailbox)
        {
            return [];
        }

        return (IsBigMailbox ? MockMailData.BigMailbox() : MockMailData.Messages)
            .Where(m => m.Folder == providerFolderId)
            .OrderBy(m => m.MinutesBeforeAnchor)
            .ToList();
    }

    /// <summary>
    /// An address without '@' yields the whole string as the local part.
    /// </summary>
    private string LocalPart => account.EmailAddress.Split('@')[0];

    private ProviderMessageHeader ToHeader(MockMessageSeed seed)
    {
        // Only the address marks a self-sent seed. When it matches, both the name and the address
        // come from the account.
        var fromSelf = seed.FromEmail == MockMailData.SelfPlaceholder;

        return new ProviderMessageHeader
        {
            ProviderMessageId = seed.Id,
            ThreadId = seed.Thread,
            FromName = fromSelf ? account.DisplayName : seed.FromName,
            FromEmail = fromSelf ? account.EmailAddress : seed.FromEmail,
            Subject = seed.Subject,
            ReceivedAt = MockMailData.Anchor.AddMinutes(-seed.MinutesBeforeAnchor),
            Snippet = MailText.Snippet(seed.Body, MailMessage.MaxSnippetLength),
            HasAttachments = seed.HasAttachments,
        };
    }

    // Fails every call for the fail-* mailboxes and only the first call for flaky ones.
    private void SimulateFailure(string operation)
    {
        // The checks run in this order and the first matching prefix throws. The flaky counter is
        // touched only for flaky accounts, and its one failure hits whichever operation runs first
        // on this instance.
        var local = LocalPart;

        if (local.StartsWith("fail-auth", StringComparison.OrdinalIgnoreCase))
        {
            throw new DomainException("PROVIDER_AUTH_FAILED",
                $"The mail server rejected the credentials while trying to {operation}.", false);
        }

        if (local.StartsWith("fail-unavailable", StringComparison.OrdinalIgnoreCase))
        {
            throw new DomainException("PROVIDER_UNAVAILABLE",
                $"The mail server could not be reached while trying to {operation}.", true);
        }

        if (local.StartsWith("fail-timeout", StringComparison.OrdinalIgnoreCase))
        {
            throw new DomainException("TIMEOUT",
                $"The mail server timed out while trying to {operation}.", true);
        }

        if (local.StartsWith("fail-rejected", StringComparison.OrdinalIgnoreCase))
        {
            throw new DomainException("PROVIDER_REJECTED",
                $"The mail server rejected the request to {operation}.", false);
        }

        if (local.StartsWith("flaky", StringComparison.OrdinalIgnoreCase)
            && Interlocked.Increment(ref _flakyCalls) == 1)
        {
            throw new DomainException("PROVIDER_UNAVAILABLE",
                $"The mail server hiccuped while trying to {operation}.", true);
        }
    }
}
