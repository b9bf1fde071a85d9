/*
 * Two view models back a diagnostics screen and a background-service screen. DiagnosticsViewModel
 * turns diagnostic check results and recent stored events into display rows, each with a status
 * text and a tone key. It exports a diagnostics package, reusing the last check run when there is
 * one, and drives an update check and install through the optional update service.
 * ServiceViewModel maps the controller's service status to text, tone and command availability.
 * After each service action it reloads that status, so the command predicates read fresh state.
 */
using System.Collections.ObjectModel;
using System.IO;
using Garnorix.MailAi.Application;
using Garnorix.MailAi.Application.Services;
using Garnorix.MailAi.Diagnostics;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Windows.Infrastructure;

namespace Garnorix.MailAi.Windows.ViewModels;

/// <summary>
/// Rows carry only display strings; Tone is a style key ("success", "warning", "danger" or "muted")
/// picked from the source status or severity.
/// </summary>
public sealed record CheckRow(string Name, string StatusText, string Tone, string Detail, string Duration);
public sealed record EventRow(string When, string Severity, string Tone, string Component, string Code, string Message);

public sealed class DiagnosticsViewModel : ObservableObject
{
    private readonly CoreServices _core;
    private readonly IUiHost _host;
    private string _infoText = string.Empty;
    private string _exportText = string.Empty;
    /// <summary>
    /// Starts empty, and ExportAsync treats an empty list as "checks never run" and runs them
    /// before exporting.
    /// </summary>
    private IReadOnlyList<CheckResult> _lastChecks = Array.Empty<CheckResult>();
    /// <summary>
    /// Stays null until the first export succeeds, so the folder command falls back to the
    /// diagnostics directory.
    /// </summary>
    private string? _lastExportPath;

    public DiagnosticsViewModel(CoreServices core, IUiHost host)
    {
        _core = core;
        _host = host;
        RunChecksCommand = new AsyncRelayCommand(RunChecksAsync);
        ExportCommand = new AsyncRelayCommand(ExportAsync);
        // Opens the folder holding the last exported package, or the diagnostics directory if
        // nothing has been exported yet.
        OpenFolderCommand = new RelayCommand(() => _host.OpenFolder(_lastExportPath is null
            ? _core.Paths.DiagnosticsDirectory : Path.GetDirectoryName(_lastExportPath)!));
        CheckUpdateCommand = new AsyncRelayCommand(CheckUpdateAsync);
        // Install is enabled only after a check has returned an update that can be downloaded;
        // CheckUpdateAsync re-raises this predicate once _update changes.
        InstallUpdateCommand = new AsyncRelayCommand(InstallUpdateAsync, () => _update is not null && _update.CanDownload);
    }

    public ObservableCollection<CheckRow> Checks { get; } = new();
    public ObservableCollection<EventRow> Events { get; } = new();

    public AsyncRelayCommand CheckUpdateCommand { get; }
    public AsyncRelayCommand InstallUpdateCommand { get; }
    public AsyncRelayCommand RunChecksCommand { get; }
    public AsyncRelayCommand ExportCommand { get; }
    public RelayCommand OpenFolderCommand { get; }

    /// <summary>
    /// Has no setter, so LoadAsync raises its change notification by hand.
    /// </summary>
    public bool ShowUpdates => _core.Updates is not null;

    /// <summary>
    /// Result of the latest update check; null until CheckUpdateAsync has completed once.
    /// </summary>
    private Garnorix.MailAi.Application.Updates.UpdateInfo? _update;

    private string _updateText = string.Empty;
    public string UpdateText { get => _updateText; private set => SetProperty(ref _updateText, value); }

