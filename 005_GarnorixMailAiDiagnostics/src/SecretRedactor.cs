using System.Text;
using System.Text.RegularExpressions;
using Garnorix.MailAi.Domain.Errors;

namespace Garnorix.MailAi.Diagnostics;

/// <summary>
/// Masks secrets and personal data in text bound for logs, diagnostic events and the diagnostic
/// package. Credentials are always masked; e-mail addresses and user names in paths as the options say.
/// </summary>
public static partial class SecretRedactor
{
    private const string Mask = "[REDACTED]";

    // key=value / "key": "value" pairs whose key names a credential; a value already masked is left alone.
    [GeneratedRegex(@"(?i)((?:password|passwd|pwd|secret|token|api[_-]?key|authorization|credential)""?\s*[:=]\s*""?)(?!\[REDACTED\])(?:Bearer\s+|Basic\s+)?[^\s""'&;,]+")]
    private static partial Regex KeyValue();

    [GeneratedRegex(@"(?i)\b(Bearer|Basic)\s+(?!\[REDACTED\])[A-Za-z0-9._~+/=-]{8,}")]
    private static partial Regex AuthHeader();

    // JWTs and provider keys of the sk-... form.
    [GeneratedRegex(@"\beyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+|\bsk-[A-Za-z0-9_-]{16,}")]
    private static partial Regex TokenShape();

    // user:password@ in URLs.
    [GeneratedRegex(@"(://)[^/\s:@]+:[^/\s@]+@")]
    private static partial Regex UrlCredentials();

    [GeneratedRegex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)*\.[A-Za-z]{2,}")]
    private static partial Regex Email();

    // C:\Users\<name> (also with JSON-escaped backslashes), /home/<name>, /Users/<name>.
    [GeneratedRegex(@"(?i)([A-Za-z]:\\+Users\\+|/home/|/Users/)(?!\[REDACTED\])[^\\/\s""]+")]
    private static partial Regex UserPath();

    public static string Redact(string? text, RedactionOptions? options = null)
    {
        options ??= RedactionOptions.Default;
        var result = text ?? string.Empty;
        result = KeyValue().Replace(result, "$1" + Mask);
        result = AuthHeader().Replace(result, "$1 " + Mask);
        result = TokenShape().Replace(result, Mask);
        result = UrlCredentials().Replace(result, "$1" + Mask + "@");
        if (options.RedactEmails)
            result = Email().Replace(result, Mask);
        if (options.RedactUserPaths)
            result = UserPath().Replace(result, "$1" + Mask);
        return result;
    }

    /// <summary>
    /// Type, code and redacted message of the exception and its inner exceptions, cut to
    /// <paramref name="maxLength"/>; never the stack trace.
    /// </summary>
    public static string Describe(Exception exception, int maxLength)
    {
        var builder = new StringBuilder();
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (builder.Length > 0)
                builder.Append(" ---> ");
            builder.Append(current.GetType().Name);
            if (current is DomainException domain)
                builder.Append('(').Append(domain.Code).Append(')');
            builder.Append(": ").Append(Redact(current.Message));
        }

        return builder.Length > maxLength ? builder.ToString(0, Math.Max(0, maxLength - 1)) + "…" : builder.ToString();
    }

    /// <summary>What <see cref="Redact"/> with the default options would mask in the text.</summary>
    internal static IEnumerable<string> Find(string text)
    {
        if (KeyValue().IsMatch(text) || AuthHeader().IsMatch(text) || TokenShape().IsMatch(text) || UrlCredentials().IsMatch(text))
            yield return "secret";
        if (Email().IsMatch(text))
            yield return "e-mail address";
        if (UserPath().IsMatch(text))
            yield return "user path";
    }
}
