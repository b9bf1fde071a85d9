/*
 * Supplies the field checks that throw DomainException.Validation. NotBlank puts a required check
 * in front of OptionalText, which trims and enforces the length limit. Email and Matches turn null
 * into empty text, trim, and test the result, Email through EmailRules and Matches against the
 * caller's regex.
 */
using System.Numerics;
using System.Text.RegularExpressions;
using Garnorix.MailAi.Domain.Errors;

namespace Garnorix.MailAi.Domain.Validation;

/// <summary>
/// Field checks shared by the domain records. Every refusal is <see cref="DomainException.Validation"/>
/// naming the field; text results come back trimmed.
/// </summary>
public static class Guard
{
    public static void NotEmpty(Guid value, string field)
    {
        if (value == Guid.Empty)
            throw DomainException.Validation(field, $"{field} is required.");
    }

    /// <summary>
    /// Works for any INumber type, such as int or decimal; zero passes.
    /// </summary>
    public static void NonNegative<T>(T value, string field) where T : INumber<T>
    {
        if (T.IsNegative(value))
            throw DomainException.Validation(field, $"{field} must not be negative.");
    }

    public static void InRange(int value, string field, int min, int max)
    {
        // Both bounds are inclusive: InRange(500, field, 500, 20000) passes.
        if (value < min || value > max)
            throw DomainException.Validation(field, $"{field} must be between {min} and {max}.");
    }

    public static string NotBlank(string? value, string field, int max)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw DomainException.Validation(field, $"{field} is required.");
        // OptionalText can't return null here because blank input was already refused above.
        return OptionalText(value, field, max)!;
    }

    /// <summary>Null or whitespace gives null; longer text than <paramref name="max"/> is refused, not cut.</summary>
    public static string? OptionalText(string? value, string field, int max)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        var trimmed = value.Trim();
        // Length is measured after trimming: "  abc  " with max 3 passes and returns "abc".
        if (trimmed.Length > max)
            throw DomainException.Validation(field, $"{field} must not exceed {max} characters.");
        return trimmed;
    }

    public static string Email(string? value, string field)
    {
        // Null becomes empty, which EmailRules rejects, so null surfaces as a validation error.
        var trimmed = value?.Trim() ?? string.Empty;
        if (!EmailRules.IsValid(trimmed))
            throw DomainException.Validation(field, $"{field} is not a valid e-mail address.");
        return trimmed;
    }

    public static string Matches(string? value, string field, Regex pattern, string description)
    {
        var trimmed = value?.Trim() ?? string.Empty;
        bool matched;
        try
        {
            matched = pattern.IsMatch(trimmed);
        }
        catch (RegexMatchTimeoutException)
        {
            // A regex timeout is treated as a mismatch and reported as a validation error.
            matched = false;
        }

        if (!matched)
            throw DomainException.Validation(field, $"{field} must be {description}.");
        return trimmed;
    }
}
