using System.Globalization;
using System.Reflection;
using System.Text;
using Garnorix.MailAi.Domain.Ai;

namespace Garnorix.MailAi.Ai.Help;

/// <summary>
/// One piece of the built-in manual. <see cref="Keywords"/> are hand-picked synonyms: a user asks
/// about "delegating someone", the manual says "grant an inbox", and no amount of stemming bridges
/// that gap on its own.
/// </summary>
public sealed record HelpArticle(
    string Id,
    string Title,
    IReadOnlyList<string> Keywords,
    string Body);

public sealed record HelpMatch(HelpArticle Article, double Score);

/// <summary>
/// The application manual, loaded from the embedded <c>help/*.md</c> resources.
///
/// <para>
/// Retrieval is deliberately plain scoring over the words of the question, with no embedding model
/// and no network call: the corpus is a few dozen short articles, the assistant already pays for
/// one generation per question, and a scoring function can be reviewed against a list of questions
/// and their expected articles. A vector index would add a second moving part whose misses nobody
/// could explain.
/// </para>
/// </summary>
public sealed class HelpLibrary
{
    public HelpLibrary(IReadOnlyList<HelpArticle> articles) => this.Articles = articles;

    public IReadOnlyList<HelpArticle> Articles { get; }

    /// <summary>
    /// Every <c>help/*.md</c> resource is an article: a file's name minus its extension is its id,
    /// and its first <c>#</c> heading is its title. Adding an article is one file, no registration.
    /// </summary>
    public static HelpLibrary LoadEmbedded(Assembly? assembly = null)
    {
        assembly ??= typeof(HelpLibrary).Assembly;
        var articles = new List<HelpArticle>();
        // Ordinal order keeps Articles, and with it every later result, independent of how the
        // assembly lists its resources.
        foreach (var name in assembly.GetManifestResourceNames()
                     .Where(n => n.StartsWith("help/", StringComparison.Ordinal) && n.EndsWith(".md", StringComparison.Ordinal))
                     .Order(StringComparer.Ordinal))
        {
            using var stream = assembly.GetManifestResourceStream(name);
            // The name came from GetManifestResourceNames, so a stream exists for it.
            using var reader = new StreamReader(stream!, Encoding.UTF8);
            // For example, "help/archive.md" gives the id "archive".
            articles.Add(Parse(name["help/".Length..^".md".Length], reader.ReadToEnd()));
        }
        return new HelpLibrary(articles);
    }

    /// <summary>
    /// A manual written in prose rather than pasted out of a PDF. The title is the first
    /// <c># heading</c>; a line <c>Keywords: a, b, c</c> is taken out of the body — the reader
    /// should not see our indexes. Exposed for tests, which otherwise need the real resources.
    /// </summary>
    public static HelpArticle Parse(string id, string markdown)
    {
        var lines = markdown.ReplaceLineEndings("\n").Split('\n').ToList();
        var title = id;
        // The heading counts as the title only on the very first line. A leading blank line leaves
        // the id as the title.
        if (lines.Count > 0 && lines[0].StartsWith("# ", StringComparison.Ordinal))
        {
            title = lines[0][2..].Trim();
            lines.RemoveAt(0);
        }
        var keywords = new List<string>();
        // Both the English and the Polish label are recognised. Only the first such line is
        // removed, and any later one stays in the body.
        var keywordsLine = lines.FindIndex(l => l.StartsWith("Keywords:", StringComparison.OrdinalIgnoreCase)
                                                || l.StartsWith("Słowa kluczowe:", StringComparison.OrdinalIgnoreCase));
        if (keywordsLine >= 0)
        {
            // Everything after the first colon is split on commas. "Keywords: a, b, ,c" gives
            // ["a", "b", "c"]. Keywords are stored unfolded and folded only when scoring.
            keywords.AddRange(lines[keywordsLine][(lines[keywordsLine].IndexOf(':', StringComparison.Ordinal) + 1)..]
                .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
            lines.RemoveAt(keywordsLine);
        }
        return new HelpArticle(id, title, keywords, string.Join('\n', lines).Trim());
    }

    /// <summary>
    /// Best articles for a question, most relevant first.
    ///
    /// <para>
    /// The body counts too, not only the title and keywords: a manual speaks in its own voice and
    /// "Archive" may never appear as that exact word. Each distinct word present in the article
    /// counts once for the title, once for the keywords and once per occurrence in the body — capped,
    /// so a 1.5 kB article that repeats a common tax term ninety times is not unbeatable, while an
    /// article that actually covers the subject cannot be out-scored by writing the most.
    /// Ids break ties, so the result never depends on the order the embedded resources come in.
    /// </para>
    /// </summary>
    public IReadOnlyList<HelpMatch> Search(string query, int take = 3)
    {
        var words = SignificantWords(query).ToList();
        // A question made only of stopwords or words shorter than three letters matches nothing,
        // and BuildReference then returns an empty string.
        if (words.Count == 0)
        {
            return [];
        }
        return this.Articles
            .Select(a => new HelpMatch(a, Score(a, words)))
            .Where(m => m.Score > 0)
            .OrderByDescending(m => m.Score)
            .ThenBy(m => m.Article.Id, StringComparer.Ordinal)
            .Take(Math.Clamp(take, 1, 10))
            .ToList();
    }

    /// <summary>
    /// The reference handed to the model, built from the best matching articles and cut at
    /// <paramref name="maxChars"/>.
    /// </summary>
    public string BuildReference(string query, int maxArticles = 3, int maxChars = 4500)
    {
        var sb = new StringBuilder();
        foreach (var match in this.Search(query, maxArticles))
        {
            var block = $"## {match.Article.Title}\n{match.Article.Body}\n\n";
            // With maxChars 4500, 4000 characters already written and a 900-character block, only
            // the first 500 characters are appended and the loop stops. A smaller later article is
            // never tried.
            if (sb.Length + block.Length > maxChars)
            {
                // Zero or negative maxChars gives an empty reference. The final Trim can make the
                // result shorter than maxChars.
                sb.Append(block.AsSpan(0, Math.Max(0, maxChars - sb.Length)));
                break;
            }
            sb.Append(block);
        }
        return sb.ToString().Trim();
    }

    private static double Score(HelpArticle article, IReadOnlyList<string> words)
    {
        // Folded the same way the question was, so diacritics and the stroked letter do not decide
        // whether "Tytuł" matches "tytul".
        var title = Fold(article.Title);
        var keywords = article.Keywords.Select(Fold).ToList();
        var body = Fold(article.Body);
        double score = 0;
        foreach (var word in words)
        {
            // This is a substring test, so a question word also matches longer title words that
            // contain it. A word found in the title, in a keyword and seven times in the body
            // scores 5 + 4 + 5 = 14.
            if (title.Contains(word, StringComparison.Ordinal))
            {
                score += 5;
            }
            // Matching several keywords still adds 4 only once per question word.
            if (keywords.Any(k => k.Contains(word, StringComparison.Ordinal)))
            {
                score += 4;
            }
            score += Math.Min(CountOccurrences(body, word), 5);
        }
        return score;
    }

    private static int CountOccurrences(string text, string word)
    {
        int count = 0, start = 0;
        while ((start = text.IndexOf(word, start, StringComparison.Ordinal)) >= 0)
        {
            count++;
            // Counting resumes after the match, so overlaps are not counted: "aa" occurs twice in
            // "aaaaa", not four times.
            start += word.Length;
        }
        return count;
    }

    internal static IEnumerable<string> SignificantWords(string text) =>
        Tokens(text).Where(w => w.Length >= 3 && !StemmedStopwords.Contains(w)).Distinct();

    private static IEnumerable<string> Tokens(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }
        var folded = Fold(text);
        var words = new List<string>();
        var sb = new StringBuilder();
        foreach (var ch in folded)
        {
            if (char.IsLetterOrDigit(ch))
            {
                sb.Append(ch);
                continue;
            }
            if (sb.Length > 0)
            {
                // Only question words are stemmed, while article text stays whole. The shortened
                // question word is therefore found as a substring of fuller forms in the article.
                words.Add(Stem(sb.ToString()));
                sb.Clear();
            }
        }
        if (sb.Length > 0)
        {
            words.Add(Stem(sb.ToString()));
        }
        return words;
    }

