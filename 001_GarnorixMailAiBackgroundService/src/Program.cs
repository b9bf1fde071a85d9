using System.Diagnostics;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Garnorix.MailAi.Application;
using Garnorix.MailAi.Application.Service;
using Garnorix.MailAi.Application.Services;
using Garnorix.MailAi.Diagnostics;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Serialization;
using Garnorix.MailAi.Storage;
using Microsoft.Extensions.Logging;

namespace Garnorix.MailAi.BackgroundService;

/// <summary>
/// Toplevel host for the background service: it runs the work engine, serves the pipe and shows
/// a tray icon for as long as the work runs.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        ServiceOptions options = ServiceOptions.Parse(args);
        AppPaths paths = (options.DataDirectory?.Length > 0
            ? new AppPaths(options.DataDirectory)
            : AppPaths.Default())
            .EnsureCreated();

        // A single-instance gate: a second launch on the same data directory stands down.
        using Mutex instance = new(true, ServiceNaming.MutexName(paths), out bool first);
        // Returning 0 rather than an error code treats a second launch as normal, because the
        // first instance already does the work.
        if (!first)
        {
            return 0;
        }

        using RedactingFileLoggerProvider logging = new(
            new FileLoggerOptions { Directory = paths.LogDirectory, FilePrefix = "service" });
        ILogger log = logging.CreateLogger("Service");

        CoreServices core;
        try
        {
            // Main stays synchronous because Windows Forms needs the STA thread, so start-up is
            // blocked on here instead of awaited.
            core = CoreServices.CreateAsync(new CoreServicesOptions { Paths = paths }).GetAwaiter().GetResult();
        }
        catch (DomainException e)
        {
            log.LogCritical(e, "The background service could not start");
            // The status file lets the desktop app see why the service is absent; only a
            // DomainException is recorded this way, and any other failure escapes Main.
            File.WriteAllText(paths.ServiceStatusFile, JsonSerializer.Serialize(
                new { Status = "error", At = DateTimeOffset.UtcNow, Code = e.Code, ProcessId = Environment.ProcessId },
                JsonDefaults.Options));
            // Exit code 2 marks a failed start, distinct from the 0 of a normal stop or a
            // stood-down second instance.
            return 2;
        }

        BackgroundWorkEngine work = new(core.Sync, core.Ai, core.MeteringSync, core.Connectivity, core.Store, core.Clock, core.Store.Events);
        ServiceRuntime runtime = new(work, paths, core.Clock, options.Interval, AppInfo.Current.Version, Environment.ProcessId);
        ServicePipeServer pipe = new(runtime, ServiceNaming.PipeName(paths));

        using CancellationTokenSource shutdown = new();
        log.LogInformation("Background service started, version {Version}, interval {Interval}.",
            AppInfo.Current.Version, options.Interval);

        // The runtime and the pipe work on their own, the tray only mirrors them. When the runtime
        // ends, because of an error or a stop request, the pipe is cancelled, the icon goes away and
        // the process ends.
        Task background = Task.Run(async () =>
        {
            try
            {
                // The pipe starts before the runtime so the desktop app can connect as soon as
                // work begins; it is awaited only after cancellation, so it cannot outlive the
                // runtime.
                Task serving = pipe.RunAsync(shutdown.Token);
                await runtime.RunAsync(shutdown.Token).ConfigureAwait(false);
                // Without this cancel the pipe would keep serving after the runtime ends and the
                // await below would never finish.
                await shutdown.CancelAsync().ConfigureAwait(false);
                await serving.ConfigureAwait(false);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                log.LogError(e, "The background service stopped because of an error");
            }
        });

        if (options.NoTray)
        {
            // Without a tray the process ends when the work does.
            background.GetAwaiter().GetResult();
        }
        else
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.Run(new TrayContext(runtime, background, paths));
        }

        // Release pooled database connections so the database files are not left locked.
        core.Store.Database.ReleaseConnections();
        log.LogInformation("Background service stopped.");
        return 0;
    }
}

