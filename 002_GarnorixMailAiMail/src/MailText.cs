/*
 * Builds a one-line preview by joining the whitespace-separated words with single spaces and
 * cutting the result to maxLength characters. For example, "a\n\n  b" becomes "a b", and blank
 * input becomes empty.
 */
namespace Garnorix.MailAi.Mail;

/// <summary>
/// Shared text fixups for adapters.
/// </summary>
internal static class MailText
{
    public static string Snippet(string text, int maxLength = 500)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var collapsed = string.Join(' ', text.Split((char[]?)null, System.StringSplitOptions.RemoveEmptyEntries));

        return collapsed.Length <= maxLength ? collapsed : collapsed[..maxLength];
    }
}
