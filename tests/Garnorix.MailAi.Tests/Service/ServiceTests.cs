/*
 * Runs the service runtime and its pipe server in-process on a sandbox core, and checks them
 * through WindowsServiceController as the desktop sees them. ServiceHost starts both on one shared
 * cancellation source and returns only after the first sync cycle, so every test starts from
 * SyncRuns 1. The one-hour interval means that any further run counted in a test comes from
 * SyncNowAsync or a resume. Disposal stops the runtime and waits for both tasks before the core
 * goes away. The last two tests use the controller and the option parser with no service running.
 */
using System.Text.Json;
using Garnorix.MailAi.Application.Service;
using Garnorix.MailAi.Application.Services;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Serialization;
using Garnorix.MailAi.Storage;
using Garnorix.MailAi.Tests.Application;
using Garnorix.MailAi.Windows.Infrastructure;

namespace Garnorix.MailAi.Tests.Service;

/// <summary>The service's runtime and pipe on a sandbox core, as 001's Program joins them, seen through the desktop's controller.</summary>
public sealed class ServiceTests
{
    [Fact]
    public async Task Status_is_running_after_the_first_cycle()
    {
        await using var host = await ServiceHost.StartAsync();

        var status = await host.Controller.GetStatusAsync();

        Assert.Equal(ServiceState.Running, status.State);
        // SyncRuns is 1 because StartAsync waits for the first cycle and the hour-long interval
        // leaves no time for a second one.
        Assert.Equal(1, status.SyncRuns);
        Assert.NotNull(status.LastSyncAt);
        Assert.Null(status.LastError);
    }

    [Fact]
    public async Task Sync_now_runs_a_cycle()
    {
        await using var host = await ServiceHost.StartAsync();
        var first = (await host.Controller.GetStatusAsync()).LastSyncAt;

        await host.Controller.SyncNowAsync();
        // The call only requests a cycle, so the test polls until SyncRuns reaches 2 instead of
        // reading the status right away.
        var status = await host.UntilAsync(s => s.SyncRuns == 2);

        // Greater-or-equal allows the two cycles to report the same time.
        Assert.True(status.LastSyncAt >= first);
    }

    [Fact]
    public async Task Paused_service_defers_sync_now_until_resumed()
    {
        await using var host = await ServiceHost.StartAsync();

        await host.Controller.PauseAsync();
        // A sync requested while paused must not run yet. The status read right after still shows
        // one run, and the second cycle only happens after ResumeAsync.
        await host.Controller.SyncNowAsync();
        var paused = await host.Controller.GetStatusAsync();
        await host.Controller.ResumeAsync();
        var resumed = await host.UntilAsync(s => s.SyncRuns == 2);

        Assert.Equal((ServiceState.Paused, 1), (paused.State, paused.SyncRuns));
        Assert.Equal(ServiceState.Running, resumed.State);
    }

    [Fact]
    public async Task Stop_ends_the_run_and_the_status_file_says_stopped()
    {
        await using var host = await ServiceHost.StartAsync();

        await host.Controller.StopAsync();
        // Run ends once RunAsync returns after the stop. The ten-second limit turns a hang into a
        // TimeoutException instead of a stuck test.
        await host.Run.WaitAsync(TimeSpan.FromSeconds(10));
        // The status file is read directly, so the on-disk value is checked apart from the
        // controller's view of it.
        using var file = JsonDocument.Parse(File.ReadAllText(host.Test.Paths.ServiceStatusFile));
        var status = await host.Controller.GetStatusAsync();

        Assert.Equal("stopped", file.RootElement.GetProperty("status").GetString());
        Assert.Equal((ServiceState.Stopped, 1), (status.State, status.SyncRuns));
    }

    [Fact]
    public async Task Without_a_service_the_controller_reads_stopped_or_a_failed_start()
    {
        // A fresh, empty data folder means this controller finds neither a pipe server nor a
        // status file.
        var paths = new AppPaths(Path.Combine(Path.GetTempPath(), "garnorix-svc-" + Guid.NewGuid().ToString("N"))).EnsureCreated();
        try
        {
            var controller = new WindowsServiceController(paths, TimeProvider.System, new NoLauncher(), new NoAutostart());
            var never = await controller.GetStatusAsync();
            // With no service to reach, SyncNowAsync throws a DomainException, while
            // GetStatusAsync still answers, with Stopped.
            await Assert.ThrowsAsync<DomainException>(() => controller.SyncNowAsync());

            // What 001's Program writes when CoreServices cannot start.
            File.WriteAllText(paths.ServiceStatusFile, JsonSerializer.Serialize(
                new { Status = "error", At = DateTimeOffset.UtcNow, Code = "CONFIG_INVALID", ProcessId = 1 }, JsonDefaults.Options));
            // The same controller now finds a status file saying error, and reports Error with the
            // file's Code as LastError.
            var failed = await controller.GetStatusAsync();

            Assert.Equal(ServiceState.Stopped, never.State);
            Assert.Equal((ServiceState.Error, "CONFIG_INVALID"), (failed.State, failed.LastError));
        }
        finally
        {
            Directory.Delete(paths.Root, recursive: true);
        }
    }

