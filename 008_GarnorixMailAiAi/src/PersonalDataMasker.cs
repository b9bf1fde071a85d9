using System.Text.RegularExpressions;
using Garnorix.MailAi.Diagnostics;
using Garnorix.MailAi.Domain.Errors;

namespace Garnorix.MailAi.Ai;

/// <summary>
/// Recognises personal data by pattern, with checksums where a number has one.
///
/// These are deliberately conservative. A false positive replaces text that was
/// never personal data and blanks out part of a message for the model, which
/// damages the answer even though nothing private is sent. Validated identifiers
/// (PESEL, NIP, IBAN, card numbers) carry their checksum precisely because their
/// shape alone collides with ordinary digits; anything without a checksum
/// (e-mail, phone) has a pattern that is specific enough on its own.
/// </summary>
public static partial class PersonalDataMasker
{
    // Phone numbers: nine digits (optionally grouped 3-3-3 and prefixed with
    // a country code after + or 00), or an international number in groups.
    // A run of digits with no separators is only accepted at the exact Polish
    // length, so an amount or an order number is not mistaken for a telephone.
    //
    // Every pattern carries a match timeout. They are applied to message bodies
    // that an attacker controls, so a pathological input must not be able to
    // pin a core. The limit is generous against a normal body and safe here
    // because the masker fails closed on the error rather than sending the text.
    private const int RegexTimeoutMs = 500;

    /// <summary>
    /// Country code, check digits, then two to seven four-character groups plus an optional short
    /// tail, optionally space separated.
    /// </summary>
    [GeneratedRegex(@"(?<![A-Za-z0-9])[A-Z]{2}\d{2}(?:[ ]?[A-Z0-9]{4}){2,7}(?:[ ]?[A-Z0-9]{1,4})?(?![A-Za-z0-9])", RegexOptions.CultureInvariant, RegexTimeoutMs)]
    private static partial Regex Iban();

    /// <summary>
    /// Thirteen to nineteen digits with optional single spaces or dashes; the Luhn check filters
    /// out ordinary numbers.
    /// </summary>
    [GeneratedRegex(@"(?<!\d)(?:\d[ \-]?){13,19}(?!\d)", RegexOptions.CultureInvariant, RegexTimeoutMs)]
    private static partial Regex Card();

    // Exactly eleven digits, not part of a longer run or a dashed number.
    [GeneratedRegex(@"(?<![\d\-])\d{11}(?![\d\-])", RegexOptions.CultureInvariant, RegexTimeoutMs)]
    private static partial Regex Pesel();

    // NIP, grouped with spaces or dashes or as a bare ten-digit run; the
    // checksum keeps an arbitrary ten-digit number from being masked.
    [GeneratedRegex(@"(?<![\d\-])(?:\d{3}[ \-]?\d{3}[ \-]?\d{2}[ \-]?\d{2}|\d{10})(?![\d\-])", RegexOptions.CultureInvariant, RegexTimeoutMs)]
    private static partial Regex Nip();

    [GeneratedRegex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9\-]+(?:\.[A-Za-z0-9\-]+)*\.[A-Za-z]{2,}", RegexOptions.CultureInvariant, RegexTimeoutMs)]
    private static partial Regex Email();

    /// <summary>
    /// First branch: nine digits bare or grouped 3-3-3 with optional prefix; second: a prefixed
    /// international number in two to four groups of two to four digits.
    /// </summary>
    [GeneratedRegex(@"(?<![\w\-])(?:(?:\+|00)\d{1,3}[ \-]?)?(?:\d{3}[ \-]\d{3}[ \-]\d{3}|\d{9})(?![\w\-])|(?<![\w\-])(?:\+|00)\d{1,3}(?:[ \-]?\d{2,4}){2,4}(?![\w\-])", RegexOptions.CultureInvariant, RegexTimeoutMs)]
    private static partial Regex Phone();

    /// <summary>
    /// Masks the personal data found in <paramref name="text"/>, recording what
    /// each placeholder stood for in <paramref name="session"/>.
    /// </summary>
    /// <exception cref="DomainException">
    /// A pattern ran past its time limit on the supplied text. The operation is
    /// refused rather than sent unmasked.
    /// </exception>
    public static MaskResult Mask(string? text, MaskingSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        if (string.IsNullOrEmpty(text))
        {
            // Empty or null input yields an empty string and no counts.
            return new MaskResult(string.Empty, new Dictionary<string, int>());
        }

        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        var result = text;

        try
        {
            // IBAN before phone and PESEL: a Polish IBAN's digits would otherwise
            // be picked off piecemeal, leaving the account number half-visible.
            result = Replace(result, Iban(), "IBAN", Checksums.IsValidIban, session, counts);
            // Cards run before PESEL and NIP so a long card number is not split into shorter
            // matches.
            result = Replace(result, Card(), "CARD", Checksums.IsValidCardNumber, session, counts);

            // PESEL before NIP; their boundaries reject dashes, so numbers in dashed runs are left
            // alone.
            result = Replace(result, Pesel(), "PESEL", Checksums.IsValidPesel, session, counts);
            result = Replace(result, Nip(), "NIP", Checksums.IsValidNip, session, counts);

            // Email before phone, so the digits of a mailbox name are not read
            // as a telephone number.
            result = Replace(result, Email(), "EMAIL", _ => true, session, counts);

            // Phones are last and accepted without a checksum, matching only what earlier passes
            // left as plain text.
            result = Replace(result, Phone(), "PHONE", _ => true, session, counts);
        }
        catch (RegexMatchTimeoutException)
        {
            // Fail closed: a pathological input must not be sent unmasked.
            throw new DomainException("VALIDATION_FAILED", "The message text could not be checked for personal data and was not sent.");
        }

        return new MaskResult(result, counts);
    }

    private static string Replace(
        string input,
        Regex pattern,
        string kind,
        Func<string, bool> accept,
        MaskingSession session,
        Dictionary<string, int> counts)
    {
        return pattern.Replace(input, match =>
        {
            if (!accept(match.Value))
            {
                // A rejected match stays as written and can still be matched by a later pattern.
                return match.Value;
            }

            // Counts every accepted occurrence, including repeats that reuse an existing
            // placeholder, so they may exceed the session's distinct count.
            counts[kind] = counts.GetValueOrDefault(kind) + 1;
            return session.Placeholder(kind, match.Value);
        });
    }
}
