/*
 * Normalizes and formats eight-character email verification codes, and gives the confirm request a
 * Validated copy holding the normalized code; any bad code raises one generic domain error.
 */
using System.Text;
using Garnorix.MailAi.Domain.Errors;

namespace Garnorix.MailAi.Domain.Contracts;

public static class EmailCodeRules
{
    public const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
    public const int Length = 8;

    public static string Normalize(string input)
    {
        var sb = new StringBuilder(Length);
        // Null input is treated as empty, so it fails the length check and raises the domain
        // error.
        foreach (var raw in input ?? string.Empty)
        {
            if (raw == ' ' || raw == '-')
                continue;
            sb.Append(char.ToUpperInvariant(raw));
        }

        var normalized = sb.ToString();
        // Example: "abcd-efgh" becomes "ABCDEFGH" and passes, while "o" becomes "O", which is not
        // in Alphabet, so it throws.
        if (normalized.Length != Length || normalized.Any(c => !Alphabet.Contains(c, StringComparison.Ordinal)))
            throw new DomainException("INVALID_VERIFICATION_CODE", "The code is not valid or has expired.");

        return normalized;
    }

    /// <summary>
    /// Example: "ABCDEFGH" shows as "ABCD-EFGH"; codes of any other length are returned unchanged.
    /// </summary>
    public static string Display(string code) =>
        code.Length == Length ? code[..4] + "-" + code[4..] : code;
}

public sealed record VerifyEmailConfirmRequest
{
    public required string Code { get; init; }

    public VerifyEmailConfirmRequest Validated() =>
        this with { Code = EmailCodeRules.Normalize(Code) };
}
