using System.Text.RegularExpressions;

namespace Garnorix.MailAi.Ai;

/// <summary>
/// The placeholders for one request: the same value always becomes the same placeholder within the
/// session, so the model can still relate the two occurrences of an address, and the original is handed
/// back afterwards. The map never leaves the device and is discarded with the session.
/// </summary>
public sealed partial class MaskingSession
{
    private readonly Dictionary<string, string> _originalByPlaceholder = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _placeholderByOriginal = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _counters = new(StringComparer.Ordinal);

    public int Count => _originalByPlaceholder.Count;

    /// <summary>The session that unmasks the answer: this one.</summary>
    public MaskingSession Session => this;

    /// <summary>What unmasking noticed, kept as codes on the operation record.</summary>
    public MaskingWarnings Warnings { get; } = new();

    /// <summary>The placeholder for <paramref name="original"/>, creating one on first use.</summary>
    internal string Placeholder(string kind, string original)
    {
        var key = kind + '\u0001' + original;
        if (_placeholderByOriginal.TryGetValue(key, out var existing))
        {
            return existing;
        }

        // Numbering is per kind and starts at 1, so a kind's first two distinct values become
        // [X_1] and [X_2].
        _counters[kind] = _counters.GetValueOrDefault(kind) + 1;
        var placeholder = $"[{kind}_{_counters[kind]}]";
        _placeholderByOriginal[key] = placeholder;
        _originalByPlaceholder[placeholder] = original;
        return placeholder;
    }

    /// <summary>
    /// Unmask only recognises kinds made of uppercase A–Z letters.
    /// </summary>
    [GeneratedRegex(@"\[[A-Z]+_\d+\]", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 500)]
    private static partial Regex PlaceholderShape();

    /// <summary>Replace every placeholder in <paramref name="text"/> with its original value.</summary>
    public string Unmask(string text)
    {
        if (string.IsNullOrEmpty(text) || _originalByPlaceholder.Count == 0)
        {
            return text;
        }

        // A placeholder not in the map, such as one the model invented, is left as it is.
        return PlaceholderShape().Replace(text, match =>
            _originalByPlaceholder.TryGetValue(match.Value, out var original) ? original : Warnings.Add("UNKNOWN_PLACEHOLDER", match.Value));
    }
}

public sealed class MaskingWarnings
{
    private readonly SortedSet<string> _codes = new(StringComparer.Ordinal);

    /// <summary>Records the code and returns the text unchanged.</summary>
    internal string Add(string code, string text)
    {
        _codes.Add(code);
        return text;
    }

    public IReadOnlyList<string> Codes() => [.. _codes];
}
