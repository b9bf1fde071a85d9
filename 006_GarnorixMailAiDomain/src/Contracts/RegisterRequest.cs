/*
 * Validates registration and login input by throwing DomainException validation errors tagged with
 * the field name. Each request's Validated method passes the e-mail through Guard.Email and
 * returns a copy carrying the returned e-mail. Registration applies the full PasswordRules policy
 * in order: length, e-mail equality, then character variety. Login only requires a non-empty
 * password within the maximum length.
 */
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Validation;

namespace Garnorix.MailAi.Domain.Contracts;

public static class PasswordRules
{
    public const int MinLength = 10;
    public const int MaxLength = 128;

    /// <summary>
    /// Απλός έλεγχος ισχύος κωδικού: μήκος, όχι ίδιος με το e-mail,
    /// και ελάχιστη ποικιλία χαρακτήρων.
    /// </summary>
    public static void Validate(string password, string email)
    {
        // A null, empty or shorter password fails here first, so with 9 characters the later
        // checks never run.
        if (string.IsNullOrEmpty(password) || password.Length < MinLength)
            throw DomainException.Validation(
                "password",
                $"Password must be at least {MinLength} characters long.");

        if (password.Length > MaxLength)
            throw DomainException.Validation(
                "password",
                $"Password must not exceed {MaxLength} characters.");

        // The comparison ignores case, so a password that differs from the e-mail only in letter
        // case is still rejected.
        if (!string.IsNullOrEmpty(email)
            && string.Equals(password, email, StringComparison.OrdinalIgnoreCase))
            throw DomainException.Validation(
                "password",
                "Password must not be the same as the e-mail address.");

        // Απλή μορφή ποικιλίας — απορρίπτουμε κωδικούς με λιγότερους από 4 διαφορετικούς χαρακτήρες.
        if (password.Trim().Length == 0 || password.Distinct().Count() < 4)
            throw DomainException.Validation(
                "password",
                "Password is too simple.");
    }
}

public sealed record RegisterRequest
{
    public required string Email { get; init; }
    public required string Password { get; init; }

    public RegisterRequest Validated()
    {
        var email = Guard.Email(Email, "email");
        PasswordRules.Validate(Password, email);

        // The e-mail must pass Guard.Email before the password is checked against it. The password
        // itself is kept as given.
        return this with { Email = email };
    }
}

public sealed record LoginRequest
{
    public required string Email { get; init; }
    public required string Password { get; init; }

    public LoginRequest Validated()
    {
        var email = Guard.Email(Email, "email");
        // Only presence and the upper length bound are checked here, not MinLength or variety, and
        // both failures report the same message.
        if (string.IsNullOrEmpty(Password) || Password.Length > PasswordRules.MaxLength)
            throw DomainException.Validation(
                "password",
                "Password is required.");

        return this with { Email = email };
    }
}
