/*
 * Reads one account's mail over IMAP. Every public method goes through RunAsync, which gets the
 * stored password, connects and logs in on a new client, runs one action, disconnects, and passes
 * any exception through MailErrorMapper.Map with a text naming the operation. Calls that work on
 * one folder first open it read-only through OpenAsync. Message paging walks UIDs downward: the
 * cursor holds the folder's UIDVALIDITY and the lowest UID handed out so far. Headers are built
 * from fetched summaries by ToHeader, and bodies come from the full message.
 */
using System.Globalization;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Mail;
using Garnorix.MailAi.Domain.Security;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MimeKit.Text;

namespace Garnorix.MailAi.Mail.Imap;

/// <summary>
/// <see cref="IMailProvider"/> over IMAP (MailKit): one connection per call. Message ids are UIDs;
/// the page cursor is "UIDVALIDITY:UID" of the oldest message handed out so far.
/// </summary>
public sealed class ImapMailProvider(MailAccount account, ISecretStore secrets) : IMailProvider
{
    /// <summary>
    /// The action does nothing, so success only means that connecting and logging in inside
    /// RunAsync both worked.
    /// </summary>
    public Task TestConnectionAsync(CancellationToken cancellationToken = default) =>
        RunAsync("connect to the mail server", _ => Task.FromResult(true), cancellationToken);

    public Task<IReadOnlyList<ProviderFolder>> ListFoldersAsync(CancellationToken cancellationToken = default) =>
        RunAsync<IReadOnlyList<ProviderFolder>>("list folders", async client =>
        {
            // Lists folders under the first personal namespace only.
            var folders = await client.GetFoldersAsync(client.PersonalNamespaces[0], cancellationToken: cancellationToken);
            // Folders flagged NoSelect or NonExistent cannot be opened to list messages, so they
            // are dropped. A parent whose full name is empty or absent, such as the namespace
            // root, becomes null, so top-level folders report no parent.
            return folders
                .Where(f => !f.Attributes.HasFlag(FolderAttributes.NoSelect) && !f.Attributes.HasFlag(FolderAttributes.NonExistent))
                .Select(f => new ProviderFolder(f.FullName, f.Name,
                    string.IsNullOrEmpty(f.ParentFolder?.FullName) ? null : f.ParentFolder.FullName))
                .ToList();
        }, cancellationToken);

    public Task<ProviderMessagePage> ListMessagesAsync(string providerFolderId, int pageSize, string? cursor,
        CancellationToken cancellationToken = default) =>
        RunAsync("list messages", async client =>
        {
            var folder = await OpenAsync(client, providerFolderId, cancellationToken);
            // With no cursor, uint.MaxValue is the upper bound, so the first page starts with the
            // newest UIDs.
            var before = uint.MaxValue;
            if (!string.IsNullOrEmpty(cursor))
            {
                var parts = cursor.Split(':');
                // NumberStyles.None rejects signs, spaces and separators, so "7:120" parses, while
                // "7:-1" or " 7:120" fails validation.
                if (parts.Length != 2 || !uint.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var validity)
                    || !uint.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out before))
                {
                    throw DomainException.Validation(nameof(cursor), "The page cursor is invalid.");
                }

                // A new UIDVALIDITY means the server renumbered the folder: the cursor no longer holds.
                if (validity != folder.UidValidity)
                {
                    throw new DomainException("NOT_FOUND", "The folder was rebuilt on the server; synchronize it again.");
                }
            }

