/*
 * Holds IMAP and optional SMTP endpoint data and checks it through Validate. The IMAP host, port
 * and username are always checked. The SMTP host and port are checked only when an SMTP host is
 * given. Both host checks go through ValidateHost, which reports a bad name as a validation error.
 */
using System.Text.RegularExpressions;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Validation;

namespace Garnorix.MailAi.Domain.Mail;

/// <summary>
/// Ustawienia połączenia IMAP/SMTP. Hasło NIE jest tutaj — trafia do <c>SecretRef</c> konta.
/// </summary>
public sealed partial record MailConnectionSettings
{
    /// <summary>
    /// Requires dot-separated labels of 1 to 63 letters, digits or inner hyphens, and a lookahead
    /// caps the whole name at 253 characters. For example "imap.example.com" passes, while
    /// "-mail.example.com" and a trailing dot fail.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^(?=.{1,253}$)([A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?)(\.[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?)*$", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 250)]
    private static partial Regex HostPattern();

    public required string ImapHost { get; init; }

    public int ImapPort { get; init; } = 993;

    public ConnectionSecurity ImapSecurity { get; init; }

    public string? SmtpHost { get; init; }

    public int SmtpPort { get; init; } = 465;

    public ConnectionSecurity SmtpSecurity { get; init; }

    public required string Username { get; init; }

    public void Validate()
    {
        ValidateHost(ImapHost, nameof(ImapHost));
        Guard.InRange(ImapPort, nameof(ImapPort), 1, 65535);
        Guard.NotBlank(Username, nameof(Username), max: 320);

        // With a blank SMTP host, SmtpPort is not range-checked at all.
        if (!string.IsNullOrWhiteSpace(SmtpHost))
        {
            ValidateHost(SmtpHost, nameof(SmtpHost));
            Guard.InRange(SmtpPort, nameof(SmtpPort), 1, 65535);
        }
    }

    private static void ValidateHost(string host, string field)
    {
        // The pattern is matched against the value NotBlank returns, not the raw argument.
        var normalized = Guard.NotBlank(host, field, max: 253);
        bool matched;
        try
        {
            matched = HostPattern().IsMatch(normalized);
        }
        catch (RegexMatchTimeoutException)
        {
            // A timeout is treated as a non-match, so the caller gets the same validation error as
            // for a malformed name.
            matched = false;
        }

        if (!matched)
        {
            throw DomainException.Validation(field, $"{field} is not a valid host name.");
        }
    }
}
