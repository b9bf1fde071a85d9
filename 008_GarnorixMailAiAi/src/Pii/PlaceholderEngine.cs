namespace Garnorix.MailAi.Ai.Pii;

using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Garnorix.MailAi.Diagnostics;

/// <summary>
/// Deterministic pre‑redaction layer. Replaces obvious tokens with placeholders
/// BEFORE text reaches the LLM, keeping a local mapping. De‑anonymization can
/// then rejoin them afterwards. Runs locally — no network.
/// <para>
/// <b>Design note.</b> This layer never attempts semantic PII detection
/// (that is the LLM's job). It is purely structural: email, phone with a
/// minimum digit budget, URL, IBAN, card number. Every pattern is
/// run under a 500 ms time limit; a long adversarial e‑mail
/// cannot trigger a ReDoS-shaped stall on a user machine.
/// </para>
/// </summary>
public static partial class PlaceholderEngine
{
    /// <summary>Discover all pre‑redaction candidates in the given text. Overlaps are preserved; apply in any order — <see cref="Anonymize"/> dedups.</summary>
    public static IReadOnlyList<PlaceholderCandidate> Discover(string input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return [];
        }

        Log.DetectionScanned();
        var hits = new List<PlaceholderCandidate>();

        // Order matters — more specific patterns first so they "win" when overlapping.
        AddMatches(input, hits, PathTokenRegex(),       "URL");
        AddMatches(input, hits, EmailRegex(),           "EMAIL");
        AddMatches(input, hits, IbanRegex(),            "IBAN");
        AddMatches(input, hits, CardRegex(),            "CARD");
        AddMatches(input, hits, PeselRegex(),           "PESEL");
        AddMatches(input, hits, NipRegex(),             "NIP");
        AddMatches(input, hits, RegonRegex(),           "REGON");
        AddMatches(input, hits, PhoneRegex(),           "PHONE");
        AddMatches(input, hits, IpV4Regex(),            "IP");
        AddMatches(input, hits, IdDocRegex(),           "IDDOC");
        AddMatches(input, hits, AmountRegex(),          "MONEY");
        AddMatches(input, hits, DateRegex(),            "DATE");

