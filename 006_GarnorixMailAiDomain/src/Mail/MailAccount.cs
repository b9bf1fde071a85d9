/*
 * Creates and checks mail account records. Create takes the id (or a new one) and one timestamp
 * from the clock, derives a secret reference from the id unless the auth type is None, and returns
 * the result of Validated. Validated throws a DomainException when a rule is broken. Otherwise it
 * returns a copy holding the name and email as the guards return them. For IMAP accounts it also
 * requires connection settings and calls their Validate.
 */
using System.Text.RegularExpressions;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Validation;

namespace Garnorix.MailAi.Domain.Mail;

/// <summary>
/// Adapters proponowane dla MVP. Kolejność enumu jest stabilna — dodawanie nowych
/// wartości tylko na końcu.
/// </summary>
public enum MailProviderKind
{
    GraphApi = 0,
    Gmail = 1,
    GoogleWorkspace = 2,
    Imap = 3,
    Aws = 4,
    Mock = 5,
}

public enum MailAuthType
{
    None = 0,
    OAuth2 = 1,
    AppPassword = 2,
    ImapPassword = 3,
    ServiceAccount = 4,
    IamRole = 5,
}

public sealed partial record MailAccount
{
    /// <summary>Prefiks nieprzezroczystych referencji do sekretów. Sekret nigdy nie trafia do Domain.</summary>
    public const string SecretRefPrefix = "garnorix/mail/";

    /// <summary>
    /// The reference must be the prefix followed by 3 to 120 letters, digits or any of . _ : -, and
    /// matching stops after 250 ms.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^garnorix/mail/[A-Za-z0-9._:-]{3,120}$", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 250)]
    private static partial Regex SecretRefPattern();

    /// <summary>
    /// The "N" format writes the id as 32 hex digits with no hyphens, so every generated reference
    /// fits SecretRefPattern.
    /// </summary>
    public static string BuildSecretRef(Guid accountId) => $"{SecretRefPrefix}{accountId:N}";

    public static MailAccount Create(
        MailProviderKind provider,
        string displayName,
        string emailAddress,
        MailAuthType authType,
        TimeProvider clock,
        MailConnectionSettings? connection = null,
        Guid? id = null)
    {
        var identity = id ?? Guid.NewGuid();
        // A single reading of the clock is used for both CreatedAt and UpdatedAt, so a new account
        // has identical timestamps.
        var now = clock.GetUtcNow();

        // SecretRef is derived here rather than supplied, so callers cannot place a raw secret in
        // it.
        var account = new MailAccount
        {
            Id = identity,
            Provider = provider,
            DisplayName = displayName,
            EmailAddress = emailAddress,
            AuthType = authType,
            SecretRef = authType == MailAuthType.None ? null : BuildSecretRef(identity),
            Connection = connection,
            CreatedAt = now,
            UpdatedAt = now,
        };

        // The validated copy is returned, not the object built above.
        return account.Validated();
    }

    public required Guid Id { get; init; }

    public required MailProviderKind Provider { get; init; }

    public required string DisplayName { get; init; }

    public required string EmailAddress { get; init; }

    public required MailAuthType AuthType { get; init; }

    public string? SecretRef { get; init; }

    /// <summary>
    /// Create never sets this, so new accounts start with sync enabled.
    /// </summary>
    public bool SyncEnabled { get; init; } = true;

    public MailConnectionSettings? Connection { get; init; }

    public required DateTimeOffset CreatedAt { get; init; }

    public required DateTimeOffset UpdatedAt { get; init; }

    public MailAccount Validated()
    {
        Guard.NotEmpty(Id, nameof(Id));
        var name = Guard.NotBlank(DisplayName, nameof(DisplayName), max: 120);
        var email = Guard.Email(EmailAddress, nameof(EmailAddress));

        // Accounts without authentication must have a null reference. Every other auth type needs
        // a non-blank reference matching the pattern.
        if (AuthType == MailAuthType.None)
        {
            if (SecretRef is not null)
            {
                throw DomainException.Validation(nameof(SecretRef), "An account without authentication must not have a secret reference.");
            }
        }
        else if (string.IsNullOrWhiteSpace(SecretRef) || !SecretRefPattern().IsMatch(SecretRef))
        {
            throw DomainException.Validation(nameof(SecretRef), "SecretRef must be an opaque reference (garnorix/mail/<id>), never the secret itself.");
        }

        // The IMAP checks run after the secret check. An IMAP account with None and a non-null
        // reference therefore fails on SecretRef first. With a null reference it fails on
        // Connection if that is missing, and otherwise on AuthType.
        if (Provider == MailProviderKind.Imap)
        {
            if (Connection is null)
            {
                throw DomainException.Validation(nameof(Connection), "IMAP accounts require connection settings.");
            }

            if (AuthType == MailAuthType.None)
            {
                throw DomainException.Validation(nameof(AuthType), "IMAP accounts require authentication.");
            }

            Connection.Validate();
        }

        // The with-expression copies the record, leaving the instance it was called on unchanged.
        return this with { DisplayName = name, EmailAddress = email };
    }
}