    /// <summary>
    /// Drops the last letter of words longer than five characters, so that a declined form such as
    /// "załącznika" still finds "załącznik" by substring. Deliberately <b>not</b> applied to short
    /// words, which would conflate distinct ones.
    /// </summary>
    private static string Stem(string word) => word.Length <= 5 ? word : word[..^1];

    /// <summary>
    /// Lower-cased, without diacritics. Polish "ł" is not a combining character, so it has to be
    /// replaced rather than left to normalization — otherwise "łącznie" and "laczna" never meet.
    /// </summary>
    internal static string Fold(string text)
    {
        // Lower-casing must come first so that an upper-case Ł becomes ł before it is replaced.
        // NFD then splits the remaining accents into separate marks.
        var decomposed = text.ToLowerInvariant().Replace('ł', 'l').Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (var ch in decomposed)
        {
            // Only the separated accent marks are dropped, and letters, digits and punctuation are
            // kept.
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
            {
                sb.Append(ch);
            }
        }
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    // Matched against the folded and stemmed tokens.
    private static readonly HashSet<string> Stopwords = new(StringComparer.Ordinal)
    {
        "czy", "jak", "jaki", "jaka", "jakie", "jest", "sie", "nie", "tak", "oraz", "dla", "przy",
        "ktore", "ktora", "ktory", "tego", "tych", "ten", "ale", "aby", "bez", "mam", "mamy", "moge",
        "mozna", "mozesz", "gdzie", "kiedy", "dlaczego", "ile", "wiec", "sama", "sam", "same", "juz",
        "tez", "aplikacja", "aplikacji", "aplikacje", "program", "programu", "mnie", "moja", "moje",
        "moj", "the", "how", "can", "what", "does", "and", "for"
    };

    // Stemmed once, as the tokens are, so a stopword longer than five letters still matches.
    private static readonly HashSet<string> StemmedStopwords = Stopwords.Select(Stem).ToHashSet(StringComparer.Ordinal);
}

/// <summary>
/// Builds the assistant request: the manual goes in as reference text, and the user's question
/// goes in <c>Content</c>, never concatenated into the instructions.
/// </summary>
public static class SupportAssistantRequest
{
    /// <summary>
    /// The reference is rebuilt from the question on every call, so the manual's current search
    /// results decide what the model sees.
    /// </summary>
    public static AiTaskRequest Create(string question, HelpLibrary library, string idempotencyKey) => new()
    {
        Operation = AiOperationType.SupportAssistant,
        IdempotencyKey = idempotencyKey,
        Content = question,
        ReferenceText = library.BuildReference(question),
        Language = "pl",
    };
}