        // Sort descending by position so replacing from the right works.
        hits.Sort((a, b) => b.Start.CompareTo(a.Start));
        return hits;
    }

    /// <summary>
    /// Replace candidates using numbered tokens <c>[KIND_N]</c>. Numbering is
    /// consistent per (kind × occurrence‑index). Returns the anonymized text
    /// plus a mapping; idempotent.
    /// </summary>
    public static PlaceholderResult Anonymize(string input)
    {
        var candidates = Discover(input);
        if (candidates.Count == 0)
        {
            return new PlaceholderResult(input, new Dictionary<string, string>());
        }

        var mapping = new Dictionary<string, string>();
        var counters = new Dictionary<string, int>();

        // Work left→right to assign stable N values, then apply right→left for index stability.
        var numbered = new List<PlaceholderCandidate>();
        foreach (var c in candidates.OrderBy(static candidate => candidate.Start).ThenByDescending(static candidate => candidate.Length))
        {
            if (numbered.Any(kept => c.Start < kept.Start + kept.Length && kept.Start < c.Start + c.Length))
            {
                continue;
            }

            numbered.Add(c);
        }

        var tokens = new Dictionary<PlaceholderCandidate, string>();
        foreach (var c in numbered)
        {
            counters.TryGetValue(c.Kind, out var n);
            n++;
            counters[c.Kind] = n;

            var token = $"[{c.Kind}_{n}]";
            tokens[c] = token;
            mapping[token] = c.Text;

            if (c.Kind == "SECRET")
            {
                Log.SecretBlocked(c.Masked);
            }
            else
            {
                Log.PiiPrototypeScrubbed(c.Kind);
            }
        }

        // Apply right → left.
        var sb = new System.Text.StringBuilder(input);
        foreach (var c in numbered.OrderByDescending(static candidate => candidate.Start))
        {
            sb.Remove(c.Start, c.Length);
            sb.Insert(c.Start, tokens[c]);
        }

        return new PlaceholderResult(sb.ToString(), mapping);
    }

    /// <summary>
    /// Replace a deterministic set of known surface strings with non-semantic
    /// placeholders. This complements the structural patterns above: API/bootstrap
    /// token values can be resolved locally and still redacted before an LLM request.
    /// </summary>
    public static (string Anonymized, IReadOnlyDictionary<string, string> Mapping) AnonymizeKnownValues(
        string input,
        string kind,
        IEnumerable<string?> values)
    {
        if (string.IsNullOrEmpty(input) || string.IsNullOrWhiteSpace(kind))
        {
            return (input, new Dictionary<string, string>());
        }

        var hits = new List<PlaceholderCandidate>();
        var distinct = values
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .Select(static value => value!.Trim())
            .Distinct(StringComparer.Ordinal)
            .OrderByDescending(static value => value.Length);

        foreach (var value in distinct)
        {
            var searchStart = 0;
            while (searchStart < input.Length)
            {
                var start = input.IndexOf(value, searchStart, StringComparison.Ordinal);
                if (start < 0)
                {
                    break;
                }

                hits.Add(new PlaceholderCandidate(start, value.Length, kind, value));
                searchStart = start + value.Length;
            }
        }

        if (hits.Count == 0)
        {
            return (input, new Dictionary<string, string>());
        }

        // Keep the longest non-overlapping candidates first.
        var selected = new List<PlaceholderCandidate>();
        foreach (var hit in hits.OrderByDescending(static hit => hit.Length))
        {
            if (selected.Any(existing => hit.Start < existing.Start + existing.Length && existing.Start < hit.Start + hit.Length))
            {
                continue;
            }

            selected.Add(hit);
        }

        var numbered = selected.OrderBy(static hit => hit.Start).ToList();
        var mapping = new Dictionary<string, string>(StringComparer.Ordinal);
        var tokens = new Dictionary<PlaceholderCandidate, string>();
        for (var i = 0; i < numbered.Count; i++)
        {
            var token = $"[{kind}_{i + 1}]";
            tokens[numbered[i]] = token;
            mapping[token] = numbered[i].Text;
            if (kind == "SECRET")
            {
                Log.SecretBlocked(numbered[i].Masked);
            }
            else
            {
                Log.PiiPrototypeScrubbed(kind);
            }
        }

        var sb = new System.Text.StringBuilder(input);
        foreach (var hit in selected.OrderByDescending(static hit => hit.Start))
        {
            sb.Remove(hit.Start, hit.Length);
            sb.Insert(hit.Start, tokens[hit]);
        }

        return (sb.ToString(), mapping);
    }

    /// <summary>Replace token occurrences with their original values using a stored mapping.</summary>
    public static string Deanonymize(string input, IReadOnlyDictionary<string, string> mapping)
    {
        var result = input;
        foreach (var kvp in mapping.OrderByDescending(kvp => kvp.Key.Length))
        {
            result = result.Replace(kvp.Key, kvp.Value, StringComparison.Ordinal);
        }
        return result;
    }

    // ------------------------------------------------------------------
    // Validators — false positives are worse than false negatives here,
    // because this layer runs deterministically on every message.
    // ------------------------------------------------------------------

    private static void AddMatches(
        string input,
        ICollection<PlaceholderCandidate> hits,
        Regex regex,
        string kind)
    {
        foreach (var m in regex.EnumerateMatches(input))
        {
            if (m.Length == 0)
            {
                continue;
            }
            hits.Add(new PlaceholderCandidate(m.Index, m.Length, kind, input.Substring(m.Index, m.Length)));
        }
    }

    [GeneratedRegex(@"https?://[^\s<>""'\)\]]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 500)]
    private static partial Regex UrlRegex();

    [GeneratedRegex(@"(?<=/)[A-Za-z0-9_\-]{28,}(?=[/?#\s]|$)", RegexOptions.CultureInvariant, 500)]
    private static partial Regex PathTokenRegex();

    [GeneratedRegex(@"\[(?<kind>EMAIL|PHONE|IBAN|CARD|PESEL|NIP|REGON|IDDOC|IP|SECRET)_(?<n>\d+)\]", RegexOptions.CultureInvariant, 500)]
    private static partial Regex PlaceholderRegex();

    [GeneratedRegex(@"\b\d{1,3}(?:[ \u00A0]?\d{3})*(?:[,.]\d{2})?\s?(?:PLN|zł|EUR|USD|GBP|€|\$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 500)]
    private static partial Regex AmountRegex();

    [GeneratedRegex(@"\b\d{1,2}\.\d{1,2}\.\d{4}\b", RegexOptions.CultureInvariant, 500)]
    private static partial Regex DateRegex();

    private static Regex? s_emailRegex;

    private static Regex EmailRegex() => s_emailRegex ??= new Regex(
        @"(?<![\w.+-])[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}(?![\w.-])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant, MatchTimeout());

    private static Regex? s_phoneRegex;

    /// <summary>
    /// PII phone pattern. Requires a plausible separator structure to cut-down
    /// false positives on trackings, prices, dates, and adjacent IDs.
    /// International formats (+XXX‑XX‑XXX‑XXXX) and
    /// Polish local forms (XX‑XXX‑XX‑XX / XXX‑XXX‑XXX / XXX XXX-X-XXXX) are both
    /// covered as a single overlapping event; only one placeholder per phone
    /// number still applies (we dedup in <see cref="Anonymize"/>).
    /// </summary>
    private static Regex PhoneRegex() => s_phoneRegex ??= new Regex(
        @"(?<![\w])" +
        // Separator-enforced and digit-budgeted alternatives.
        @"(?:" +
            // +CC or +CCCC — international.
            @"\+?\d{2,4}[ \-]\d{1,4}(?:[ \-]\d{2,5}){2,8}" +
        @"|" +
            // XX-XXX-XX-XX / XXX-XXX-XXX / XXX XXX-X-XXXX.
            @"\d{2,5}[ \-](?:PLN)?\d{2,5}(?:[ \-]PLN)?[ \-]\d{1,5}(?:[ \-]\d{2,5})?" +
        @"|" +
            // Leading + combined with any of the above.
            @"\+\d{2,4}(?:[ \-]\d{1,4}){1,8}" +
        @")" +
        @"(?![\w])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant, MatchTimeout());

    private static Regex? s_ibanRegex;

    private static Regex IbanRegex() => s_ibanRegex ??= new Regex(
        @"(?<![\w])PL\d{2}(?:\s?[A-Z0-9]{4}){6}(?![\w])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant, MatchTimeout());

    private static Regex? s_cardRegex;

    private static Regex CardRegex() => s_cardRegex ??= new Regex(
        @"(?<![\w])(?:\d[ \-]?){15}\d(?![\w])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant, MatchTimeout());

    private static Regex? s_peselRegex;

    private static Regex PeselRegex() => s_peselRegex ??= new Regex(
        @"(?<![\w])\d{11}(?![\w])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant, MatchTimeout());

    private static Regex? s_nipRegex;

    private static Regex NipRegex() => s_nipRegex ??= new Regex(
        @"(?<![\w])(?:NIP[:\s-]*)?\d{3}[-\s]?\d{3}[-\s]?\d{2}[-\s]?\d{2}(?![\w])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant, MatchTimeout());

    private static Regex? s_regonRegex;

    private static Regex RegonRegex() => s_regonRegex ??= new Regex(
        @"(?<![\w])(?:REGON[:\s-]*)?(?:\d{9}|\d{14})(?![\w])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant, MatchTimeout());

    private static Regex? s_ipV4Regex;

    private static Regex IpV4Regex() => s_ipV4Regex ??= new Regex(
        @"(?<![\w.])(?:\d{1,3}\.){3}\d{1,3}(?![\w.])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant, MatchTimeout());

    private static Regex? s_idDocRegex;

    private static Regex IdDocRegex() => s_idDocRegex ??= new Regex(
        @"(?<![\w])(?:(?:DOW[ÓO]D|ID|PASSWORD|PASZPORT|PW|PESEL|NIP|REGON|RACHUNEK)[:\s-]+)?([A-Z]{3}\s?\d{6}|[A-Z]{2}\s?\d{7})(?![\w])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant, MatchTimeout());

    /// <summary>
    /// Hard time budget for a single regex operation. Defends against
    /// adversarial inputs causing CPU timeouts.
    /// </summary>
    private static TimeSpan MatchTimeout() => TimeSpan.FromMilliseconds(500);
}