            // Every UID in the folder is searched, then filtered and sorted locally. Example: the
            // folder holds UIDs 5 to 14, pageSize is 4 and there is no cursor, so the page is 14,
            // 13, 12, 11 and the next cursor is "V:11". The next call then takes 10, 9, 8, 7.
            var older = (await folder.SearchAsync(SearchQuery.All, cancellationToken))
                .Where(uid => uid.Id < before).OrderByDescending(uid => uid.Id).ToList();
            var page = older.Take(pageSize).ToList();
            // An empty page returns no summaries without a fetch. BodyStructure, References and
            // PreviewText are fetched because ToHeader reads attachments, references and the
            // preview from them.
            var summaries = page.Count == 0
                ? []
                : await folder.FetchAsync(page, MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope
                    | MessageSummaryItems.InternalDate | MessageSummaryItems.BodyStructure
                    | MessageSummaryItems.References | MessageSummaryItems.PreviewText, cancellationToken);
            // A cursor is issued only when older UIDs remain past this page. With 5 remaining and
            // a page size of 4 the caller gets a cursor, but with exactly 4 it gets null, which
            // ends paging. page[^1] is the lowest UID because older is sorted descending.
            var next = older.Count > page.Count
                ? string.Create(CultureInfo.InvariantCulture, $"{folder.UidValidity}:{page[^1].Id}")
                : null;
            // The summaries are re-sorted by UID, so the page is newest first whatever order the
            // fetch returned them in.
            return new ProviderMessagePage(summaries.OrderByDescending(s => s.UniqueId.Id).Select(ToHeader).ToList(), next);
        }, cancellationToken);

    public Task<ProviderMessageIds> ListMessageIdsAsync(string providerFolderId, CancellationToken cancellationToken = default) =>
        RunAsync("list message ids", async client =>
        {
            var folder = await OpenAsync(client, providerFolderId, cancellationToken);
            var uids = await folder.SearchAsync(SearchQuery.All, cancellationToken);
            // UIDVALIDITY is returned with every UID, so the stored ids can be checked against a
            // folder that has been renumbered.
            return new ProviderMessageIds(folder.UidValidity.ToString(CultureInfo.InvariantCulture),
                uids.Select(uid => uid.Id.ToString(CultureInfo.InvariantCulture)).ToList());
        }, cancellationToken);

    public Task<ProviderMessageBody> GetBodyAsync(string providerFolderId, string providerMessageId,
        CancellationToken cancellationToken = default) =>
        RunAsync("read a message", async client =>
        {
            var folder = await OpenAsync(client, providerFolderId, cancellationToken);
            if (!UniqueId.TryParse(providerMessageId, out var uid))
            {
                throw new DomainException("NOT_FOUND", "The message does not exist on the server.");
            }

            var message = await folder.GetMessageAsync(uid, cancellationToken);
            var html = message.HtmlBody;
            // The plain-text part is preferred. Otherwise text is taken out of the HTML, and
            // otherwise the body is empty. The result is normalised to "\n" line endings and
            // trimmed. The flag only records whether an HTML part exists.
            var text = message.TextBody ?? (html is null ? string.Empty : HtmlText(html));
            return new ProviderMessageBody(text.ReplaceLineEndings("\n").Trim(), html is not null);
        }, cancellationToken);

    private static async Task<IMailFolder> OpenAsync(ImapClient client, string providerFolderId, CancellationToken ct)
    {
        var folder = await client.GetFolderAsync(providerFolderId, ct);
        // Read-only access is enough because every caller here only reads.
        await folder.OpenAsync(FolderAccess.ReadOnly, ct);
        return folder;
    }

    // Only the text between the tags, for a message that has no plain-text part.
    private static string HtmlText(string html)
    {
        // Only data tokens are appended and nothing is inserted between them, so
        // "<p>a</p><p>b</p>" becomes "ab".
        var text = new System.Text.StringBuilder();
        var tokenizer = new HtmlTokenizer(new StringReader(html));
        while (tokenizer.ReadNextToken(out var token))
        {
            if (token is HtmlDataToken data) text.Append(data.Data);
        }
        return text.ToString();
    }

    private static ProviderMessageHeader ToHeader(IMessageSummary summary)
    {
        var envelope = summary.Envelope;
        // With no From mailbox, FromEmail is empty and FromName is null. ReceivedAt prefers the
        // server's internal date, then the envelope Date, then the Unix epoch.
        var from = envelope.From.Mailboxes.FirstOrDefault();
        return new ProviderMessageHeader
        {
            ProviderMessageId = summary.UniqueId.Id.ToString(CultureInfo.InvariantCulture),
            // The thread is named by its first message: the oldest reference, else the message itself.
            ThreadId = MessageIds.Sanitize(summary.References?.FirstOrDefault() ?? envelope.InReplyTo ?? envelope.MessageId),
            FromName = string.IsNullOrWhiteSpace(from?.Name) ? null : from.Name,
            FromEmail = from?.Address ?? string.Empty,
            Subject = envelope.Subject ?? string.Empty,
            ReceivedAt = summary.InternalDate ?? envelope.Date ?? DateTimeOffset.UnixEpoch,
            Snippet = MailText.Snippet(summary.PreviewText, MailMessage.MaxSnippetLength),
            HasAttachments = summary.Attachments.Any(),
        };
    }

    /// <summary>
    /// The password is read before connecting, so a missing secret fails without network traffic.
    /// The using disposes the client on every path, but DisconnectAsync only runs after a
    /// successful action. Every exception is wrapped by MailErrorMapper.Map, including
    /// DomainExceptions thrown inside the action.
    /// </summary>
    private async Task<T> RunAsync<T>(string operation, Func<ImapClient, Task<T>> action, CancellationToken ct)
    {
        try
        {
            // Accounts handled here are expected to have connection settings, which the
            // null-forgiving operator assumes.
            var settings = account.Connection!;
            var password = await MailLogin.PasswordAsync(account, secrets, ct);
            using var client = new ImapClient();
            await client.ConnectAsync(settings.ImapHost, settings.ImapPort, MailLogin.SocketOptions(settings.ImapSecurity), ct);
            await client.AuthenticateAsync(settings.Username, password, ct);
            var result = await action(client);
            await client.DisconnectAsync(true, ct);
            return result;
        }
        catch (Exception ex)
        {
            throw MailErrorMapper.Map(ex, operation);
        }
    }
}
