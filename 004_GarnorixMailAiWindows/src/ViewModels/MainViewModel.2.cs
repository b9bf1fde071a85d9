/*
 * Three view models for the Windows shell share one CoreServices instance. OnboardingViewModel
 * moves through steps 0 to LastStep, saves the user's choices, can add and sync a sample mailbox
 * in sandbox mode, and then completes its overlay with true. UsageViewModel fetches a fresh usage
 * overview and turns it into plan, period, notice and cost texts, a usage ratio and two row
 * collections. PrivacyViewModel loads the privacy and mailbox settings and saves again after each
 * property change. A _loading flag stops those saves while the settings load, and the destructive
 * cache and data actions report their results through the UI host.
 */
using System.Collections.ObjectModel;
using Garnorix.MailAi.Application;
using Garnorix.MailAi.Application.Services;
using Garnorix.MailAi.Application.Tasks;
using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Mail;
using Garnorix.MailAi.Windows.Infrastructure;

namespace Garnorix.MailAi.Windows.ViewModels;

/// <summary>First-run onboarding.</summary>
public sealed class OnboardingViewModel : OverlayViewModel<bool>
{
    private readonly CoreServices _core;
    /// <summary>
    /// Kept between 0 and LastStep, and changed only through the Step setter so that dependent
    /// properties and commands stay in step.
    /// </summary>
    private int _step;
    public const int LastStep = 2;

    public OnboardingViewModel(CoreServices core)
    {
        _core = core;
        // The can-execute check disables Next on the last step, and Math.Min still clamps a call
        // that arrives anyway: at step 2, Math.Min(3, 2) keeps 2.
        NextCommand = new RelayCommand(() => Step = Math.Min(Step + 1, LastStep), () => Step < LastStep);
        // Mirrors Next: Back is disabled at step 0, and Math.Max keeps the value from going below
        // 0.
        BackCommand = new RelayCommand(() => Step = Math.Max(Step - 1, 0), () => Step > 0);
        FinishCommand = new AsyncRelayCommand(FinishAsync);
    }

    public RelayCommand NextCommand { get; }
    public RelayCommand BackCommand { get; }
    public AsyncRelayCommand FinishCommand { get; }

