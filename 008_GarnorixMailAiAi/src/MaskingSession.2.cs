using Garnorix.MailAi.Diagnostics;
using Garnorix.MailAi.Domain.Errors;

namespace Garnorix.MailAi.Ai;

/// <summary>
/// The link between a masked request and its answer. A new one is created per
/// operation and discarded afterwards: placeholders are only meaningful within
/// the request that produced them, and the original values are personal data
/// that must not outlive it.
/// </summary>
public sealed class MaskingSession
{
    private readonly Dictionary<string, string> _originalByPlaceholder = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _placeholderByOriginal = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _counters = new(StringComparer.Ordinal);

    public int Count => _originalByPlaceholder.Count;

    internal string Placeholder(string kind, string original)
    {
        var key = kind + "\u0001" + original;
        // Repeated values reuse their placeholder, so the model sees one consistent token per
        // distinct value.
        if (_placeholderByOriginal.TryGetValue(key, out var existing))
        {
            return existing;
        }

        // Counters are per kind, giving [EMAIL_1], [EMAIL_2], [PHONE_1] and so on.
        _counters[kind] = _counters.GetValueOrDefault(kind) + 1;
        var placeholder = $"[{kind}_{_counters[kind]}]";

        _placeholderByOriginal[key] = placeholder;
        _originalByPlaceholder[placeholder] = original;
        return placeholder;
    }

    /// <summary>
    /// Restores the original values in a model's answer.
    ///
    /// Longest placeholder first is not needed here: every token is a bracketed
    /// TYPE_N, so no placeholder is a substring of another.
    /// </summary>
    public string Unmask(string text)
    {
        // With nothing masked the text is returned unchanged, including null.
        if (string.IsNullOrEmpty(text) || _originalByPlaceholder.Count == 0)
        {
            return text;
        }

        var result = text;
        foreach (var (placeholder, original) in _originalByPlaceholder)
        {
            result = result.Replace(placeholder, original, StringComparison.Ordinal);
        }

        return result;
    }
}
