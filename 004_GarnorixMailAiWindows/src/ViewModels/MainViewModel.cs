/*
 * Acts as the main window's shell state: it builds one child view model per section, passes itself
 * to most of them as their UI host, and swaps `Content` when a section is chosen while that
 * section loads its data in the background. Modal overlays go through a one-slot gate, so they
 * appear one at a time. Banners replace each other and hide on their own unless they are errors.
 * After `InitializeAsync`, outside sandbox mode, a background loop syncs metering and entitlements
 * every two minutes until `Shutdown` cancels the shared lifetime token.
 */
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Garnorix.MailAi.Application;
using Garnorix.MailAi.Application.Backend;
using Garnorix.MailAi.Application.Updates;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Windows.Infrastructure;

namespace Garnorix.MailAi.Windows.ViewModels;

public sealed class MainViewModel : ObservableObject, IUiHost
{
    private readonly CoreServices _core;
    /// <summary>
    /// Cancelled by Shutdown; its token stops both the maintenance loop and a pending update check.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private Section _section;
    private object? _content;
    private IOverlay? _overlay;
    /// <summary>
    /// One slot, so a second ShowAsync call waits until the overlay already on screen completes.
    /// </summary>
    private readonly SemaphoreSlim _overlayGate = new(1, 1);
    private string _bannerText = string.Empty;
    private string _bannerTone = "info";
    /// <summary>
    /// Guards the auto-hide timer of the current banner; each Notify cancels it and makes a new
    /// one, so an older timer cannot clear a newer message.
    /// </summary>
    private CancellationTokenSource? _bannerCts;
    private string _statusText = string.Empty;
    private string _statusTone = "muted";
    private bool _isCompact;

    public MainViewModel(CoreServices core)
    {
        _core = core;
        Mail = new MailViewModel(core, this);
        Usage = new UsageViewModel(core);
        Account = new AccountViewModel(core, this);
        Privacy = new PrivacyViewModel(core, this);
        Diagnostics = new DiagnosticsViewModel(core, this);
        Service = new ServiceViewModel(core, this);
        Help = new HelpViewModel(core, this);
        // Mail is shown first without going through Navigate, so no section load starts here; Mail
        // is set up later by InitializeAsync.
        _content = Mail;

        NavigateCommand = new RelayCommand(parameter => { if (parameter is Section s) Navigate(s); });
        DismissBannerCommand = new RelayCommand(() => BannerText = string.Empty);
        // ErrorHandler is set through the type, so from now on failures in any AsyncRelayCommand
        // appear as error banners of this instance.
        AsyncRelayCommand.ErrorHandler = message => Notify(message, BannerKind.Error);

        // After local data is deleted, the folder list is rebuilt and the inbox is selected, so
        // the mail view does not keep showing removed items.
        Privacy.DataDeleted += async (_, _) => await Mail.ReloadFoldersAsync(selectInbox: true);
        _core.Connectivity.StatusChanged += (_, _) => RefreshStatus();
        RefreshStatus();
    }

    public MailViewModel Mail { get; }
    public UsageViewModel Usage { get; }
    public AccountViewModel Account { get; }
    public PrivacyViewModel Privacy { get; }
    public DiagnosticsViewModel Diagnostics { get; }
    public ServiceViewModel Service { get; }
    public HelpViewModel Help { get; }
    public RelayCommand NavigateCommand { get; }
    public RelayCommand DismissBannerCommand { get; }

    public Section CurrentSection
    {
        get => _section;
        private set
        {
            // SetProperty returns true only when the value really changed; only then are the seven
            // IsXSection flags raised, so the section toggles stay in step.
            if (SetProperty(ref _section, value))
            {
                OnPropertyChanged(nameof(IsMailSection));
                OnPropertyChanged(nameof(IsUsageSection));
                OnPropertyChanged(nameof(IsAccountSection));
                OnPropertyChanged(nameof(IsPrivacySection));
                OnPropertyChanged(nameof(IsDiagnosticsSection));
                OnPropertyChanged(nameof(IsServiceSection));
                OnPropertyChanged(nameof(IsHelpSection));
            }
        }
    }

    /// <summary>
    /// Setting false does nothing: a toggle that is unchecked leaves the section unchanged, and
    /// only checking one navigates.
    /// </summary>
    public bool IsMailSection { get => CurrentSection == Section.Mail; set { if (value) Navigate(Section.Mail); } }
    public bool IsUsageSection { get => CurrentSection == Section.Usage; set { if (value) Navigate(Section.Usage); } }
    public bool IsAccountSection { get => CurrentSection == Section.Account; set { if (value) Navigate(Section.Account); } }
    public bool IsPrivacySection { get => CurrentSection == Section.Privacy; set { if (value) Navigate(Section.Privacy); } }
    public bool IsDiagnosticsSection { get => CurrentSection == Section.Diagnostics; set { if (value) Navigate(Section.Diagnostics); } }
    public bool IsServiceSection { get => CurrentSection == Section.Service; set { if (value) Navigate(Section.Service); } }
    public bool IsHelpSection { get => CurrentSection == Section.Help; set { if (value) Navigate(Section.Help); } }
    public object? Content { get => _content; private set => SetProperty(ref _content, value); }
    public IOverlay? Overlay { get => _overlay; private set => SetProperty(ref _overlay, value); }

