/*
 * Backs a panel that shows the stored AI results for the open message and runs new AI operations
 * on it. Load fills the text properties and the task list from the message's saved artifacts and
 * records which message is shown. RunCommand asks the core services for a preview and shows it in
 * a consent overlay. Only after the user confirms does it run the operation, carrying the
 * preview's hash. Fresh results go through the same formatting helpers that Load uses, so stored
 * and new results look alike. The shared _messageId links both paths: a run whose message has
 * since been replaced still reports its cost but leaves the panel untouched.
 */
using System.Collections.ObjectModel;
using Garnorix.MailAi.Ai;
using Garnorix.MailAi.Application;
using Garnorix.MailAi.Application.Services;
using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Windows.Infrastructure;

namespace Garnorix.MailAi.Windows.ViewModels;

/// <summary>
/// One row of the task list; all three values arrive already formatted for display by ApplyTasks.
/// </summary>
public sealed record TaskItemViewModel(string Title, string DueText, string ConfidenceText);

/// <summary>
/// Wyniki sztucznej inteligencji dla otwartej wiadomości, plus uruchamianie ręczne.
/// Każde uruchomienie najpierw pokazuje dokładnie, co zostanie wysłane i kto to zobaczy.
/// </summary>
public sealed class AiPanelViewModel : ObservableObject
{
    private readonly CoreServices _core;
    private readonly IUiHost _host;

    /// <summary>
    /// Id of the message passed to the latest Load; it stays Guid.Empty until then, which keeps
    /// RunCommand disabled.
    /// </summary>
    private System.Guid _messageId;
    private bool _aiEnabled;
    private string _summaryText = string.Empty;
    private string _threadSummaryText = string.Empty;
    private string _classificationText = string.Empty;
    /// <summary>
    /// Style key for the classification text: "muted" when there is no classification, otherwise
    /// chosen by category in ApplyClassification.
    /// </summary>
    private string _classificationTone = "muted";
    private string _toneIntentText = string.Empty;
    private bool _isRunning;
    private string _lastRunText = string.Empty;
    private string _runningText = string.Empty;

    public AiPanelViewModel(CoreServices core, IUiHost host)
    {
        _core = core;
        _host = host;
        // The command parameter is the operation to run. CanExecute requires AI to be enabled, a
        // loaded message and an AiOperationType parameter, so the cast in execute holds whenever
        // CanExecute is respected.
        RunCommand = new AsyncRelayCommand(
            (parameter, ct) => RunAsync((AiOperationType)parameter, ct),
            parameter => _aiEnabled && _messageId != System.Guid.Empty && parameter is AiOperationType);
        OpenPrivacyCommand = new RelayCommand(() => _host.Navigate(Section.Privacy));
    }

    public event System.EventHandler? DraftGenerated;

    public ObservableCollection<TaskItemViewModel> Tasks { get; } = new();
    public AsyncRelayCommand RunCommand { get; }
    public RelayCommand OpenPrivacyCommand { get; }

    public string SummaryText
    {
        get => _summaryText;
        private set => SetProperty(ref _summaryText, value);
    }

    public string ThreadSummaryText
    {
        get => _threadSummaryText;
        private set => SetProperty(ref _threadSummaryText, value);
    }

    public string ClassificationText
    {
        get => _classificationText;
        private set => SetProperty(ref _classificationText, value);
    }

    public string ClassificationTone
    {
        get => _classificationTone;
        private set => SetProperty(ref _classificationTone, value);
    }

    public string ToneIntentText
    {
        get => _toneIntentText;
        private set => SetProperty(ref _toneIntentText, value);
    }

    public string LastRunText
    {
        get => _lastRunText;
        private set => SetProperty(ref _lastRunText, value);
    }

    public string RunningText
    {
        get => _runningText;
        private set => SetProperty(ref _runningText, value);
    }