    private async Task CheckUpdateAsync(CancellationToken ct)
    {
        _update = await _core.Updates!.CheckAsync(ct);
        // Arm order matters: Required and Available produce their messages only when CanDownload
        // is true. Any other combination falls to the last arm, for example Available with
        // CanDownload false, which reports a published version with no verified package yet.
        UpdateText = _update.State switch
        {
            Garnorix.MailAi.Application.Updates.UpdateState.UpToDate =>
                $"Masz najnowszą wersję ({_update.CurrentVersion}).",
            Garnorix.MailAi.Application.Updates.UpdateState.Required when _update.CanDownload =>
                $"Ta wersja ({_update.CurrentVersion}) nie jest już wspierana. Dostępna: {_update.LatestVersion}.",
            Garnorix.MailAi.Application.Updates.UpdateState.Available when _update.CanDownload =>
                $"Dostępna jest wersja {_update.LatestVersion} (masz {_update.CurrentVersion}).",
            _ => $"Opublikowano wersję {_update.LatestVersion}, ale serwer nie udostępnia jeszcze zweryfikowanej paczki do pobrania.",
        };
        // The install predicate reads _update, so the view must be told to re-query it after each
        // check.
        InstallUpdateCommand.RaiseCanExecuteChanged();
    }

    private double _updateProgress;
    public double UpdateProgress { get => _updateProgress; private set => SetProperty(ref _updateProgress, value); }

    private bool _updateBusy;
    public bool UpdateBusy { get => _updateBusy; private set => SetProperty(ref _updateBusy, value); }

    private async Task InstallUpdateAsync(CancellationToken ct)
    {
        // Relies on the install command's predicate, which requires a non-null _update before the
        // command can run.
        var update = _update!;
        if (!await _host.ConfirmAsync(
                $"Zainstalować wersję {update.LatestVersion}?",
                "Aplikacja pobierze instalator, sprawdzi jego sumę kontrolną, zamknie się na czas aktualizacji " +
                "i uruchomi się ponownie. Poczta, ustawienia i zapisane logowania zostają bez zmian.",
                "Pobierz i zainstaluj"))
        {
            return;
        }

        UpdateBusy = true;
        try
        {
            UpdateProgress = 0;
            // Progress<T> posts each report to the synchronization context captured when it was
            // created, so UpdateProgress is set on that context rather than on the download
            // thread.
            var installer = await _core.Updates!.DownloadAsync(update, new Progress<double>(p => UpdateProgress = p), ct);
            var installDirectory = AppContext.BaseDirectory;

            // The presence of uninstall.ps1 in the application directory marks an installed copy.
            // Without it, the downloaded and verified file is left in place and not run.
            if (!File.Exists(Path.Combine(installDirectory, "uninstall.ps1")))
            {
                // Not installed: just make the verified package available.
                UpdateText = $"Pobrano i zweryfikowano: {installer}. Ta kopia aplikacji nie jest zainstalowana, więc instalator nie został uruchomiony.";
                return;
            }

            UpdateText = "Pobrano i zweryfikowano. Uruchamiam instalator…";
            // The trailing separator is trimmed from the base directory before it is passed to the
            // installer, together with the expected SHA-256 of the package.
            Application.Updates.UpdateService.LaunchInstaller(installer, installDirectory.TrimEnd(Path.DirectorySeparatorChar), update.Sha256);
            // The app closes after starting the installer, as the confirmation text tells the user
            // it will.
            _host.Exit();
        }
        finally
        {
            // Runs on every exit path, including the early return for a non-installed copy and any
            // failed download.
            UpdateBusy = false;
        }
    }

    public string InfoText
    {
        get => _infoText;
        private set => SetProperty(ref _infoText, value);
    }

    public string ExportText
    {
        get => _exportText;
        private set => SetProperty(ref _exportText, value);
    }

    public IReadOnlyList<CheckResult> LastChecks => _lastChecks;

