using Garnorix.MailAi.Ai.Help;

namespace Garnorix.MailAi.Application.Services;

/// <summary>
/// <para>
/// ENGLISH: The offline help center. Local documentation search must work without network
/// and without AI, so both the plain search and the "we found nothing" case live here; the AI
/// assisted answer is an optional layer over the local articles.
/// </para>
/// <para>
/// POLSKI: Lokalne centrum pomocy. Przeszukiwanie dokumentacji ma działać bez sieci i bez
/// AI, więc zwykłe szukanie i komunikat "nie znalazłem" żyją tutaj; odpowiedź z AI to warstwa
/// opcjonalna nakładana na lokalne artykuły.
/// </para>
/// </summary>
public sealed class HelpService
{
    private readonly HelpLibrary _library;
    private readonly AiWorkflowService _ai;

    public HelpService(HelpLibrary library, AiWorkflowService ai)
    {
        _library = library;
        _ai = ai;
    }

    public IReadOnlyList<HelpArticle> Articles => _library.Articles;

    /// <summary>
    /// ENGLISH: Local, offline documentation search.
    /// POLSKI: Lokalne, offline przeszukiwanie dokumentacji.
    /// </summary>
    public IReadOnlyList<HelpMatch> Search(string? query, int take = 3) =>
        _library.Search(query, take);

    /// <summary>
    /// ENGLISH: Offline answer built from the top local articles only. Used when AI is off - the
    /// user still gets documentation instead of a dead end.
    /// POLSKI: Odpowiedź offline zbudowana tylko z najlepszych lokalnych artykułów. Używana, gdy
    /// AI jest wyłączone - użytkownik i tak dostaje dokumentację zamiast ślepego końca.
    /// </summary>
    public HelpAnswer AnswerLocally(string? question)
    {
        // At most two articles are joined, to keep the offline answer short.
        var matches = _library.Search(question, take: 2);
        if (matches.Count == 0)
        {
            return new HelpAnswer(
                "Nie znalazłem tego w dokumentacji. Spróbuj użyć innych słów albo zgłoś problem do wsparcia.",
                UsedAi: false,
                null);
        }

        // Each match becomes its title, a newline and its body; matches are separated by a blank
        // line.
        var content = string.Join("\n\n", matches.Select(m => m.Article.Title + "\n" + m.Article.Body));
        return new HelpAnswer(content, UsedAi: false, null);
    }

    /// <summary>
    /// ENGLISH: Optional AI-assisted answer grounded in the local articles, for a
    /// question not tied to a message.
    /// POLSKI: Opcjonalna odpowiedź z AI na podstawie lokalnych artykułów, dla
    /// pytania niezwiązanego z wiadomością.
    /// </summary>
    public async Task<HelpAnswer> AskAssistantAsync(string? question, CancellationToken cancellationToken = default)
    {
        // The run is passed back with the answer so callers can inspect the AI result; UsedAi is
        // always true on this path.
        var run = await _ai.AskSupportAsync(question, _library, cancellationToken).ConfigureAwait(false);

        return new HelpAnswer(run.Content, UsedAi: true, run);
    }
}