    public bool AiEnabled
    {
        get => _aiEnabled;
        private set
        {
            // RunCommand is re-evaluated only when the flag actually changes value.
            if (SetProperty(ref _aiEnabled, value))
            {
                RunCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsRunning
    {
        get => _isRunning;
        private set => SetProperty(ref _isRunning, value);
    }

    /// <summary>
    /// This is computed, so it raises no change notification by itself; Load and RunAsync raise it
    /// explicitly after they change results.
    /// </summary>
    public bool HasAnyResult => !string.IsNullOrEmpty(SummaryText)
        || !string.IsNullOrEmpty(ThreadSummaryText)
        || !string.IsNullOrEmpty(ClassificationText)
        || Tasks.Count > 0
        || !string.IsNullOrEmpty(ToneIntentText);

    /// <summary>
    /// Replaces every displayed result with the artifacts stored for detail. A missing artifact
    /// clears its field (empty text, muted classification, empty task list), so no value from the
    /// previous message remains; LastRunText is cleared as well.
    /// </summary>
    public void Load(MessageDetail detail, bool aiEnabled)
    {
        _messageId = detail.Message.Id;
        AiEnabled = aiEnabled;
        SummaryText = detail.Artifacts.TryGetValue(AiArtifactType.Summary, out var summary) ? summary.Content : string.Empty;
        ThreadSummaryText = detail.Artifacts.TryGetValue(AiArtifactType.ThreadSummary, out var threadSummary) ? threadSummary.Content : string.Empty;
        ApplyClassification(detail.Artifacts.TryGetValue(AiArtifactType.Classification, out var classification) ? AiArtifactContent.ParseClassification(classification.Content) : null);
        var tone = detail.Artifacts.TryGetValue(AiArtifactType.ToneIntent, out var toneArtifact) ? AiArtifactContent.ParseToneIntent(toneArtifact.Content) : null;
        ToneIntentText = tone is null ? string.Empty : $"Ton: {tone.Tone}. Intencja: {tone.Intent}.";
        ApplyTasks(detail.Artifacts.TryGetValue(AiArtifactType.TaskList, out var tasks) ? AiArtifactContent.ParseTasks(tasks.Content) : System.Array.Empty<DetectedTask>());
        LastRunText = string.Empty;
        // Needed because changing _messageId does not notify the command, and the AiEnabled setter
        // raises this only when the flag changes.
        RunCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(HasAnyResult));
    }

    /// <summary>
    /// If the user declines in the consent overlay, the method returns before IsRunning is set, so
    /// nothing is run and no banner appears. Exceptions from PreviewAsync or RunAsync are not
    /// caught here; the finally block only resets the running state.
    /// </summary>
    private async Task RunAsync(AiOperationType operation, System.Threading.CancellationToken cancellationToken)
    {
        var request = new AiRunRequest { MessageId = _messageId, Operation = operation };
        var preview = await _core.Ai.PreviewAsync(request, cancellationToken);
        var consent = new ConsentViewModel(UiStrings.Operation(operation), preview);
        // ShowAsync yields the bool that ConsentViewModel completes with, which is true only
        // through ConfirmCommand; that command is disabled when the usage limit is reached.
        if (!await _host.ShowAsync(consent))
        {
            return;
        }

        IsRunning = true;
        RunningText = UiStrings.Operation(operation) + "…";
        try
        {
            // The confirmed run reuses the same request and adds the hash of the preview the user
            // approved.
            var result = await _core.Ai.RunAsync(request with
            {
                UserConfirmedPreview = true,
                ConfirmedPreviewHash = preview.PreviewHash
            }, cancellationToken);
            // A run for a message that is no longer shown leaves the panel alone; its results are
            // stored and appear when that message is opened again.
            var stillShown = _messageId == request.MessageId;
            if (stillShown)
            {
                Apply(result);
            }

            // The token figure is input plus output, so 1200 input and 300 output tokens show as
            // 1500. The simulation suffix is added for a mock provider. This text is set even when
            // the run's message is no longer shown.
            LastRunText = $"{UiStrings.Operation(operation)}: {result.Task.Usage.InputTokens + result.Task.Usage.OutputTokens} tokenów, koszt {UiStrings.Money(result.Task.ActualCostUsd)}"
                + (_core.AiRunner.Provider.IsMock ? " (symulacja)" : string.Empty);
            _host.Notify($"{UiStrings.Operation(operation)} — gotowe.", BannerKind.Success);

            // The draft event fires only when the run's message is still the one shown.
            if (result.Draft is not null && stillShown)
            {
                DraftGenerated?.Invoke(this, System.EventArgs.Empty);
            }
        }
        finally
        {
            IsRunning = false;
            RunningText = string.Empty;
            // HasAnyResult is refreshed even when the run threw.
            OnPropertyChanged(nameof(HasAnyResult));
        }
    }

    /// <summary>
    /// Routes the result to the one property that matches its operation. Operations not listed
    /// here, and a ToneIntent result without tone data, leave the panel unchanged.
    /// </summary>
    private void Apply(AiRunResult result)
    {
        switch (result.Task.Operation)
        {
            case AiOperationType.MessageSummary:
                SummaryText = result.Task.Content;
                break;
            case AiOperationType.ThreadSummary:
                ThreadSummaryText = result.Task.Content;
                break;
            case AiOperationType.Classification:
                ApplyClassification(result.Task.Classification);
                break;
            case AiOperationType.ExtractTasks:
                ApplyTasks(result.Task.Tasks);
                break;
            case AiOperationType.ToneIntent:
                if (result.Task.ToneIntent is { } tone)
                {
                    ToneIntentText = $"Ton: {tone.Tone}. Intencja: {tone.Intent}.";
                }

                break;
        }
    }

    private void ApplyClassification(ClassificationResult? classification)
    {
        if (classification is null)
        {
            ClassificationText = string.Empty;
            ClassificationTone = "muted";
            return;
        }

        // The rationale goes on its own line and is left out when it is blank.
        var reason = string.IsNullOrWhiteSpace(classification.Rationale) ? string.Empty : "\n" + classification.Rationale;
        // Confidence uses the P0 format, so 0.87 shows as roughly "87%", with the exact spacing
        // depending on the current culture.
        ClassificationText = $"{UiStrings.Category(classification.Category)}"
            + $" • priorytet: {UiStrings.Priority(classification.Priority)}"
            + $" • pewność {classification.Confidence:P0}"
            + reason;
        // SpamSecurity maps to "danger", ContractType and Invoice map to "warning", and every
        // other category maps to "info".
        ClassificationTone = classification.Category switch
        {
            MessageCategory.SpamSecurity => "danger",
            MessageCategory.ContractType or MessageCategory.Invoice => "warning",
            _ => "info"
        };
    }

    private void ApplyTasks(IReadOnlyList<DetectedTask> tasks)
    {
        // The list is replaced as a whole rather than merged with earlier tasks.
        Tasks.Clear();
        foreach (var task in tasks)
        {
            // A due date is formatted as day.month.four-digit year, and a missing date gets the
            // no-deadline text. Confidence 0.9 shows as about "90%".
            Tasks.Add(new TaskItemViewModel(
                task.Title,
                task.DueDate is { } due ? $"termin: {due:dd.MM.yyyy}" : "bez wskazanego terminu",
                $"{task.Confidence:P0}"));
        }
    }
}