    /// <summary>
    /// Builds the info block from the schema status and the runtime info, then refreshes the event
    /// list.
    /// </summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        OnPropertyChanged(nameof(ShowUpdates));
        var status = await _core.Store.Database.GetStatusAsync(ct);
        var info = _core.Diagnostics.Info;
        InfoText =
            $"Wersja aplikacji: {info.Version}\n" +
            $"Tryb: {(_core.Options.IsSandbox ? "testowy (sandbox)" : "produkcyjny")}\n" +
            $"Schemat bazy danych: v{status.CurrentVersion} (najnowszy znany: v{status.LatestKnownVersion})\n" +
            $"System: {info.OsDescription}\n" +
            $"Środowisko: {info.RuntimeDescription}\n" +
            $"Dane aplikacji: {_core.Paths.Root}";
        await ReloadEventsAsync(ct);
    }

    private async Task RunChecksAsync(CancellationToken ct)
    {
        // The new results replace the old ones; LastChecks has no setter, so the next line
        // notifies for it by hand.
        _lastChecks = await _core.Diagnostics.RunChecksAsync(ct);
        OnPropertyChanged(nameof(LastChecks));
        Checks.Clear();
        foreach (var check in _lastChecks)
        {
            // Ok maps to "OK"/success, Warning to "Uwaga"/warning, Failed to "Błąd"/danger, and
            // any other status to "Pominięty"/muted. A duration of 0 ms or less shows as blank.
            Checks.Add(new CheckRow(check.Name,
                check.Status switch { CheckStatus.Ok => "OK", CheckStatus.Warning => "Uwaga", CheckStatus.Failed => "Błąd", _ => "Pominięty" },
                check.Status switch { CheckStatus.Ok => "success", CheckStatus.Warning => "warning", CheckStatus.Failed => "danger", _ => "muted" },
                check.Detail,
                check.DurationMs > 0 ? $"{check.DurationMs} ms" : string.Empty));
        }

        await ReloadEventsAsync(ct);
    }

    private async Task ExportAsync(CancellationToken ct)
    {
        // Reuses the results shown on screen if checks have run. Otherwise it runs them for the
        // package only, without filling the Checks rows.
        _lastChecks = _lastChecks.Count > 0 ? _lastChecks : await _core.Diagnostics.RunChecksAsync(ct);
        _lastExportPath = await _core.Diagnostics.ExportPackageAsync(_lastChecks, cancellationToken: ct);
        ExportText = $"Zapisano: {_lastExportPath}\nPaczka nie zawiera treści wiadomości, adresów e-mail, tematów, promptów AI, haseł ani tokenów.";
        _host.Notify("Paczka diagnostyczna została zapisana na tym komputerze (nic nie zostało wysłane).", BannerKind.Success);
        await ReloadEventsAsync(ct);
    }

    /// <summary>
    /// Replaces the list with at most 100 recent events, each time shown relative to the clock's
    /// current UTC time.
    /// </summary>
    private async Task ReloadEventsAsync(CancellationToken ct)
    {
        Events.Clear();
        foreach (var ev in await _core.Store.Events.ListRecentAsync(100, ct))
        {
            Events.Add(new EventRow(UiStrings.When(ev.CreatedAt, _core.Clock.GetUtcNow()), ev.Severity.ToString(),
                ev.Severity switch
                {
                    Domain.Diagnostics.DiagnosticSeverity.Error => "danger",
                    Domain.Diagnostics.DiagnosticSeverity.Warning => "warning",
                    _ => "muted",
                },
                ev.Component, ev.Code, ev.Message));
        }
    }
}

public sealed class ServiceViewModel : ObservableObject
{
    private readonly CoreServices _core;
    private readonly IUiHost _host;
    private bool _autostart;
    private bool _loading;
    /// <summary>
    /// A default status until LoadAsync first runs; every command predicate reads this field.
    /// </summary>
    private ServiceStatus _status = new();
    private string _statusText = string.Empty;
    private string _statusTone = "muted";
    private string _detailsText = string.Empty;

