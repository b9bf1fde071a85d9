/*
 * Starts the WPF app by parsing command-line options, applying the current culture to UI
 * formatting, and setting up the data directory, a redacting file logger and logging on three
 * unhandled-exception events before anything else can fail. A named mutex derived from the data
 * root then stops a second instance, and core services are built; a domain failure there ends the
 * process with exit code 2. After that the run either performs a headless smoke test, or shows the
 * main window and runs a UI smoke test or normal initialization. OnExit releases the mutex last.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using Garnorix.MailAi.Application;
using Garnorix.MailAi.Application.Service;
using Garnorix.MailAi.Diagnostics;
using Microsoft.Extensions.Logging;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Storage;
using Garnorix.MailAi.Windows.Infrastructure;
using Garnorix.MailAi.Windows.ViewModels;

namespace Garnorix.MailAi.Windows;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Kept in a field so the named mutex handle stays open until OnExit disposes it.
    /// </summary>
    private Mutex? _singleInstance;
    private RedactingFileLoggerProvider? _logProvider;
    private ILogger? _log;
    private MainViewModel? _main;

    /// <summary>
    /// Being async void, exceptions thrown after an await surface through
    /// DispatcherUnhandledException below.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var options = StartupOptions.Parse(e.Args);
        // Sets the default Language for every FrameworkElement so bindings format numbers and
        // dates in the current culture; WPF allows this override only once per type.
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));

        // Smoke and custom data-directory runs must not collide with the installed app's instance.
        string? dataDirectory = options.DataDirectory;
        var paths = (dataDirectory is { Length: > 0 } ? new AppPaths(dataDirectory) : AppPaths.Default()).EnsureCreated();

        _logProvider = new RedactingFileLoggerProvider(new FileLoggerOptions
        {
            Directory = paths.LogDirectory,
            FilePrefix = "app",
        });
        _log = _logProvider.CreateLogger("App");

        // Marks the exception handled so the app keeps running; before _main exists it is only
        // logged.
        DispatcherUnhandledException += (_, args) =>
        {
            _log?.LogError(args.Exception, "Unhandled UI exception");
            _main?.Notify(ErrorTranslator.UnexpectedMessage(args.Exception), BannerKind.Error);
            args.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            _log?.LogCritical(args.ExceptionObject as Exception, "Unhandled exception");
        // SetObserved stops an unobserved faulted task from escalating.
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            _log?.LogError(args.Exception, "Unobserved task exception");
            args.SetObserved();
        };

        // Checked before CreateAsync, so a second instance exits without building core services.
        if (!options.AllowMultipleInstances && !AcquireSingleInstance(paths))
        {
            System.Windows.MessageBox.Show(
                "Aplikacja GARNORIX Mail AI jest już uruchomiona.",
                "GARNORIX Mail AI",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            Shutdown();
            return;
        }

        CoreServices core;
        try
        {
            core = await CoreServices.CreateAsync(new CoreServicesOptions
            {
                Paths = paths,
                Service = new WindowsServiceController(paths, TimeProvider.System, new ProcessServiceLauncher(), new RegistryAutostart()),
            });
            _log!.LogInformation("Application started, version {Version}, mode {Mode}.", AppInfo.Current.Version, core.Options.Mode);
        }
        catch (DomainException ex)
        {
            _log!.LogCritical(ex, "Startup failed");
            // Automated runs write a failed report with a "startup" step instead of showing a
            // blocking dialog.
            if (options.IsAutomated)
            {
                var report = new SmokeReport(false, "startup", AppInfo.Current.Version, paths.Root,
                    Array.Empty<SmokeStep>(), $"{ex.Code}: {ex.Message}");
                await SmokeRunner.WriteReportAsync(report, options.ResultFile);
            }
            else
            {
                System.Windows.MessageBox.Show(
                    ErrorTranslator.ToMessage(ex),
                    "GARNORIX Mail AI — nie można uruchomić aplikacji",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            // Exit codes: 0 for a passing smoke run, 1 for a failing one, 2 for a startup failure.
            Shutdown(2);
            return;
        }

        if (options.HeadlessSmoke)
        {
            var report = await SmokeRunner.RunAsync(core);
            await SmokeRunner.WriteReportAsync(report, options.ResultFile);
            Shutdown(report.Ok ? 0 : 1);
            return;
        }

        _main = new MainViewModel(core);
        var window = new MainWindow { DataContext = _main };
        MainWindow = window;
        // Example: "1280x720" forces a 1280 by 720 window.
        if (options.UiSmoke && ParseWindowSize(Environment.GetEnvironmentVariable("GARNORIX_SMOKE_WINDOW_SIZE")) is { } forcedSize)
        {
            // Minimums are lowered first, or a forced size below them would not take effect.
            window.MinWidth = Math.Min(window.MinWidth, forcedSize.Width);
            window.MinHeight = Math.Min(window.MinHeight, forcedSize.Height);
            window.Width = forcedSize.Width;
            window.Height = forcedSize.Height;
        }
        window.Show();

        // Initialization starts without being awaited, so the UI smoke test runs concurrently with
        // it.
        var initialize = _main.InitializeAsync();
        if (options.UiSmoke)
        {
            var report = await new UiSmokeRunner(window, _main, core, options).RunAsync();
            await SmokeRunner.WriteReportAsync(report, options.ResultFile);
            Shutdown(report.Ok ? 0 : 1);
            return;
        }

        await initialize;
    }

    /// <summary>
    /// NumberStyles.None rejects signs, decimals and spaces, so "1920x1080" gives (1920, 1080)
    /// while "500x400" fails the range check and returns null.
    /// </summary>
    private static (double Width, double Height)? ParseWindowSize(string? value)
    {
        var values = value?.Split('x', 'X');
        if (values is not { Length: 2 })
        {
            return null;
        }
        if (!double.TryParse(values[0], NumberStyles.None, CultureInfo.InvariantCulture, out var width) ||
            !double.TryParse(values[1], NumberStyles.None, CultureInfo.InvariantCulture, out var height) ||
            width is < 640 or > 7680 || height is < 480 or > 4320)
        {
            return null;
        }
        return (width, height);
    }

    /// <summary>
    /// Order: view model first, then database connections and logger, with the single-instance
    /// mutex released last.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        _main?.Shutdown();
        LocalDatabase.ReleaseAllConnections();
        _logProvider?.Dispose();
        _singleInstance?.Dispose();
        base.OnExit(e);
    }

    private bool AcquireSingleInstance(AppPaths paths)
    {
        // Uppercasing maps paths that differ only in case to one mutex; the name keeps 16 hex
        // characters, which is 8 bytes of the hash.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(paths.Root.ToUpperInvariant()))).AsSpan(0, 16);
        // Local\ scopes the mutex to the current session.
        _singleInstance = new Mutex(true, $@"Local\GarnorixMailAi-{hash}", out var acquired);
        return acquired;
    }
}
