namespace Garnorix.MailAi.Mail;

/// <summary>
/// Result of a folder listing: provider message ids plus an optional token that identifies
/// the folder the ids came from (IMAP UIDVALIDITY).
/// </summary>
public sealed record ProviderMessageIds(string? FolderToken, IReadOnlyList<string> Ids);