    public int Step
    {
        get => _step;
        private set
        {
            // Only a real change raises the computed step flags and text and makes both commands
            // re-query CanExecute, so the enabled state of the buttons follows the current step.
            if (SetProperty(ref _step, value))
            {
                OnPropertyChanged(nameof(IsStep0));
                OnPropertyChanged(nameof(IsStep1));
                OnPropertyChanged(nameof(IsStep2));
                OnPropertyChanged(nameof(StepText));
                NextCommand.RaiseCanExecuteChanged();
                BackCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsStep0 => Step == 0;
    public bool IsStep1 => Step == 1;
    public bool IsStep2 => Step == 2;
    /// <summary>
    /// One-based for display: Step 1 gives "Krok 2 z 3".
    /// </summary>
    public string StepText => $"Krok {Step + 1} z {LastStep + 1}";

    /// <summary>
    /// Read from the options on each get rather than cached.
    /// </summary>
    public bool IsSandboxMode => _core.Options.IsSandbox;

    public string ModeText => _core.Options.IsSandbox
        ? "Pracujesz w trybie testowym (sandbox): przykładowa skrzynka, symulowany model AI i symulowane limity. Nic nie opuszcza komputera i nic nie kosztuje."
        : "Pracujesz w trybie produkcyjnym: aplikacja łączy się z serwerem GARNORIX w sprawie konta, limitów i rozliczeń.";

    private bool _enableAi;
    public bool EnableAi { get => _enableAi; set => SetProperty(ref _enableAi, value); }

    /// <summary>
    /// Defaults to true, so personal-data redaction is requested unless the user turns it off.
    /// </summary>
    private bool _redact = true;
    public bool Redact { get => _redact; set => SetProperty(ref _redact, value); }

    /// <summary>
    /// Defaults to true, but FinishAsync uses it only in sandbox mode.
    /// </summary>
    private bool _useSandboxMailbox = true;
    public bool UseSandboxMailbox { get => _useSandboxMailbox; set => SetProperty(ref _useSandboxMailbox, value); }

    private string _errorText = string.Empty;
    public string ErrorText { get => _errorText; private set => SetProperty(ref _errorText, value); }

    /// <summary>
    /// Saves the choices first, then optionally creates and syncs the sandbox account, and only
    /// then calls Complete(true). If any awaited call throws, Complete is never reached and the
    /// overlay stays open.
    /// </summary>
    private async Task FinishAsync(CancellationToken ct)
    {
        ErrorText = string.Empty;
        // Only the AI and redaction choices go to the onboarding service. The sandbox-mailbox
        // choice is acted on here instead.
        await _core.Onboarding.CompleteAsync(new OnboardingChoices
        {
            EnableAi = _enableAi,
            RedactPersonalData = _redact
        }, ct);

        // Both flags must be true, so in production mode the mailbox checkbox has no effect.
        if (_useSandboxMailbox && _core.Options.IsSandbox)
        {
            var account = await _core.Accounts.AddSandboxAccountAsync(ct: ct);
            // Syncs the new account by its Id before the overlay completes.
            await _core.Sync.SyncAccountAsync(account.Id, ct: ct);
        }
        Complete(true);
    }
}

public sealed class UsageViewModel : ObservableObject
{
    private readonly CoreServices _core;

    public UsageViewModel(CoreServices core)
    {
        _core = core;
        // Refresh reruns the whole load, including the server fetch and the local history query.
        RefreshCommand = new AsyncRelayCommand(LoadAsync);
    }

    public ObservableCollection<UsageRow> ByType { get; } = new();
    public ObservableCollection<OperationRow> Recent { get; } = new();
    public AsyncRelayCommand RefreshCommand { get; }

    private string _planText = string.Empty;
    public string PlanText { get => _planText; private set => SetProperty(ref _planText, value); }

    private string _periodText = string.Empty;
    public string PeriodText { get => _periodText; private set => SetProperty(ref _periodText, value); }

    private string _usageText = string.Empty;
    public string UsageText { get => _usageText; private set => SetProperty(ref _usageText, value); }

    private double _usedRatio;
    public double UsedRatio { get => _usedRatio; private set => SetProperty(ref _usedRatio, value); }

    private string _noticeText = string.Empty;
    public string NoticeText { get => _noticeText; private set => SetProperty(ref _noticeText, value); }

    private string _noticeTone = "muted";
    public string NoticeTone { get => _noticeTone; private set => SetProperty(ref _noticeTone, value); }

    private string _costText = string.Empty;
    public string CostText { get => _costText; private set => SetProperty(ref _costText, value); }

    private bool _isLoaded;
    public bool IsLoaded { get => _isLoaded; private set => SetProperty(ref _isLoaded, value); }

    public async Task LoadAsync(CancellationToken ct = default)
    {
        // forceRefresh is true on every load, so each load asks for fresh usage data.
        var overview = await _core.Usage.GetAsync(forceRefresh: true, ct);
        var entitlement = overview.Entitlement;

        // With no entitlement there are no plan figures: placeholder texts are shown and the bar
        // ratio is reset to 0.
        if (entitlement is null)
        {
            PlanText = "Brak informacji o planie";
            UsageText = "Połącz się z serwerem, aby zobaczyć plan i limit.";
            UsedRatio = 0;
        }
        else
        {
            PlanText = UiStrings.PlanTitle(entitlement);
            UsageText = $"Wykorzystano {entitlement.Usage.Used} z {entitlement.Usage.Limit} operacji AI (pozostało {entitlement.Usage.Remaining})";
            UsedRatio = entitlement.Usage.UsedRatio;
        }
        // Both period dates are converted to local time. The cancellation suffix appears only when
        // CancelAtPeriodEnd is true, and a null entitlement makes the ?. expression null, which
        // fails the == true test. The switch that follows takes the first matching flag in this
        // order: limit reached, limit warning, offline, stale entitlement, sandbox. For example,
        // an offline overview that has also reached its limit shows the "danger" notice. When no
        // flag matches, the notice is empty with a "muted" tone.
        PeriodText = $"Okres rozliczeniowy: {overview.PeriodStart.ToLocalTime():d MMM} – {overview.PeriodEnd.ToLocalTime():d MMM yyyy}" +
                     (entitlement?.CancelAtPeriodEnd == true ? " • subskrypcja zakończy się z końcem okresu" : string.Empty);

        (NoticeText, NoticeTone) = overview switch
        {
            { LimitReached: true } => ("Limit AI w tym okresie został wyczerpany. Poczta i operacje lokalne działają bez ograniczeń; AI wróci po odnowieniu okresu.", "danger"),
            { LimitWarning: true } => ("Zbliżasz się do limitu AI w tym okresie.", "warning"),
            { IsOffline: true } => ("Jesteś offline — pokazuję ostatnio zapamiętane dane. Operacje AI są wstrzymane.", "warning"),
            { EntitlementIsStale: true } => ("Dane planu są nieaktualne — odśwież po przywróceniu połączenia.", "warning"),
            { IsSandbox: true } => ("Tryb testowy: limit i koszty są symulowane, nic nie jest naliczane.", "info"),
            _ => (string.Empty, "muted")
        };

        // Cost and token totals come from the local operation registry, not the entitlement.
        // Sandbox mode adds a "symulacja" marker.
        CostText = $"Koszt w tym okresie (lokalny rejestr): {UiStrings.Money(overview.Local.CostUsd)} • " +
                   $"wejście {overview.Local.InputTokens} / wyjście {overview.Local.OutputTokens} tokenów" +
                   (overview.IsSandbox ? " • symulacja" : string.Empty);

        // Cleared and rebuilt on each load, one row per ByType entry. The format ":0" rounds the
        // average duration to a whole number, so 1234.6 becomes "1235 ms".
        ByType.Clear();
        foreach (var row in overview.Local.ByType)
            ByType.Add(new UsageRow(UiStrings.Operation(row.OperationType), row.Count,
                $"{row.InputTokens} / {row.OutputTokens}", UiStrings.Money(row.CostUsd), $"{row.AverageDurationMs:0} ms"));

        Recent.Clear();
        // Recent is already cleared, so if this query fails the history list stays empty. The
        // window runs from one year ago to one day ahead, with at most 25 operations.
        var history = await _core.Store.Operations.ListAsync(DateTimeOffset.UtcNow.AddYears(-1), DateTimeOffset.UtcNow.AddDays(1), 25, ct);
        foreach (var op in history)
        {
            // Mock operations get a "(symulacja)" marker, any error code is appended in
            // parentheses, and the cost falls back to the estimate when there is no actual cost.
            // The tone is "success" for Completed, "warning" for Cancelled and "danger" for every
            // other status.
            Recent.Add(new OperationRow(
                UiStrings.When(op.CreatedAt, _core.Clock.GetUtcNow()),
                UiStrings.Operation(op.OperationType),
                op.IsMock ? op.Model + " (symulacja)" : op.Model,
                UiStrings.OperationStatus(op.Status) + (op.ErrorCode is null ? string.Empty : " (" + op.ErrorCode + ")"),
                UiStrings.Money(op.ActualCostUsd ?? op.EstimatedCostUsd),
                $"{op.DurationMs} ms",
                op.Status == AiOperationStatus.Completed ? "success" : op.Status == AiOperationStatus.Cancelled ? "warning" : "danger"));
        }
        // Set only after every step above has succeeded, so an exception leaves it at its earlier
        // value.
        IsLoaded = true;
    }
}

public sealed class PrivacyViewModel : ObservableObject
{
    private readonly CoreServices _core;
    private readonly IUiHost _host;

    public PrivacyViewModel(CoreServices core, IUiHost host)
    {
        _core = core;
        _host = host;
        ClearAiCacheCommand = new AsyncRelayCommand(ClearAiAsync);
        ClearBodiesCommand = new AsyncRelayCommand(ClearBodiesAsync);
        DeleteAllCommand = new AsyncRelayCommand(DeleteAllAsync);
    }

    /// <summary>Dozwolone liczby wiadomości w folderze (wartość 0 = wszystkie).</summary>
    public IReadOnlyList<int> MessagesPerFolderChoices { get; } = Domain.Settings.MailboxSettings.Choices;

    /// <summary>
    /// Raised only after delete-all has finished and its result has been reported.
    /// </summary>
    public event EventHandler? DataDeleted;

    public AsyncRelayCommand ClearAiCacheCommand { get; }
    public AsyncRelayCommand ClearBodiesCommand { get; }
    public AsyncRelayCommand DeleteAllCommand { get; }

    private bool _aiEnabled;
    public bool AiEnabled
    {
        get => _aiEnabled;
        // Also re-raises AutoAnalysisAvailable, because that property mirrors this flag. The save
        // runs fire-and-forget, and its task is discarded.
        set { if (SetProperty(ref _aiEnabled, value)) { OnPropertyChanged(nameof(AutoAnalysisAvailable)); _ = SaveAsync(); } }
    }

    private bool _autoAnalysis;
    public bool AutoAnalysis { get => _autoAnalysis; set { if (SetProperty(ref _autoAnalysis, value)) _ = SaveAsync(); } }

    private bool _redact = true;
    public bool Redact { get => _redact; set { if (SetProperty(ref _redact, value)) _ = SaveAsync(); } }

    private bool _cacheBodies = true;
    public bool CacheBodies { get => _cacheBodies; set { if (SetProperty(ref _cacheBodies, value)) _ = SaveAsync(); } }

    /// <summary>
    /// 6000 is only the value before loading. SaveAsync clamps what it saves, while this field
    /// keeps the value as entered.
    /// </summary>
    private int _maxContextChars = 6000;
    public int MaxContextChars { get => _maxContextChars; set { if (SetProperty(ref _maxContextChars, value)) _ = SaveAsync(); } }

    public bool AutoAnalysisAvailable => _aiEnabled;

    /// <summary>
    /// 300 is also the value LoadAsync uses when no mailbox settings are stored.
    /// </summary>
    private int _messagesPerFolder = 300;
    /// <summary>Ile najnowszych wiadomości na folder pobierać. 0 = wszystkie. Zapis na magazyn (ustawienia poczty),
    /// obowiązuje od następnego odświeżenia.</summary>
    public int MessagesPerFolder
    {
        get => _messagesPerFolder;
        // Saves to the mailbox settings, which are kept apart from the privacy settings.
        set { if (SetProperty(ref _messagesPerFolder, value)) _ = SaveMailboxAsync(); }
    }

    /// <summary>
    /// True while LoadAsync assigns the properties, so their setters neither write the loaded
    /// values back nor show "saved" banners.
    /// </summary>
    private bool _loading;

    public async Task LoadAsync(CancellationToken ct = default)
    {
        var settings = await _core.Privacy.GetAsync(ct);
        // Set only after the privacy settings have arrived, and reset in finally even if the
        // mailbox read throws.
        _loading = true;
        try
        {
            AiEnabled = settings.AiEnabled;
            AutoAnalysis = settings.AutoAnalysisEnabled;
            Redact = settings.RedactPersonalData;
            CacheBodies = settings.CacheMessageBodies;
            MaxContextChars = settings.MaxContextChars;

            var mailbox = await _core.Store.Settings.GetMailboxAsync(ct);
            // When no mailbox settings are stored, the default of 300 applies.
            MessagesPerFolder = mailbox?.MessagesPerFolder ?? 300;
        }
        finally { _loading = false; }
    }

    private async Task SaveMailboxAsync()
    {
        // Skipped while loading. Only DomainException is turned into an error banner.
        if (_loading) return;
        try
        {
            await _core.Store.Settings.SetMailboxAsync(new Domain.Settings.MailboxSettings { MessagesPerFolder = _messagesPerFolder });
            _host.Notify("Ustawienia poczty zapisane. Obowiązują od następnego odświeżenia.", BannerKind.Success);
        }
        catch (DomainException ex) { _host.Notify(ErrorTranslator.ToMessage(ex), BannerKind.Error); }
    }

    private async Task SaveAsync()
    {
        // Every privacy field is saved together, taken from the current fields, whichever property
        // changed.
        if (_loading) return;
        try
        {
            // Auto-analysis is saved as false whenever AI is off, whatever the toggle says. The
            // context size is clamped to 500..20000: an entry of 100 is saved as 500 and 50000 as
            // 20000.
            await _core.Privacy.SaveAsync(new Domain.Settings.PrivacySettings
            {
                AiEnabled = _aiEnabled,
                AutoAnalysisEnabled = _aiEnabled && _autoAnalysis,
                RedactPersonalData = _redact,
                CacheMessageBodies = _cacheBodies,
                MaxContextChars = Math.Clamp(_maxContextChars, 500, 20000)
            });
            _host.Notify("Ustawienia prywatności zapisane.", BannerKind.Success);
        }
        catch (DomainException ex) { _host.Notify(ErrorTranslator.ToMessage(ex), BannerKind.Error); }
    }

    private async Task ClearAiAsync(CancellationToken ct)
    {
        // Going ahead needs the user's confirmation; if it is declined, the method returns with
        // nothing removed.
        if (!await _host.ConfirmAsync("Wyczyścić pamięć AI?",
                "Zapisane streszczenia, klasyfikacje i zadania zostaną usunięte. Szkice odpowiedzi i wiadomości pozostaną.", "Wyczyść"))
            return;
        var result = await _core.Privacy.ClearAiCacheAsync(ct);
        _host.Notify($"Usunięto {result.Removed} zapisanych wyników AI.", BannerKind.Success);
    }

    private async Task ClearBodiesAsync(CancellationToken ct)
    {
        // Runs with no confirmation dialog and reports how many cached bodies were removed.
        var result = await _core.Privacy.ClearBodyCacheAsync(ct);
        _host.Notify($"Usunięto {result.Removed} zapamiętanych treści wiadomości.", BannerKind.Success);
    }

    private async Task DeleteAllAsync(CancellationToken ct)
    {
        // Confirmation is shown with the dangerous flag set, and declining it leaves all data in
        // place.
        if (!await _host.ConfirmAsync("Usunąć wszystkie dane poczty z tego komputera?",
                "Zostaną usunięte wszystkie skrzynki z wiadomościami, zapamiętanymi treściami, wynikami AI i szkicami oraz zapisane hasła. " +
                "Poczta na serwerach pozostanie nietknięta. Tej operacji nie można cofnąć.", "Usuń wszystko", dangerous: true))
            return;
        var result = await _core.Privacy.DeleteAllMailDataAsync(ct);
        _host.Notify($"Usunięto dane {result.Removed} skrzynek.", BannerKind.Info);
        // Tells subscribers the local mail data is gone, after the count banner has been shown.
        DataDeleted?.Invoke(this, EventArgs.Empty);
    }
}
