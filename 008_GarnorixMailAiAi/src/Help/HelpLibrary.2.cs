/*
 * Loads Markdown help articles embedded in the assembly, splits each into title, keywords and
 * body, and ranks them against a user question so the support assistant gets a short reference
 * text. Search and BuildReference share one pipeline: text is folded (lowercase, no diacritics),
 * cut into letter and digit runs, stemmed, and filtered of short words and stopwords before each
 * article is scored. BuildReference then joins the best matches under a character cap. The only
 * instance state is the article list given to the constructor; every ranking helper is static.
 */
using System.Globalization;
using System.Reflection;
using System.Text;

namespace Garnorix.MailAi.Ai.Help;

/// <summary>
/// Local user manuals: plain Markdown articles deciding on nothing,
/// shipped with the engine as embedded resources.
/// </summary>
public sealed class HelpLibrary
{
    private readonly IReadOnlyList<HelpArticle> _articles;

    public HelpLibrary(IReadOnlyList<HelpArticle> articles)
    {
        _articles = articles;
    }

    public IReadOnlyList<HelpArticle> Articles => _articles;

    /// <summary>
    /// Only resources named "help/…md" are read, in ordinal order so article order is stable; the
    /// id drops the five-character prefix and three-character suffix, e.g. "help/rules.md" becomes
    /// "rules".
    /// </summary>
    public static HelpLibrary LoadEmbedded(Assembly? assembly = null)
    {
        assembly ??= typeof(HelpLibrary).Assembly;
        var articles = new List<HelpArticle>();
        foreach (var name in assembly.GetManifestResourceNames()
                     .Where(n => n.StartsWith("help/", StringComparison.Ordinal) && n.EndsWith(".md", StringComparison.Ordinal))
                     .Order(StringComparer.Ordinal))
        {
            using var stream = assembly.GetManifestResourceStream(name)!;
            using var reader = new StreamReader(stream, Encoding.UTF8);
            articles.Add(Parse(name[5..^3], reader.ReadToEnd()));
        }

        return new HelpLibrary(articles);
    }