    /// <summary>
    /// Rows: with no switches the defaults hold (no data folder, 15 minutes, tray shown). Switch
    /// names match regardless of case and unknown switches are ignored. An interval of 0 falls back
    /// to 15 minutes rather than failing.
    /// </summary>
    [Theory]
    [InlineData(new string[0], null, 15, false)]
    [InlineData(new[] { "--DATA-DIR", "d", "--interval", "5", "--no-tray", "--other" }, "d", 5, true)]
    [InlineData(new[] { "--interval", "0" }, null, 15, false)]
    public void Options_parse_switches_and_keep_defaults_for_bad_values(string[] args, string? dataDir, int minutes, bool noTray)
    {
        var options = ServiceOptions.Parse(args);

        Assert.Equal((dataDir, TimeSpan.FromMinutes(minutes), noTray), (options.DataDirectory, options.Interval, options.NoTray));
    }

    /// <summary>A sandbox core with one sandbox mailbox; runtime and pipe started as Program starts them.</summary>
    internal sealed class ServiceHost : IAsyncDisposable
    {
        /// <summary>
        /// Shared shutdown: the pipe server runs until this is cancelled, and the Run task cancels
        /// it once RunAsync returns, so stopping the runtime also ends the pipe.
        /// </summary>
        private readonly CancellationTokenSource _shutdown = new();
        private ServiceRuntime _runtime = null!;
        private Task _serving = Task.CompletedTask;

        public TestCore Test { get; private init; } = null!;
        public WindowsServiceController Controller { get; private init; } = null!;
        public Task Run { get; private set; } = Task.CompletedTask;

        public static async Task<ServiceHost> StartAsync()
        {
            var test = await TestCore.CreateAsync();
            await test.Core.Accounts.AddSandboxAccountAsync();
            var core = test.Core;
            var host = new ServiceHost
            {
                Test = test,
                Controller = new WindowsServiceController(test.Paths, TimeProvider.System, new NoLauncher(), new NoAutostart()),
            };
            // A one-hour interval keeps the timer from starting cycles while a test runs.
            host._runtime = new ServiceRuntime(test.WorkEngine(), test.Paths, core.Clock, TimeSpan.FromHours(1), "test", Environment.ProcessId);
            host._serving = new ServicePipeServer(host._runtime, ServiceNaming.PipeName(test.Paths)).RunAsync(host._shutdown.Token);
            // The loop runs on the thread pool so StartAsync can return while it keeps going; Stop
            // and Dispose wait on Run.
            host.Run = Task.Run(async () =>
            {
                await host._runtime.RunAsync(host._shutdown.Token);
                await host._shutdown.CancelAsync();
            });
            // Returning only after the first cycle gives every test the same starting count of one
            // run.
            await host.UntilAsync(s => s.SyncRuns == 1);
            return host;
        }

        /// <summary>The controller's status once it meets the condition (10 s at most).</summary>
        public async Task<ServiceStatus> UntilAsync(Func<ServiceStatus, bool> condition)
        {
            // Polls up to 101 times, 100 ms apart (about ten seconds). On the last try the
            // assertion fails with the last status in its message rather than returning a status
            // that misses the condition.
            for (var i = 0; ; i++)
            {
                var status = await Controller.GetStatusAsync();
                if (condition(status) || i == 100)
                {
                    Assert.True(condition(status), $"Status never met the condition: {status}");
                    return status;
                }

                await Task.Delay(100);
            }
        }

        public async ValueTask DisposeAsync()
        {
            // RequestStop ends RunAsync, and the Run task then cancels _shutdown, which ends the
            // pipe server. Waiting on Run before _serving follows that chain.
            _runtime.RequestStop();
            await Run.WaitAsync(TimeSpan.FromSeconds(10));
            await _serving.WaitAsync(TimeSpan.FromSeconds(10));
            // The core is disposed only after both the runtime and the pipe tasks have ended.
            Test.Dispose();
        }
    }

    /// <summary>
    /// FindExecutable reports that no service executable exists, and Start throws, so any attempt
    /// to launch a process fails the test.
    /// </summary>
    private sealed class NoLauncher : IServiceProcessLauncher
    {
        public string? FindExecutable() => null;

        public void Start(string executable, AppPaths paths) => throw new InvalidOperationException();
    }

    /// <summary>
    /// Autostart reads as off, and any attempt to change it throws and fails the test.
    /// </summary>
    private sealed class NoAutostart : IAutostartRegistry
    {
        public bool IsEnabled() => false;

        public void Set(bool enabled, string command) => throw new InvalidOperationException();
    }
}
