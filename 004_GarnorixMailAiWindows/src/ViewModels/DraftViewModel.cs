/*
 * Drives the reply-draft panel for one opened mail message. Load sets the message, the draft and
 * the AI flag, and every command decides whether it can run by reading that state. Each async
 * command calls a draft or AI service, then passes the returned draft to ReloadDraft, which
 * re-runs Load, clears the dirty flag and re-notifies every derived property and command through
 * Refresh. AI runs first show a preview and consent dialog before the real request. An improved
 * text is held in ImprovedProposal until the user applies it to Text.
 */
using Garnorix.MailAi.Application;
using Garnorix.MailAi.Application.Services;
using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Domain.Mail;
using Garnorix.MailAi.Windows.Infrastructure;

namespace Garnorix.MailAi.Windows.ViewModels;

public sealed class DraftViewModel : ObservableObject
{
    private readonly CoreServices _core;
    private readonly IUiHost _host;
    private MailMessage? _message;
    private DraftReply? _draft;
    /// <summary>
    /// True when the editor text differs ordinally from the stored draft content; it enables Save
    /// and blocks Send, and Load resets it to false.
    /// </summary>
    private bool _isDirty;
    private string _text = string.Empty;
    private string _improvedProposal = string.Empty;

    public DraftViewModel(CoreServices core, IUiHost host)
    {
        _core = core;
        _host = host;
        // These predicates tie the commands to the draft status: a blank draft only when none
        // exists, editing commands only for Proposed or Approved, Approve only from Proposed, and
        // Send only for an Approved draft with no unsaved edits.
        CreateBlankCommand = new AsyncRelayCommand(CreateBlankAsync, () => _message is not null && _draft is null);
        GenerateCommand = new AsyncRelayCommand(GenerateAsync, () => _message is not null && AiEnabled);
        ImproveCommand = new AsyncRelayCommand(ImproveAsync, () => _draft is { Status: DraftStatus.Proposed or DraftStatus.Approved } && AiEnabled && !string.IsNullOrWhiteSpace(_text));
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => _draft is { Status: DraftStatus.Proposed or DraftStatus.Approved } && _isDirty);
        ApproveCommand = new AsyncRelayCommand(ApproveAsync, () => _draft is { Status: DraftStatus.Proposed } && !string.IsNullOrWhiteSpace(_text));
        SendCommand = new AsyncRelayCommand(SendAsync, () => _draft is { Status: DraftStatus.Approved } && !_isDirty);
        DiscardCommand = new AsyncRelayCommand(DiscardAsync, () => _draft is { Status: DraftStatus.Proposed or DraftStatus.Approved });
        ApplyImprovementCommand = new RelayCommand(ApplyImprovement, () => !string.IsNullOrEmpty(_improvedProposal));
        DismissImprovementCommand = new RelayCommand(() => ImprovedProposal = string.Empty);
    }

    public AsyncRelayCommand CreateBlankCommand { get; }
    public AsyncRelayCommand GenerateCommand { get; }
    public AsyncRelayCommand ImproveCommand { get; }
    public AsyncRelayCommand SaveCommand { get; }
    public AsyncRelayCommand ApproveCommand { get; }
    public AsyncRelayCommand SendCommand { get; }
    public AsyncRelayCommand DiscardCommand { get; }
    public RelayCommand ApplyImprovementCommand { get; }
    public RelayCommand DismissImprovementCommand { get; }

    public bool AiEnabled { get; private set; }

    public string Text
    {
        get => _text;
        set
        {
            // The dirty flag is recomputed only when SetProperty reports a change and a draft is
            // loaded, so typing back the saved content clears it; for example, editing "Hi" to
            // "Hi!" and back to "Hi" leaves the draft clean.
            if (SetProperty(ref _text, value) && _draft is not null)
            {
                _isDirty = !string.Equals(value, _draft.Content, StringComparison.Ordinal);
                Refresh();
            }
        }
    }

    public string ImprovedProposal
    {
        get => _improvedProposal;
        private set
        {
            // HasImprovement and ApplyImprovementCommand's predicate both read the backing field,
            // so both are notified on each change.
            if (SetProperty(ref _improvedProposal, value))
            {
                ApplyImprovementCommand.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(HasImprovement));
            }
        }
    }

    public bool HasImprovement => !string.IsNullOrEmpty(_improvedProposal);
    public bool HasDraft => _draft is not null;
    public bool IsEditable => _draft is { Status: DraftStatus.Proposed or DraftStatus.Approved };

    public string StatusText
    {
        get
        {
            if (_draft is null) return "Brak szkicu";
            var text = UiStrings.Draft(_draft.Status);
            if (_draft.CreatedBy == DraftAuthor.Ai) text += " (przygotowany przez AI)";
            if (_isDirty) text += " — niezapisane zmiany";
            return text;
        }
    }

    /// <summary>
    /// With no draft the status is null, which falls to the default arm and yields "info".
    /// </summary>
    public string StatusTone => _draft?.Status switch
    {
        DraftStatus.Approved or DraftStatus.Sent => "success",
        DraftStatus.Discarded => "muted",
        _ => "info"
    };

    public bool HasPlaceholders => DraftService.HasUnfilledPlaceholders(_text);

    public string RecipientText => _message is null ? string.Empty : $"Do: {_message.FromName ?? _message.FromEmail} <{_message.FromEmail}>";

    public void Load(MailMessage message, DraftReply? draft, bool aiEnabled)
    {
        _message = message;
        // A discarded draft is treated as no draft at all, which makes CreateBlankCommand
        // available again.
        _draft = draft is { Status: DraftStatus.Discarded } ? null : draft;
        AiEnabled = aiEnabled;
        // The field is written directly to skip the Text setter's dirty check; the explicit
        // notifications below update the view instead.
        _text = _draft?.Content ?? string.Empty;
        _isDirty = false;
        ImprovedProposal = string.Empty;
        OnPropertyChanged(nameof(Text));
        OnPropertyChanged(nameof(AiEnabled));
        Refresh();
    }

    /// <summary>
    /// Keeps the current message and AI flag and swaps only the draft; it does nothing before the
    /// first Load.
    /// </summary>
    public void ReloadDraft(DraftReply? draft)
    {
        if (_message is null) return;
        Load(_message, draft, AiEnabled);
    }

    private async Task CreateBlankAsync(CancellationToken ct)
    {
        ReloadDraft(await _core.Drafts.CreateManualAsync(_message!.Id, string.Empty, ct));
    }

    private async Task GenerateAsync(CancellationToken ct)
    {
        await RunAiAsync(AiOperationType.CreateDraft, draftText: null, ct);
    }

    private async Task ImproveAsync(CancellationToken ct)
    {
        await RunAiAsync(AiOperationType.ImproveDraft, draftText: _text, ct);
    }

    private async Task RunAiAsync(AiOperationType operation, string? draftText, CancellationToken ct)
    {
        var request = new AiRunRequest { MessageId = _message!.Id, Operation = operation, DraftText = draftText };

        // First pass: show the user exactly what would be sent.
        var preview = await _core.Ai.PreviewAsync(request, ct);
        // The run stops here unless the consent dialog returns true, so nothing reaches the AI
        // service without the user approving the preview.
        var consented = await _host.ShowAsync<bool>(new ConsentViewModel(UiStrings.Operation(operation), preview));
        if (!consented) return;

        // The with expression copies the previewed request, so the run uses the same message,
        // operation and text the user consented to, only flagged as confirmed.
        var result = await _core.Ai.RunAsync(request with { UserConfirmedPreview = true }, ct);
        // Another message opened meanwhile keeps its own draft; this one is stored with its message.
        if (_message?.Id != request.MessageId) return;

        // A CreateDraft result with no draft matches neither branch and leaves the panel
        // unchanged.
        if (operation == AiOperationType.CreateDraft && result.Draft is not null)
        {
            ReloadDraft(result.Draft);
            _host.Notify("Szkic odpowiedzi jest gotowy. Przejrzyj go i uzupełnij miejsca oznaczone [UZUPEŁNIJ: …].", BannerKind.Success);
        }
        else if (operation == AiOperationType.ImproveDraft)
        {
            // The improvement goes to the proposal, not to Text, so the draft stays unchanged and
            // clean until the user applies it.
            ImprovedProposal = result.Task.Content;
            _host.Notify("Propozycja poprawionego tekstu jest poniżej. Decydujesz, czy ją zastosować.", BannerKind.Info);
        }
    }

    private void ApplyImprovement()
    {
        // Assigning through Text runs the dirty check, so an applied proposal that differs from
        // the saved content marks the draft as unsaved.
        Text = _improvedProposal;
        ImprovedProposal = string.Empty;
    }

    private async Task SaveAsync(CancellationToken ct)
    {
        ReloadDraft(await _core.Drafts.SaveEditAsync(_draft!.Id, _text, ct));
        _host.Notify("Szkic zapisany.", BannerKind.Success);
    }

    private async Task ApproveAsync(CancellationToken ct)
    {
        var current = _draft!;
        // Unsaved edits are saved first, and approval uses the draft returned by that save, so the
        // approved content matches the editor.
        if (_isDirty) current = await _core.Drafts.SaveEditAsync(current.Id, _text, ct);
        ReloadDraft(await _core.Drafts.ApproveAsync(current.Id, true, ct));
        _host.Notify("Szkic zatwierdzony. Aby go wysłać, użyj przycisku „Wyślij”.", BannerKind.Success);
    }

    private async Task SendAsync(CancellationToken ct)
    {
        // The confirmation shows the recipient and the normalized subject; the service is called
        // with userConfirmedSend only after the user accepts.
        var confirmed = await _host.ConfirmAsync(
            "Wysłać odpowiedź?",
            $"Odpowiedź zostanie wysłana natychmiast.\n\n{RecipientText}\nTemat: Re: {MailThread.NormalizeSubject(_message!.Subject)}\n\nTej operacji nie można cofnąć.",
            "Wyślij teraz");
        if (!confirmed) return;

        ReloadDraft(await _core.Drafts.SendAsync(_draft!.Id, userConfirmedSend: true, ct));
        _host.Notify(_core.Options.IsSandbox
            ? "Odpowiedź „wysłana” w trybie testowym (nic nie opuściło komputera)."
            : "Odpowiedź wysłana.", BannerKind.Success);
    }

    private async Task DiscardAsync(CancellationToken ct)
    {
        var confirmed = await _host.ConfirmAsync("Odrzucić szkic?", "Szkic zostanie odrzucony i nie będzie można go wysłać.", "Odrzuć", danger: true);
        if (!confirmed) return;
        await _core.Drafts.DiscardAsync(_draft!.Id, ct);
        // Passing null clears the draft, text and dirty flag, so the panel returns to its no-draft
        // state.
        ReloadDraft(null);
    }

    /// <summary>
    /// Every property notified here is computed from _draft, _text, _isDirty or _message, so each
    /// must be re-raised whenever those fields change; ApplyImprovementCommand is raised separately
    /// because it is a RelayCommand, not part of the AsyncRelayCommand array.
    /// </summary>
    private void Refresh()
    {
        OnPropertyChanged(nameof(HasDraft));
        OnPropertyChanged(nameof(IsEditable));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(StatusTone));
        OnPropertyChanged(nameof(HasPlaceholders));
        OnPropertyChanged(nameof(RecipientText));
        foreach (var command in new[] { CreateBlankCommand, GenerateCommand, ImproveCommand, SaveCommand, ApproveCommand, SendCommand, DiscardCommand })
            command.RaiseCanExecuteChanged();
        ApplyImprovementCommand.RaiseCanExecuteChanged();
    }
}
