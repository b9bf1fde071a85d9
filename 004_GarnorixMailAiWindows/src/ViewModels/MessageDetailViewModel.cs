/*
 * Holds what is shown for one opened message. `LoadAsync` fills the header, chooses which body
 * text to show from the body's source, and hands the detail and the AI-enabled privacy flag to the
 * AI panel and draft child models. When the AI panel reports a new draft, the active draft of the
 * current message is fetched into the draft model and the view switches to tab 2.
 */
using System.Globalization;
using Garnorix.MailAi.Application;
using Garnorix.MailAi.Application.Services;
using Garnorix.MailAi.Domain.Mail;
using Garnorix.MailAi.Windows.Infrastructure;

namespace Garnorix.MailAi.Windows.ViewModels;

public sealed class MessageDetailViewModel : ObservableObject
{
    private readonly CoreServices _core;
    private string _subject = string.Empty;
    private string _fromText = string.Empty;
    private string _dateText = string.Empty;
    private string _bodyText = string.Empty;
    private string _bodyNote = string.Empty;
    private string _analysisText = string.Empty;
    private bool _hasAttachments;
    private int _threadCount;
    /// <summary>
    /// Tab index: reset to 0 on each load and set to 2 after a draft is generated.
    /// </summary>
    private int _selectedTab;

    public MessageDetailViewModel(CoreServices core, IUiHost host)
    {
        _core = core;
        Ai = new AiPanelViewModel(core, host);
        Draft = new DraftViewModel(core, host);

        // The panel raises this only while the message the draft was generated for is still shown.
        Ai.DraftGenerated += async (_, _) =>
        {
            // Null until the first LoadAsync, so a draft event before any message is loaded is
            // ignored.
            if (_message is not null)
            {
                Draft.ReloadDraft(await _core.Drafts.GetActiveAsync(_message.Id));
                SelectedTab = 2;
            }
        };
    }

    public AiPanelViewModel Ai { get; }
    public DraftViewModel Draft { get; }
    private MailMessage? _message;

    /// <summary>
    /// Guid.Empty until a message is loaded.
    /// </summary>
    public Guid MessageId => _message?.Id ?? Guid.Empty;
    public string Subject { get => _subject; private set => SetProperty(ref _subject, value); }
    public string FromText { get => _fromText; private set => SetProperty(ref _fromText, value); }
    public string DateText { get => _dateText; private set => SetProperty(ref _dateText, value); }
    public string BodyText { get => _bodyText; private set => SetProperty(ref _bodyText, value); }
    public string BodyNote { get => _bodyNote; private set => SetProperty(ref _bodyNote, value); }
    public string AnalysisText { get => _analysisText; private set => SetProperty(ref _analysisText, value); }
    public bool HasAttachments { get => _hasAttachments; private set => SetProperty(ref _hasAttachments, value); }
    public int ThreadCount { get => _threadCount; private set => SetProperty(ref _threadCount, value); }
    public int SelectedTab { get => _selectedTab; set => SetProperty(ref _selectedTab, value); }

    public async Task LoadAsync(MessageDetail detail)
    {
        _message = detail.Message;
        // Privacy settings are read once per load, and their AiEnabled flag is passed to both
        // child models.
        var privacy = await _core.Privacy.GetAsync();
        // A blank or whitespace-only subject shows a placeholder instead.
        Subject = string.IsNullOrWhiteSpace(detail.Message.Subject) ? "(bez tematu)" : detail.Message.Subject!;
        FromText = string.IsNullOrEmpty(detail.Message.FromName)
            ? detail.Message.FromEmail
            : $"{detail.Message.FromName} <{detail.Message.FromEmail}>";
        // Shown in local time with Polish day and month names, whatever culture the system uses.
        DateText = detail.Message.ReceivedAt.ToLocalTime().ToString("dddd, d MMMM yyyy, HH:mm", new CultureInfo("pl-PL"));
        HasAttachments = detail.Message.HasAttachments;
        ThreadCount = detail.Thread.Count;
        AnalysisText = UiStrings.Analysis(detail.Message.AnalysisStatus);

        // Cached bodies show their text with a note about the encrypted cache. Unavailable bodies
        // fall back to the stored snippet, with a note that depends on the error code. Other
        // sources show the text with no note.
        switch (detail.Body.Source)
        {
            case BodySource.Cache:
                BodyText = detail.Body.Text ?? string.Empty;
                BodyNote = "Treść z lokalnej, zaszyfrowanej pamięci podręcznej.";
                break;
            case BodySource.Unavailable:
                BodyText = detail.Message.Snippet!;
                BodyNote = detail.Body.ErrorCode is "OFFLINE" or "PROVIDER_UNAVAILABLE"
                    ? "Treść wiadomości jest chwilowo niedostępna (brak połączenia z serwerem poczty). Pokazuję zapisany fragment."
                    : $"Nie udało się pobrać treści wiadomości (kod: {detail.Body.ErrorCode}). Pokazuję zapisany fragment.";
                break;
            default:
                BodyText = detail.Body.Text ?? string.Empty;
                BodyNote = string.Empty;
                break;
        }

        Ai.Load(detail, privacy.AiEnabled);
        Draft.Load(detail.Message, detail.Draft, privacy.AiEnabled);
        // Each newly loaded message opens on the first tab. MessageId is raised by hand because it
        // is computed from _message and has no setter.
        SelectedTab = 0;
        OnPropertyChanged(nameof(MessageId));
    }
}
