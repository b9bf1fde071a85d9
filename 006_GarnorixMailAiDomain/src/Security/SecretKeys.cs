/*
 * Checks that a secret-store key has the allowed shape, refusing anything else with a validation
 * error on the field "key".
 */
using System.Text.RegularExpressions;
using Garnorix.MailAi.Domain.Errors;

namespace Garnorix.MailAi.Domain.Security;

public static partial class SecretKeys
{
    /// <summary>Opaque references such as "garnorix/mail/&lt;id&gt;": 3 to 200 letters, digits, '/', '.', '_', ':' and '-'.</summary>
    [GeneratedRegex(@"^[A-Za-z0-9/._:-]{3,200}$", RegexOptions.CultureInvariant)]
    private static partial Regex KeyPattern();

    public static void Validate(string key)
    {
        // A null key is refused before the regex runs; "ab" fails for being under three
        // characters.
        if (key is null || !KeyPattern().IsMatch(key))
            throw DomainException.Validation("key", "The secret key is not a valid reference.");
    }
}
