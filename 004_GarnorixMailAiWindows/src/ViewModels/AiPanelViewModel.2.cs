/*
 * Turns stored and fresh AI results for the open message into display text, and starts an AI
 * operation only after the user confirms a consent overlay. Load fills every text and the task
 * list from the message's stored artifacts and records which message is shown. RunAsync asks the
 * core service for a preview, shows it in a ConsentViewModel through the host, and only on
 * confirmation runs the request with UserConfirmedPreview set. It applies the result to the panel
 * only if the same message is still loaded. ConsentViewModel turns the preview into model, route,
 * cost, size, masking and limit texts, and disables confirmation once the limit is reached.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Garnorix.MailAi.Ai;
using Garnorix.MailAi.Application;
using Garnorix.MailAi.Application.Services;
using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Windows.Infrastructure;

namespace Garnorix.MailAi.Windows.ViewModels;

/// <summary>
/// The assistant panel on the message reader. Nothing runs until the user clicks an operation;
/// every run goes through the consent overlay first. Results are shown with clear
/// "AI-suggested" wording and the draft hand-off is signalled to the composer.
/// </summary>
public sealed class AiPanelViewModel : ObservableObject
{
    private readonly CoreServices _core;
    private readonly IUiHost _host;
    /// <summary>
    /// Guid.Empty means no message is loaded, and RunCommand cannot execute in that state.
    /// </summary>
    private Guid _messageId;
    private bool _aiEnabled;
    private bool _isRunning;
    private string _summaryText = string.Empty;
    private string _threadSummaryText = string.Empty;
    private string _classificationText = string.Empty;
    /// <summary>
    /// "muted" is the tone used whenever no classification is shown, and ApplyClassification resets
    /// to it on null.
    /// </summary>
    private string _classificationTone = "muted";
    private string _toneIntentText = string.Empty;
    private string _lastRunText = string.Empty;
    private string _runningText = string.Empty;

    public ObservableCollection<TaskItemViewModel> Tasks { get; } = new();

    public AiPanelViewModel(CoreServices core, IUiHost host)
    {
        _core = core;
        _host = host;
        // The command can execute only when AI is enabled, a message is loaded and the parameter
        // is an AiOperationType. The execute lambda relies on that check when it casts the
        // parameter with the null-forgiving operator.
        RunCommand = new AsyncRelayCommand(
            (p, ct) => RunAsync((AiOperationType)p!, ct),
            p => _aiEnabled && _messageId != Guid.Empty && p is AiOperationType);
        OpenPrivacyCommand = new RelayCommand(() => _host.Navigate(Section.Privacy));
    }

    /// <summary>Raised after a successful run that produced a draft; the draft lives in its own composer.</summary>
    public event EventHandler? DraftGenerated;

    public AsyncRelayCommand RunCommand { get; }
    public RelayCommand OpenPrivacyCommand { get; }

    public string SummaryText { get => _summaryText; private set => SetProperty(ref _summaryText, value); }
    public string ThreadSummaryText { get => _threadSummaryText; private set => SetProperty(ref _threadSummaryText, value); }
    public string ClassificationText { get => _classificationText; private set => SetProperty(ref _classificationText, value); }
    public string ClassificationTone { get => _classificationTone; private set => SetProperty(ref _classificationTone, value); }
    public string ToneIntentText { get => _toneIntentText; private set => SetProperty(ref _toneIntentText, value); }
    public string LastRunText { get => _lastRunText; private set => SetProperty(ref _lastRunText, value); }
    public string RunningText { get => _runningText; private set => SetProperty(ref _runningText, value); }

    public bool AiEnabled
    {
        get => _aiEnabled;
        private set
        {
            // SetProperty reports whether the value changed, so can-execute is re-raised only when
            // the flag actually flips.
            if (SetProperty(ref _aiEnabled, value)) RunCommand.RaiseCanExecuteChanged();
        }
    }

    public bool IsRunning { get => _isRunning; private set => SetProperty(ref _isRunning, value); }

    /// <summary>
    /// This is computed and raises no change of its own, so Load and RunAsync raise it by hand
    /// after updating the texts and tasks.
    /// </summary>
    public bool HasAnyResult =>
        !string.IsNullOrEmpty(SummaryText) || !string.IsNullOrEmpty(ThreadSummaryText) ||
        !string.IsNullOrEmpty(ClassificationText) || Tasks.Count > 0 || !string.IsNullOrEmpty(ToneIntentText);

    /// <summary>
    /// Replaces all panel state with the given message's stored artifacts. A missing artifact
    /// clears its text, so nothing from the previously shown message survives.
    /// </summary>
    public void Load(MessageDetail detail, bool aiEnabled)
    {
        _messageId = detail.Message.Id;
        AiEnabled = aiEnabled;
        SummaryText = detail.Artifacts.TryGetValue(AiArtifactType.Summary, out var summary) ? summary.Content : string.Empty;
        ThreadSummaryText = detail.Artifacts.TryGetValue(AiArtifactType.ThreadSummary, out var thread) ? thread.Content : string.Empty;
        ApplyClassification(detail.Artifacts.TryGetValue(AiArtifactType.Classification, out var classification)
            ? AiArtifactContent.ParseClassification(classification.Content) : null);
        // Yields an empty string both when the artifact is absent and when parsing it returns
        // null.
        ToneIntentText = detail.Artifacts.TryGetValue(AiArtifactType.ToneIntent, out var to)
            ? AiArtifactContent.ParseToneIntent(to.Content) is { } v ? $"Ton: {v.Tone}. Intencja: {v.Intent}." : string.Empty
            : string.Empty;
        var tasks = detail.Artifacts.TryGetValue(AiArtifactType.TaskExtraction, out var taskArtifact)
            ? AiArtifactContent.ParseTasks(taskArtifact.Content) : Array.Empty<DetectedTask>();
        ApplyTasks(tasks);
        LastRunText = string.Empty;
        // _messageId is set without a notifying setter, so can-execute must be re-raised here even
        // when AiEnabled did not change.
        RunCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(HasAnyResult));
    }

    private async Task RunAsync(AiOperationType operation, CancellationToken cancellationToken)
    {
        // The request is captured before any await, and its MessageId is compared with _messageId
        // afterwards to detect that the user opened another message meanwhile.
        var request = new AiRunRequest { MessageId = _messageId, Operation = operation };
        var preview = await _core.Ai.PreviewAsync(request, cancellationToken);
        var consent = new ConsentViewModel(UiStrings.Operation(operation), preview);
        // A cancelled overlay ends the method before IsRunning is set, so nothing is sent and the
        // panel is untouched.
        if (!await _host.ShowAsync(consent)) return;

        IsRunning = true;
        RunningText = $"{UiStrings.Operation(operation)}…";
        try
        {
            // The record is copied with the confirmation flag set. The preview was requested
            // without it.
            var result = await _core.Ai.RunAsync(request with { UserConfirmedPreview = true }, cancellationToken);
            // A run for a message that is no longer shown leaves the panel alone; its results are
            // stored and appear when that message is opened again.
            var stillShown = _messageId == request.MessageId;
            if (stillShown) Apply(result);
            // The usage line and the notification are updated even when another message is now
            // shown. For example, 1200 input and 300 output tokens show as 1500.
            LastRunText = $"{UiStrings.Operation(operation)}: {result.Task.Usage.InputTokens + result.Task.Usage.OutputTokens} tokenów, koszt {UiStrings.Money(result.Task.ActualCostUsd)}"
                          + (_core.AiRunner.Provider.IsMock ? " (symulacja)" : string.Empty);
            _host.Notify($"{UiStrings.Operation(operation)} — gotowe.", BannerKind.Success);
            // The event fires only for a result that carries a draft and whose message is still
            // shown.
            if (result.Draft is not null && stillShown) DraftGenerated?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            // There is no catch, so a failing preview or run propagates to the command. This block
            // still clears the running state and refreshes HasAnyResult.
            IsRunning = false;
            RunningText = string.Empty;
            OnPropertyChanged(nameof(HasAnyResult));
        }
    }

    private void Apply(AiRunResult result)
    {
        // An operation value not listed here leaves every panel text unchanged.
        switch (result.Task.Operation)
        {
            case AiOperationType.Summary:
                SummaryText = result.Task.Content;
                break;
            case AiOperationType.ThreadSummary:
                ThreadSummaryText = result.Task.Content;
                break;
            case AiOperationType.Classification:
                ApplyClassification(result.Task.Classification);
                break;
            case AiOperationType.TaskExtraction:
                ApplyTasks(result.Task.Tasks);
                break;
            // A null tone result keeps the previous text, whereas Load clears it.
            case AiOperationType.ToneIntent:
                if (result.Task.ToneIntent is { } tone)
                    ToneIntentText = $"Ton: {tone.Tone}. Intencja: {tone.Intent}.";
                break;
        }
    }

    private void ApplyClassification(ClassificationResult? classification)
    {
        // A null classification resets both the text and the tone, which Load relies on when no
        // artifact exists.
        if (classification is null)
        {
            ClassificationText = string.Empty;
            ClassificationTone = "muted";
            return;
        }
        // Confidence uses the P0 format, so 0.87 shows as a whole percent (87) in the current
        // culture's style. The rationale is added on its own line only when it is not blank.
        ClassificationText = $"{UiStrings.Category(classification.Category)} • priorytet: {UiStrings.Priority(classification.Priority)} • pewność {classification.Confidence:P0}"
                             + (string.IsNullOrWhiteSpace(classification.Rationale) ? string.Empty : "\n" + classification.Rationale);
        // Urgent and Suspicious map to danger. Review, Newsletter and Notification map to warning.
        // Every other category maps to info.
        ClassificationTone = classification.Category switch
        {
            MessageCategory.Urgent or MessageCategory.Suspicious => "danger",
            MessageCategory.Review or MessageCategory.Newsletter => "warning",
            MessageCategory.Notification => "warning",
            _ => "info",
        };
    }

    private void ApplyTasks(IReadOnlyList<DetectedTask> tasks)
    {
        // The collection is cleared and refilled item by item, so bound views see a reset followed
        // by one add per task.
        Tasks.Clear();
        foreach (var task in tasks)
            Tasks.Add(new TaskItemViewModel(
                task.Title,
                task.DueDate is { } d ? $"termin: {d:dd.MM.yyyy}" : "bez wskazanego terminu",
                $"{task.Confidence:P0}"));
    }
}

/// <summary>Confirmation overlay shown before every AI run: what is sent, where, cost, and any limit impact.</summary>
public sealed class ConsentViewModel : OverlayViewModel<bool>
{
    public ConsentViewModel(string operationTitle, AiPreviewResult preview)
    {
        OperationTitle = operationTitle;
        Preview = preview;
        // Confirm is disabled when the preview says the limit is reached. Cancel is always
        // available and completes the overlay with false.
        ConfirmCommand = new RelayCommand(() => Complete(true), () => !preview.LimitReached);
        CancelCommand = new RelayCommand(() => Complete(false));
    }

    public string OperationTitle { get; }
    public AiPreviewResult Preview { get; }

    /// <summary>The exact prepared text that will be transmitted (the user must be able to see it).</summary>
    public string Text => Preview.RenderedText;
    /// <summary>
    /// For backend routing, the server chooses the model, so no model name is shown. Otherwise the
    /// model name is shown, with a note when the provider is the mock.
    /// </summary>
    public string ModelText => Preview.Preview.ViaBackend
        ? "wybierany przez serwer GARNORIX"
        : Preview.Preview.Model + (Preview.Preview.IsMockProvider ? " (symulacja — bez prawdziwego modelu)" : string.Empty);
    /// <summary>
    /// The mock case is checked first, so a mock provider reports that nothing leaves the computer
    /// even if ViaBackend is set.
    /// </summary>
    public string RouteText => Preview.Preview.IsMockProvider
        ? "Odbiorca: nikt (symulacja na tym komputerze)"
        : Preview.Preview.ViaBackend
            ? "Odbiorca: serwer GARNORIX, który przekaże tekst dostawcy AI. Serwer nie zapisuje treści wiadomości ani odpowiedzi."
            : "Odbiorca: dostawca AI, bezpośrednio z tego komputera.";
    public bool IsMock => Preview.Preview.IsMockProvider;
    /// <summary>
    /// Backend runs show no money figure because the plan covers them. Direct runs show the
    /// estimated cost. Both show the token estimates.
    /// </summary>
    public string CostText => Preview.Preview.ViaBackend
        ? $"Koszt pokrywa Twój plan (~{Preview.Preview.EstimatedInputTokens} tokenów wejścia, do ~{Preview.Preview.ExpectedOutputTokens} wyjścia)"
        : $"Szacowany koszt: {UiStrings.Money(Preview.Preview.EstimatedCostUsd)} " +
          $"(~{Preview.Preview.EstimatedInputTokens} tokenów wejścia, do ~{Preview.Preview.ExpectedOutputTokens} wyjścia)";
    public string SizeText
    {
        get
        {
            var prepared = Preview.Preview.Input;
            var text = $"Wysyłane: {prepared.SentChars} z {prepared.OriginalChars} znaków";
            // The truncation note is appended only when the prepared input was cut to the
            // configured limit.
            return prepared.Truncated ? text + " — tekst został skrócony do ustawionego limitu" : text;
        }
    }
    public string MaskedText
    {
        get
        {
            var counts = Preview.Preview.Input.MaskedCounts;
            // Keys are sorted ordinally so the list order is stable. For example,
            // {"PHONE":1,"EMAIL":2} gives "2 × e-maile, 1 × telefony".
            return counts.Count == 0
                ? "Dane osobowe: nie wykryto lub maskowanie jest wyłączone"
                : "Zamaskowano: " + string.Join(", ", counts.OrderBy(c => c.Key, StringComparer.Ordinal).Select(c => $"{c.Value} × {Kind(c.Key)}"));
        }
    }
    public string LimitText
    {
        get
        {
            var entitlement = Preview.Entitlement;
            // Without entitlement data, there is no limit line at all.
            if (entitlement is null) return string.Empty;
            // The message counts this run as one unit. For example, Remaining 12 and Limit 50
            // yield "1 z 12 … (limit: 50)".
            return Preview.LimitReached
                ? "Limit użycia AI w tym okresie został wyczerpany — ta operacja nie zostanie wykonana."
                : $"Ta operacja zużyje 1 z {entitlement.Usage.Remaining} pozostałych w tym okresie (limit: {entitlement.Usage.Limit}).";
        }
    }
    public bool LimitReached => Preview.LimitReached;

    public RelayCommand ConfirmCommand { get; }
    public RelayCommand CancelCommand { get; }

    /// <summary>
    /// Known masking kinds get Polish plural labels, and any other key is shown exactly as given.
    /// </summary>
    internal static string Kind(string kind) => kind switch
    {
        "EMAIL" => "e-maile", "PHONE" => "telefony", "IBAN" => "numery IBAN", "CARD" => "karty",
        "PESEL" => "PESEL", "NIP" => "NIP", _ => kind,
    };
}