    /// <summary>
    /// Splits an article: optional "# Title", optional "Keywords: a, b, c" line, then the
    /// body. Unmarked files still work — id becomes the title, body the whole text.
    /// </summary>
    public static HelpArticle Parse(string id, string markdown)
    {
        // Line endings are unified first so CRLF files split into the same lines; the title is
        // taken only from the very first line.
        var lines = markdown.ReplaceLineEndings("\n").Split('\n').ToList();
        var title = id;
        if (lines.Count > 0 && lines[0].StartsWith("# ", StringComparison.Ordinal))
        {
            title = lines[0][2..].Trim();
            lines.RemoveAt(0);
        }

        var keywords = new List<string>();
        // Only the first keyword line found anywhere after the title is used; the text after its
        // first colon is split on commas with blanks dropped, e.g. "Keywords: a, b,, c" gives a,
        // b, c.
        var keywordLine = lines.FindIndex(l =>
            l.StartsWith("Keywords:", StringComparison.OrdinalIgnoreCase) ||
            l.StartsWith("Słowa kluczowe:", StringComparison.OrdinalIgnoreCase));
        if (keywordLine >= 0)
        {
            keywords.AddRange(lines[keywordLine][(lines[keywordLine].IndexOf(':', StringComparison.Ordinal) + 1)..]
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            lines.RemoveAt(keywordLine);
        }

        return new HelpArticle(id, title, keywords, string.Join('\n', lines).Trim());
    }

    /// <summary>
    /// Articles ranked for a question: a title or keyword hit weighs more than a body
    /// occurrence; one-letter Polish words are noise ("w", "z", "i") and are dropped, and
    /// an endings-light stem lets "zasady" meet "zasad".
    /// </summary>
    public IReadOnlyList<HelpMatch> Search(string query, int take = 3)
    {
        // A question with no significant words matches nothing, so BuildReference then returns an
        // empty string.
        var words = SignificantWords(query).ToList();
        if (words.Count == 0)
        {
            return Array.Empty<HelpMatch>();
        }

        // Equal scores are ordered by id, and take is clamped to 1..10, so a take of 0 still
        // returns one match.
        return _articles
            .Select(a => new HelpMatch(a, Score(a, words)))
            .Where(m => m.Score > 0)
            .OrderByDescending(m => m.Score)
            .ThenBy(m => m.Article.Id, StringComparer.Ordinal)
            .Take(Math.Clamp(take, 1, 10))
            .ToList();
    }

    /// <summary>
    /// The reference text for the support assistant, capped so a long manual never floods
    /// the prompt.
    /// </summary>
    public string BuildReference(string query, int maxArticles = 3, int maxChars = 4500)
    {
        var builder = new StringBuilder();
        foreach (var match in Search(query, maxArticles))
        {
            var chunk = $"## {match.Article.Title}\n{match.Article.Body}\n\n";
            // A chunk that would pass the cap is cut to the remaining room and the loop stops,
            // e.g. 4400 chars built, a 300-char chunk and a 4500 cap append only 100 chars; the
            // final Trim can shorten further.
            if (builder.Length + chunk.Length > maxChars)
            {
                builder.Append(chunk.AsSpan(0, Math.Max(0, maxChars - builder.Length)));
                break;
            }

            builder.Append(chunk);
        }

        return builder.ToString().Trim();
    }

    /// <summary>
    /// Each distinct query word adds 5 for a title hit, 4 if any keyword contains it, and its body
    /// count capped at 5, so one word adds at most 14; hits are substring matches, so a stem like
    /// "zasad" also hits "zasady".
    /// </summary>
    private static double Score(HelpArticle article, IReadOnlyList<string> words)
    {
        var title = Fold(article.Title);
        var keywords = article.Keywords.Select(Fold).ToList();
        var body = Fold(article.Body);
        double score = 0;
        foreach (var word in words)
        {
            if (title.Contains(word, StringComparison.Ordinal))
            {
                score += 5;
            }

            if (keywords.Any(k => k.Contains(word, StringComparison.Ordinal)))
            {
                score += 4;
            }

            var hits = CountOccurrences(body, word);
            score += Math.Min(hits, 5);
        }

        return score;
    }

    private static int CountOccurrences(string text, string word)
    {
        var count = 0;
        var index = 0;
        // Advancing by the word length counts non-overlapping hits, e.g. "aa" in "aaaa" counts 2.
        while ((index = text.IndexOf(word, index, StringComparison.Ordinal)) >= 0)
        {
            count++;
            index += word.Length;
        }

        return count;
    }

    internal static IEnumerable<string> SignificantWords(string text)
    {
        // Length is checked after stemming, dropping one- and two-letter tokens; Distinct keeps a
        // repeated word from scoring twice.
        return Tokens(text).Where(w => w.Length >= 3 && !StemmedStopwords.Contains(w)).Distinct();
    }

    private static IEnumerable<string> Tokens(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return Array.Empty<string>();
        }

        var folded = Fold(text);
        var builder = new StringBuilder();
        var tokens = new List<string>();
        foreach (var c in folded)
        {
            if (char.IsLetterOrDigit(c))
            {
                builder.Append(c);
            }
            else if (builder.Length > 0)
            {
                tokens.Add(Stem(builder.ToString()));
                builder.Clear();
            }
        }

        if (builder.Length > 0)
        {
            tokens.Add(Stem(builder.ToString()));
        }

        return tokens;
    }

    private static string Stem(string word)
    {
        // Only words over five letters lose their last letter, e.g. "zasady" becomes "zasad" while
        // "zasad" stays, so both meet.
        if (word.Length <= 5)
        {
            return word;
        }

        return word[..^1];
    }

    /// <summary>
    /// ł is swapped by hand because it has no decomposition; FormD splits other accents into marks
    /// that are removed, e.g. "Żółć" becomes "zolc".
    /// </summary>
    internal static string Fold(string text) =>
        string.Concat(text.ToLowerInvariant().Replace('ł', 'l').Normalize(NormalizationForm.FormD)
            .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark))
            .Normalize(NormalizationForm.FormC);

    /// <summary>
    /// Entries are written already folded, without diacritics, because they are compared against
    /// folded tokens.
    /// </summary>
    private static readonly HashSet<string> Stopwords = new(StringComparer.Ordinal)
    {
        "czy", "jak", "jaki", "jaka", "jakie", "jest", "sie", "nie", "tak", "oraz", "dla", "przy",
        "ktore", "ktora", "ktory", "tego", "tych", "ten", "ale", "aby", "bez", "mam", "mamy", "moge",
        "mozna", "mozesz", "gdzie", "kiedy", "dlaczego", "ile", "wiec", "sama", "sam", "same", "juz",
        "tez", "aplikacja", "aplikacji", "aplikacje", "program", "programu", "mnie", "moja", "moje",
        "moj", "the", "how", "can", "what", "does", "and", "for",
    };

    // Stemmed once, as the tokens are, so a stopword longer than five letters still matches.
    private static readonly HashSet<string> StemmedStopwords = Stopwords.Select(Stem).ToHashSet(StringComparer.Ordinal);
}