    public ServiceViewModel(CoreServices core, IUiHost host)
    {
        _core = core;
        _host = host;
        // Each action reloads status afterwards, so the text and the predicates follow the new
        // state. Start is allowed from Stopped or Error, Stop from Running or Paused, Pause and
        // Sync only from Running, and Resume only from Paused.
        StartCommand = new AsyncRelayCommand(async ct => { await _core.ServiceController.StartAsync(ct); await LoadAsync(ct); },
            () => _status.State is ServiceState.Stopped or ServiceState.Error);
        StopCommand = new AsyncRelayCommand(async ct => { await _core.ServiceController.StopAsync(ct); await LoadAsync(ct); },
            () => _status.State is ServiceState.Running or ServiceState.Paused);
        PauseCommand = new AsyncRelayCommand(async ct => { await _core.ServiceController.PauseAsync(ct); await LoadAsync(ct); },
            () => _status.State == ServiceState.Running);
        ResumeCommand = new AsyncRelayCommand(async ct => { await _core.ServiceController.ResumeAsync(ct); await LoadAsync(ct); },
            () => _status.State == ServiceState.Paused);
        SyncNowCommand = new AsyncRelayCommand(async ct => { await _core.ServiceController.SyncNowAsync(ct); await LoadAsync(ct); },
            () => _status.State == ServiceState.Running);
        RefreshCommand = new AsyncRelayCommand(LoadAsync);
    }

    public AsyncRelayCommand StartCommand { get; }
    public AsyncRelayCommand StopCommand { get; }
    public AsyncRelayCommand PauseCommand { get; }
    public AsyncRelayCommand ResumeCommand { get; }
    public AsyncRelayCommand SyncNowCommand { get; }
    public AsyncRelayCommand RefreshCommand { get; }

    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }
    public string StatusTone { get => _statusTone; private set => SetProperty(ref _statusTone, value); }
    public string DetailsText { get => _detailsText; private set => SetProperty(ref _detailsText, value); }

    public bool Autostart
    {
        get => _autostart;
        set
        {
            // SetProperty returns false when the value is unchanged, and _loading blocks the
            // write-back while LoadAsync mirrors the stored setting. The task is discarded, and
            // SetAutostartAsync reports domain errors itself.
            if (!SetProperty(ref _autostart, value) || _loading) return;
            _ = SetAutostartAsync(value);
        }
    }

    public async Task LoadAsync(CancellationToken ct = default)
    {
        _status = await _core.ServiceController.GetStatusAsync(ct);
        (StatusText, StatusTone) = _status.State switch
        {
            ServiceState.Running => ("Działa", "success"),
            ServiceState.Paused => ("Wstrzymana", "warning"),
            ServiceState.Error => ("Błąd", "danger"),
            _ => ("Zatrzymana", "muted"),
        };
        // Details appear when the service is not Stopped or has a recorded UpdatedAt. A Stopped
        // status with a null UpdatedAt gets the "never started" text instead.
        DetailsText = _status.State != ServiceState.Stopped || _status.UpdatedAt is not null
            ? $"Ostatnia synchronizacja: {(_status.LastSyncAt is { } lastSync ? UiStrings.When(lastSync, _core.Clock.GetUtcNow()) : "—")}\n" +
              $"Liczba synchronizacji: {_status.SyncRuns} • analiz AI w tle: {_status.AutoAnalysisOperations}" +
              (string.IsNullOrEmpty(_status.LastError) ? string.Empty : $"\nOstatni błąd: {_status.LastError}")
            : "Usługa w tle nie była jeszcze uruchamiana. Jest opcjonalna i domyślnie wyłączona.";
        // Set around the assignment so that the Autostart setter does not send the loaded value
        // back to the controller.
        _loading = true;
        Autostart = _status.AutostartEnabled;
        _loading = false;
        // Only the five state-dependent commands are refreshed; Refresh has no predicate.
        foreach (var command in new[] { StartCommand, StopCommand, PauseCommand, ResumeCommand, SyncNowCommand })
        {
            command.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Only DomainException is turned into an error banner; any other exception ends up in the task
    /// that the Autostart setter discards.
    /// </summary>
    private async Task SetAutostartAsync(bool enabled)
    {
        try
        {
            await _core.ServiceController.SetAutostartAsync(enabled);
            _host.Notify(enabled
                ? "Usługa w tle będzie uruchamiana przy logowaniu do Windows."
                : "Autostart usługi w tle wyłączony.", BannerKind.Info);
        }
        catch (DomainException ex)
        {
            _host.Notify(ErrorTranslator.ToMessage(ex), BannerKind.Error);
        }
    }
}
