using Garnorix.MailAi.Ai;
using Garnorix.MailAi.Ai.Help;

namespace Garnorix.MailAi.Application.Services;

/// <summary>An answer to a help question, with the AI result when the assistant produced it.</summary>
public sealed record HelpAnswer(string Text, bool UsedAi, AiTaskResult? AiResult);

/// <summary>
/// Help screen. The whole library is searchable without a network or a model;
/// the assistant is only asked when the user requests it.
/// </summary>
public sealed class HelpService
{
    private readonly HelpLibrary library;
    private readonly AiWorkflowService ai;

    public HelpService(HelpLibrary library, AiWorkflowService ai)
    {
        this.library = library;
        this.ai = ai;
    }

    public IReadOnlyList<HelpArticle> Articles => library.Articles;

    /// <summary>
    /// Returns at most three matches unless the caller asks for more.
    /// </summary>
    public IReadOnlyList<HelpMatch> Search(string query, int take = 3) =>
        library.Search(query, take);

    /// <summary>A local answer assembled from the best-matching articles.</summary>
    public HelpAnswer AnswerLocally(string question)
    {
        // At most two matches are used. Each becomes its title, a newline and its body, and
        // articles are separated by a blank line.
        IReadOnlyList<HelpMatch> matches = library.Search(question, take: 2);
        if (matches.Count == 0)
        {
            // Fixed fallback text when no article matches; the assistant is not consulted here.
            return new HelpAnswer(
                "Nie znalazłem tego w dokumentacji. Spróbuj użyć innych słów albo zgłoś problem do wsparcia.",
                UsedAi: false,
                AiResult: null);
        }

        string text = string.Join("\n\n", matches.Select(m => $"{m.Article.Title}\n{m.Article.Body}"));
        return new HelpAnswer(text, UsedAi: false, AiResult: null);
    }

    public async Task<HelpAnswer> AskAssistantAsync(string question, CancellationToken cancellationToken = default)
    {
        // The library goes along with the question. The answer is marked as AI-produced and keeps
        // the full result.
        AiTaskResult result = await ai.AskSupportAsync(question, library, cancellationToken).ConfigureAwait(false);
        return new HelpAnswer(result.Content, UsedAi: true, AiResult: result);
    }
}
