namespace Garnorix.MailAi.Mail;

/// <summary>
/// Heuristics for mailbox hosts that no longer accept a normal account password.
/// </summary>
public static class MailProviderHints
{
    private static readonly string[] MicrosoftDomains =
    {
        "office365.com",
        "outlook.com",
        "hotmail.com",
        "live.com",
        "outlook.office.com",
        "office.com"
    };

    /// <summary>True when the host belongs to Microsoft 365 / Outlook.com.</summary>
    public static bool RequiresOAuth(string? host)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;
        // Example: " Outlook.Office365.com. " becomes "outlook.office365.com", which matches
        // through the ".office365.com" suffix.
        var name = host.Trim().TrimEnd('.').ToLowerInvariant();
        // The leading dot means "notoutlook.com" does not match "outlook.com".
        return MicrosoftDomains.Any(domain => name == domain || name.EndsWith("." + domain, StringComparison.Ordinal));
    }
}
