/*
 * Backs the help screen. It copies the help service's articles into rows once and answers a query
 * either by local search or through the AI support assistant. It then shows the answer text
 * together with a label for where it came from. Both ask commands are enabled only while the query
 * is not blank, and the Query setter refreshes them.
 */
using Garnorix.MailAi.Application;
using Garnorix.MailAi.Application.Services;
using Garnorix.MailAi.Windows.Infrastructure;

namespace Garnorix.MailAi.Windows.ViewModels;

public sealed record HelpArticleRow(string Id, string Title, string Body);

public sealed class HelpViewModel : ObservableObject
{
    private readonly CoreServices _core;
    private readonly IUiHost _host;
    private HelpArticleRow? _selected;
    private bool _isAsking;
    private string _query = string.Empty;
    private string _answerText = string.Empty;
    private string _answerSource = string.Empty;

    public System.Collections.ObjectModel.ObservableCollection<HelpArticleRow> Articles { get; } = new();

    public HelpViewModel(CoreServices core, IUiHost host)
    {
        _core = core;
        _host = host;

        // Both predicates read the _query field, so their enablement changes only through the
        // RaiseCanExecuteChanged calls in the Query setter.
        AskLocalCommand = new RelayCommand(AskLocal, () => !string.IsNullOrWhiteSpace(_query));
        AskAssistantCommand = new AsyncRelayCommand(AskAssistantAsync, () => !string.IsNullOrWhiteSpace(_query));

        foreach (var article in core.Help.Articles)
        {
            Articles.Add(new HelpArticleRow(article.Id, article.Title, article.Body));
        }

        // Assigned to the field directly, so no change notification fires during construction; the
        // value is null when there are no articles.
        _selected = Articles.FirstOrDefault();
    }

    public RelayCommand AskLocalCommand { get; }
    public AsyncRelayCommand AskAssistantCommand { get; }

    public string Query
    {
        get => _query;
        set
        {
            if (SetProperty(ref _query, value))
            {
                AskLocalCommand.RaiseCanExecuteChanged();
                AskAssistantCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public HelpArticleRow? Selected
    {
        get => _selected;
        set => SetProperty(ref _selected, value);
    }

    public string AnswerText
    {
        get => _answerText;
        private set => SetProperty(ref _answerText, value);
    }

    public string AnswerSource
    {
        get => _answerSource;
        private set => SetProperty(ref _answerSource, value);
    }

    public bool IsAsking
    {
        get => _isAsking;
        private set => SetProperty(ref _isAsking, value);
    }

    private void AskLocal()
    {
        // Only the best match is used. If its Id has no row, Selected becomes null, and with no
        // match the selection stays as it was.
        var matches = _core.Help.Search(_query, take: 1);
        if (matches.Count > 0)
        {
            Selected = Articles.FirstOrDefault(a => a.Id == matches[0].Article.Id);
        }

        var answer = _core.Help.AnswerLocally(_query);
        AnswerText = answer.Text;
        AnswerSource = "Wyszukiwanie w dokumentacji (lokalne, bez limitu)";
    }

    private async Task AskAssistantAsync(CancellationToken ct)
    {
        IsAsking = true;
        try
        {
            // A failure propagates to AsyncRelayCommand, which reports it. The previous answer
            // then stays on screen, and the finally block still clears IsAsking.
            var answer = await _core.Help.AskAssistantAsync(_query, ct);
            AnswerText = answer.Text;
            // The simulation marker is added only when the AI provider is a mock, so the label
            // shows the answer did not come from a live model.
            AnswerSource = "Asystent wsparcia (AI) — odpowiedź liczy się do limitu" + (_core.AiRunner.Provider.IsMock ? " • symulacja" : string.Empty);
        }
        finally
        {
            IsAsking = false;
        }
    }
}
