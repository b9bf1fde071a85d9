/*
 * Requests for starting and confirming a password reset; each Validated call returns a copy with
 * checked and normalized fields.
 */
using Garnorix.MailAi.Domain.Validation;

namespace Garnorix.MailAi.Domain.Contracts;

public sealed record PasswordResetRequest
{
    public required string Email { get; init; }

    public PasswordResetRequest Validated() =>
        this with { Email = Guard.Email(Email, "email") };
}

public sealed record PasswordResetConfirmRequest
{
    public required string Email { get; init; }
    public required string Code { get; init; }
    public required string NewPassword { get; init; }

    public PasswordResetConfirmRequest Validated()
    {
        var email = Guard.Email(Email, nameof(Email));
        // Password rules get the value returned by Guard.Email, not the raw Email input; the code
        // is normalized only after both checks pass.
        PasswordRules.Validate(NewPassword, email);
        return this with { Email = email, Code = EmailCodeRules.Normalize(Code) };
    }
}
