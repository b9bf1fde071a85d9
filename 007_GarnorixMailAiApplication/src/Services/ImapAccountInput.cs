using Garnorix.MailAi.Domain.Mail;

namespace Garnorix.MailAi.Application.Services;

/// <summary>Inputs captured from the user on the account setup form.</summary>
public sealed record ImapAccountInput
{
    /// <summary>Human-readable display name for the mailbox.</summary>
    public required string DisplayName { get; init; }

    /// <summary>Email address of the mailbox.</summary>
    public required string EmailAddress { get; init; }

    /// <summary>IMAP hostname only.</summary>
    public required string ImapHost { get; init; }

    /// <summary>IMAP port (993 = implicit TLS, 143 = STARTTLS).</summary>
    public int ImapPort { get; init; } = 993;

    /// <summary>IMAP transport security.</summary>
    public ConnectionSecurity ImapSecurity { get; init; } = ConnectionSecurity.Tls;

    /// <summary>Username to authenticate with. Usually the email address.</summary>
    public string? Username { get; init; }

    /// <summary>SMTP hostname.</summary>
    public string? SmtpHost { get; init; }

    /// <summary>SMTP port (587 = STARTTLS, 465 = implicit TLS).</summary>
    public int SmtpPort { get; init; } = 465;

    /// <summary>SMTP transport security.</summary>
    public ConnectionSecurity SmtpSecurity { get; init; } = ConnectionSecurity.Tls;

    /// <summary>App password (or the generated password from the email provider).</summary>
    public required string Password { get; init; }
}