    public string BannerText
    {
        get => _bannerText;
        // HasBanner is derived from the text, so it is raised here whenever the text changes.
        private set { if (SetProperty(ref _bannerText, value)) OnPropertyChanged(nameof(HasBanner)); }
    }

    public bool HasBanner => !string.IsNullOrEmpty(_bannerText);
    public string BannerTone { get => _bannerTone; private set => SetProperty(ref _bannerTone, value); }
    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }
    public string StatusTone { get => _statusTone; private set => SetProperty(ref _statusTone, value); }
    public string ModeText => _core.Options.IsSandbox ? "TRYB TESTOWY" : "PRODUKCJA";
    public string AiProviderText => _core.AiRunner.Provider.IsMock
        ? "AI: symulacja"
        : $"AI: {_core.AiRunner.Provider.Model}";
    public string VersionText => $"v{AppInfo.Current.Version}";

    /// <summary>
    /// True when the window is narrower than 1000 px; the window then hides its side texts.
    /// </summary>
    public bool IsCompact { get => _isCompact; private set => SetProperty(ref _isCompact, value); }

    /// <summary>
    /// For example, a width of 999.5 gives compact mode and a width of 1000 does not.
    /// </summary>
    public void OnWindowWidthChanged(double width) => IsCompact = width < 1000;

    /// <summary>
    /// Order matters: Mail is initialised first, then an onboarding overlay blocks until it closes,
    /// and after that folders are reloaded with the inbox selected. Privacy settings and the status
    /// line come next. Server work starts last, and only in production.
    /// </summary>
    public async Task InitializeAsync()
    {
        await Mail.InitializeAsync();

        if (!await _core.Onboarding.IsCompletedAsync())
        {
            var onboarding = new OnboardingViewModel(_core);
            await ShowAsync(onboarding);
            await Mail.ReloadFoldersAsync(selectInbox: true);
        }

        await Privacy.LoadAsync();
        RefreshStatus();

        if (!_core.Options.IsSandbox)
        {
            // Brak logowania nie blokuje pracy z pocztą - wymagają go
            // tylko funkcje serwera i AI.
            if (_core.BackendSession is { } session && await session.GetIdentityAsync() is null)
            {
                Navigate(Section.Account);
                Notify("Zaloguj się do konta GARNORIX, aby korzystać z funkcji AI. Poczta działa bez logowania.");
            }
            StartBackendMaintenance();
            // Not awaited, so a slow update server never delays the window; the method swallows
            // its own expected failures.
            _ = CheckForUpdateAsync();
        }
    }

    private async Task CheckForUpdateAsync()
    {
        // Cicho: brak sieci lub serwera aktualizacji nie przerywa uruchamiania.
        try
        {
            if (_core.Updates is not { } updates) return;
            var info = await updates.CheckAsync(_lifetime.Token);
            // Required gives a warning banner that lasts 12 s, Available gives an info banner that
            // lasts 6 s, and any other state shows nothing.
            if (info.State == UpdateState.Required)
                Notify(
                    $"Ta wersja aplikacji ({info.CurrentVersion}) nie jest już wspierana. " +
                    $"Zainstaluj wersję {info.LatestVersion} (Diagnostyka → Aktualizacje).",
                    BannerKind.Warning);
            else if (info.State == UpdateState.Available)
                Notify(
                    $"Dostępna jest nowa wersja {info.LatestVersion} (Diagnostyka → Aktualizacje).",
                    BannerKind.Info);
        }
        catch (DomainException) { }
        catch (OperationCanceledException) { }
    }

    public void Shutdown() => _lifetime.Cancel();

    private void StartBackendMaintenance()
    {
        // The loop runs on the thread pool, and its task is discarded; it ends when the lifetime
        // token is cancelled.
        _ = Task.Run(() => MaintenanceLoopAsync(_lifetime.Token));
    }

    private async Task MaintenanceLoopAsync(CancellationToken cancellationToken)
    {
        // The do-while runs the first pass at once. After that, WaitForNextTickAsync waits two
        // minutes per pass and throws OperationCanceledException on Shutdown, which the outer
        // catch ends quietly.
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(2));
        try
        {
            do
            {
                try
                {
                    if (await _core.Connectivity.CheckAsync(cancellationToken))
                    {
                        // Metering is synced whenever the check succeeds and both services exist.
                        // Entitlements also need a logged-in identity. For example, if the cache
                        // is valid for 45 more minutes, 45 min < 1 h and a refresh runs; with 3 h
                        // left it is skipped.
                        if (_core.MeteringSync is { } meteringSync && _core.BackendSession is { } session)
                        {
                            await meteringSync.SyncAsync(cancellationToken: cancellationToken);
                            var identity = await session.GetIdentityAsync(cancellationToken);
                            if (identity is not null)
                            {
                                var ent = await _core.Entitlements.GetCachedAsync(cancellationToken);
                                // Prawa odświeżamy, gdy brak kopii w pamięci podręcznej
                                // lub gdy traci ona ważność w ciągu godziny.
                                if (ent is null || ent.CacheValidUntil - _core.Clock.GetUtcNow() < TimeSpan.FromHours(1))
                                    await _core.Entitlements.RefreshAsync(cancellationToken);
                            }
                        }
                    }
                }
                catch (DomainException) { }
                // Pierwszy przebieg od razu przy starcie, kolejne co 2 minuty;
                // błędy celowo bez komunikatu.
            }
            while (await timer.WaitForNextTickAsync(cancellationToken));
        }
        catch (OperationCanceledException) { }
    }

    public void Exit() => System.Windows.Application.Current.Shutdown();

    /// <summary>
    /// The section is set before Content so the toggles update first. Values that are not listed
    /// fall back to Help. Mail and Help have no load step in LoadSectionAsync.
    /// </summary>
    public void Navigate(Section section)
    {
        CurrentSection = section;
        Content = section switch
        {
            Section.Mail => Mail,
            Section.Usage => Usage,
            Section.Account => Account,
            Section.Privacy => Privacy,
            Section.Diagnostics => Diagnostics,
            Section.Service => Service,
            _ => Help
        };
        _ = LoadSectionAsync(section);
    }

    /// <summary>
    /// Runs without being awaited, so every failure is caught here and turned into an error banner.
    /// Error banners stay until they are dismissed or replaced.
    /// </summary>
    private async Task LoadSectionAsync(Section section)
    {
        try
        {
            switch (section)
            {
                case Section.Usage: await Usage.LoadAsync(); break;
                case Section.Account: await Account.LoadAsync(); break;
                case Section.Privacy: await Privacy.LoadAsync(); break;
                case Section.Diagnostics: await Diagnostics.LoadAsync(); break;
                case Section.Service: await Service.LoadAsync(); break;
            }
        }
        catch (DomainException ex) { Notify(ErrorTranslator.ToMessage(ex), BannerKind.Error); }
        catch (Exception ex) { Notify(ErrorTranslator.UnexpectedMessage(ex), BannerKind.Error); }
    }

    public async Task<TResult> ShowAsync<TResult>(OverlayViewModel<TResult> overlay)
    {
        // Callers queue here. Overlay is cleared and the gate released in finally, so a faulted or
        // cancelled Completion does not block later overlays.
        await _overlayGate.WaitAsync();
        try
        {
            Overlay = overlay;
            return await overlay.Completion;
        }
        finally
        {
            Overlay = null;
            _overlayGate.Release();
        }
    }

    public Task<bool> ConfirmAsync(string title, string message, string confirmText = "OK", bool danger = false)
        => ShowAsync(new ConfirmViewModel(title, message, confirmText, danger));

    /// <summary>
    /// Cancelling the previous CTS first stops an older auto-hide from wiping this message. Errors
    /// never auto-hide; warnings hide after 12 s and the rest after 6 s.
    /// </summary>
    public void Notify(string message, BannerKind kind = BannerKind.Info)
    {
        _bannerCts?.Cancel();
        _bannerCts = new CancellationTokenSource();
        var token = _bannerCts.Token;

        BannerTone = kind switch
        {
            BannerKind.Success => "success",
            BannerKind.Warning => "warning",
            BannerKind.Error => "danger",
            _ => "info"
        };
        BannerText = message;

        if (kind != BannerKind.Error)
        {
            // The continuation runs on the synchronization context captured when Notify was
            // called, so BannerText is cleared there. A cancelled delay means a newer banner took
            // over, so the text is left alone.
            _ = Task.Delay(TimeSpan.FromSeconds(kind == BannerKind.Warning ? 12 : 6), token)
                .ContinueWith(
                    t => { if (!t.IsCanceled) BannerText = string.Empty; },
                    CancellationToken.None,
                    TaskContinuationOptions.None,
                    TaskScheduler.FromCurrentSynchronizationContext());
        }
    }

    public void OpenFolder(string path)
    {
        try
        {
            // Creating the folder first means Explorer opens an existing path. The quotes keep
            // paths with spaces as one argument, and the listed failures become a warning banner.
            Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            Notify($"Nie udało się otworzyć folderu: {path}", BannerKind.Warning);
        }
    }

    private void RefreshStatus()
    {
        // Sandbox mode takes priority over connectivity, so the status line ignores online state
        // there.
        if (_core.Options.IsSandbox)
        {
            StatusText = "Tryb testowy — dane lokalne";
            StatusTone = "warning";
        }
        else
        {
            StatusText = _core.Connectivity.IsOnline ? "Online" : "Offline — poczta lokalna działa, AI wstrzymane";
            StatusTone = _core.Connectivity.IsOnline ? "success" : "warning";
        }
    }
}
