/*
 * Records carry message headers, folders, cursor-based pages, plain-text bodies, outgoing messages
 * and send results between mail adapters and their callers, and MailText builds
 * whitespace-collapsed snippets.
 */
using MimeKit;

namespace Garnorix.MailAi.Mail;

public sealed record ProviderMessageHeader
{
    /// <summary>
    /// Required members must be set in the object initializer, so a header cannot exist without id,
    /// sender, subject and receipt time.
    /// </summary>
    public required string ProviderMessageId { get; init; }
    public string? ThreadId { get; init; }
    public string? FromName { get; init; }
    public required string FromEmail { get; init; }
    public required string Subject { get; init; }
    public required DateTimeOffset ReceivedAt { get; init; }
    public string Snippet { get; init; } = string.Empty;
    public bool HasAttachments { get; init; }
}

public sealed record ProviderFolder(string ProviderFolderId, string Name, string? ParentProviderFolderId);

public sealed record ProviderMessagePage(IReadOnlyList<ProviderMessageHeader> Messages, string? NextCursor);

public sealed record ProviderMessageBody(string PlainText, bool HadHtml);

public sealed record OutgoingMessage
{
    public required IReadOnlyList<string> To { get; init; }
    public required string Subject { get; init; }
    public required string PlainTextBody { get; init; }
    public string? InReplyToThreadId { get; init; }
}

public sealed record SendResult(string ProviderMessageId);

internal static class MailText
{
    public static string Snippet(string? text, int maxLength = 500)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;

        // A null separator splits on any whitespace and empty entries are dropped, so "a \r\n  b"
        // becomes "a b".
        var collapsed = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // Truncation applies after collapsing, e.g. 600 collapsed characters with the default
        // limit keep the first 500.
        return collapsed.Length <= maxLength ? collapsed : collapsed[..maxLength];
    }
}