/// <summary>
/// The window-less UI shell: a tray icon with a small menu and nothing else. It notices the run
/// ending and exits its thread, which is what lets the toplevel host fall out of its message loop.
/// </summary>
internal sealed class TrayContext : ApplicationContext
{
    private readonly ServiceRuntime _runtime;
    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _statusItem;
    private readonly ToolStripMenuItem _pauseItem;
    private readonly SynchronizationContext _ui;

    public TrayContext(ServiceRuntime runtime, Task work, AppPaths paths)
    {
        _runtime = runtime;
        // Captured in the constructor, which runs on the thread that will pump messages, so later
        // posts from other threads land on this thread.
        _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();

        _statusItem = new ToolStripMenuItem { Enabled = false };
        ToolStripMenuItem syncNow = new("Synchronizuj teraz", null,
            (_, _) => _runtime.RequestSyncNow());
        _pauseItem = new ToolStripMenuItem("Wstrzymaj", null, (_, _) => TogglePause());
        ToolStripMenuItem open = new("Otwórz GARNORIX Mail AI", null, (_, _) => OpenApplication());
        ToolStripMenuItem quit = new("Zatrzymaj usługę w tle", null, (_, _) => _runtime.RequestStop());

        ContextMenuStrip menu = new();
        menu.Items.AddRange([_statusItem, new ToolStripSeparator(), syncNow, _pauseItem, open,
            new ToolStripSeparator(), quit]);

        _icon = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Visible = true,
            ContextMenuStrip = menu,
            Text = "GARNORIX Mail AI — usługa w tle",
        };
        _icon.DoubleClick += (_, _) => OpenApplication();

        // The loop fires this from its own thread; the tray belongs to this one.
        _runtime.StatusChanged += (_, _) => _ui.Post(_ => Refresh(), null);
        Refresh();

        // Runs on a pool thread when the work ends, for any outcome, so the exit is marshalled
        // back to the tray thread that owns the icon and the message loop.
        work.ContinueWith(_ => _ui.Post(_ =>
        {
            _icon.Visible = false;   // before the exit, so the notification area never lags
            ExitThread();
        }, null), TaskScheduler.Default);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _icon.Dispose();
        }

        base.Dispose(disposing);
    }

    private void TogglePause()
    {
        // The pause or resume choice comes from a fresh snapshot, not from the menu text, so a
        // state change the tray has not yet shown still toggles correctly.
        if (_runtime.Snapshot().State == ServiceState.Paused)
        {
            _runtime.Resume();
        }
        else
        {
            _runtime.Pause();
        }
    }

    private void Refresh()
    {
        Application.Services.ServiceStatus status = _runtime.Snapshot();
        string state = status.State switch
        {
            ServiceState.Running => "działa",
            ServiceState.Paused => "wstrzymana",
            ServiceState.Error => "błąd",
            _ => "zatrzymana",
        };
        // LastSyncAt is null until the first synchronisation, hence the fallback wording.
        string last = status.LastSyncAt is { } at
            ? $"ostatnia synchronizacja {at.ToLocalTime():HH:mm}"
            : "jeszcze nie synchronizowała";

        _statusItem.Text = $"Usługa w tle: {state} — {last}";
        // The label names the action that a click will perform, the opposite of the current state.
        _pauseItem.Text = status.State == ServiceState.Paused ? "Wznów" : "Wstrzymaj";

        // NotifyIcon.Text is kept to 63 characters.
        string text = $"GARNORIX Mail AI: {state}";
        // With the text above it fits today, but the cut keeps a longer state label from making
        // the assignment throw.
        _icon.Text = text[..Math.Min(text.Length, 63)];
    }

    /// <summary>
    /// Opens the UI executable that sits next to this one. If it is absent the double-click does
    /// nothing quietly rather than guessing a path.
    /// </summary>
    private static void OpenApplication()
    {
        string ui = Path.Combine(AppContext.BaseDirectory, "Garnorix.MailAi.exe");
        if (File.Exists(ui))
        {
            Process.Start(new ProcessStartInfo(ui) { UseShellExecute = true });
        }
    }
}
