/*
 * Tells whether text looks like an e-mail address, answering false rather than throwing for bad
 * input.
 */
using System.Text.RegularExpressions;

namespace Garnorix.MailAi.Domain.Validation;

public static partial class EmailRules
{
    /// <summary>One @, no whitespace, and a dotted domain: "jan@example.com" passes, "jan@localhost" does not.</summary>
    [GeneratedRegex(@"^[^@\s]+@[A-Za-z0-9]([A-Za-z0-9-]*[A-Za-z0-9])?(\.[A-Za-z0-9]([A-Za-z0-9-]*[A-Za-z0-9])?)+$", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 250)]
    private static partial Regex Pattern();

    public static bool IsValid(string? address)
    {
        // 254 characters is the cap; null, empty or longer text never reaches the regex.
        if (string.IsNullOrEmpty(address) || address.Length > 254)
            return false;
        try
        {
            return Pattern().IsMatch(address);
        }
        catch (RegexMatchTimeoutException)
        {
            // A match still running after the 250 ms timeout counts as not an address.
            return false;
        }
    }
}
