namespace Garnorix.MailAi.Mail;

/// <summary>
/// Recognizes mail hosts that no longer accept ordinary account passwords over IMAP/SMTP. Office 365 and
/// Outlook.com have disabled basic authentication entirely, so a connect attempt against them only ever fails
/// with AUTHENTICATIONFAILED — this lets the UI explain the real cause and point at the provider's guide
/// instead of presenting a generic credentials error.
/// </summary>
public static class MailProviderHints
{
    // Hosts whose mailboxes are Microsoft accounts and therefore need OAuth 2.0 for IMAP/SMTP.
    private static readonly string[] MicrosoftDomains =
    [
        "office365.com",
        "outlook.com",
        "hotmail.com",
        "live.com",
        "outlook.office.com",
        "office.com",
    ];

    /// <summary>
    /// True when <paramref name="host"/> belongs to a provider that has disabled basic authentication (and so
    /// needs OAuth): Microsoft 365 / Outlook.com / Hotmail / Live. Matching is case-insensitive and also covers
    /// sub-domains (e.g. <c>imap-mail.outlook.com</c>); an empty host answers <c>false</c>.
    /// </summary>
    public static bool RequiresOAuth(string? host)
    {
        // Null, empty and whitespace-only hosts never require OAuth.
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        // A trailing dot from a fully qualified name is dropped so "outlook.com." still matches.
        var name = host.Trim().TrimEnd('.').ToLowerInvariant();

        // The leading dot in the suffix test stops look-alike hosts such as "notoutlook.com" from
        // matching, while "imap-mail.outlook.com" does.
        return MicrosoftDomains.Any(domain =>
            name == domain || name.EndsWith("." + domain, System.StringComparison.Ordinal));
    }
}
