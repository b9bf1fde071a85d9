/*
 * Drives the desktop's view models on a sandbox core the way a user would: set properties, run
 * commands and answer overlays such as onboarding, consent and confirm, then check the resulting
 * texts and data. OnUiThread runs each such test on its own thread, whose SynchronizationContext
 * queues posted work, so continuations return to that thread in order. Loading finishes after
 * commands and selections return, so tests poll with Until, and OverlayAsync waits for a given
 * overlay type before acting on it. OpenAsync prepares a synced sandbox mailbox and can open one
 * message, and NoError checks the banner after commands that report failures there.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Garnorix.MailAi.Application.Services;
using Garnorix.MailAi.Diagnostics;
using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Domain.Mail;
using Garnorix.MailAi.Domain.Settings;
using Garnorix.MailAi.Mail;
using Garnorix.MailAi.Tests.Application;
using Garnorix.MailAi.Tests.Service;
using Garnorix.MailAi.Windows.Infrastructure;
using Garnorix.MailAi.Windows.ViewModels;

namespace Garnorix.MailAi.Tests.Windows;

/// <summary>
/// The desktop's jobs through MainViewModel and its sections on a sandbox core, on one thread with a
/// queue for its SynchronizationContext as WPF's dispatcher gives them. No WPF type runs here.
/// </summary>
public sealed class DesktopTests
{
    /// <summary>
    /// Subject prefix of a sandbox message that several tests use to find it in the inbox.
    /// </summary>
    private const string Invoice = "Faktura FV/2026/10/045";

    [Fact]
    public async Task Smoke_test_run_passes_and_writes_its_report()
    {
        using var test = await TestCore.CreateAsync();
        var file = Path.Combine(test.Paths.Root, "out", "smoke.json");

        var report = await SmokeRunner.RunAsync(test.Core);
        await SmokeRunner.WriteReportAsync(report, file);

        Assert.True(report.Ok, report.Failure);
        // The smoke run reports twelve steps, and report.Failure appears in the assertion message
        // if it did not pass.
        Assert.Equal(12, report.Steps.Count);
        Assert.True(JsonDocument.Parse(File.ReadAllText(file)).RootElement.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void Switches_choose_the_run_and_its_files()
    {
        var smoke = StartupOptions.Parse(["--SMOKE-TEST", "--result", "r.json", "--data-dir", "d", "--other"]);
        var ui = StartupOptions.Parse(["--ui-smoke", "--screenshots", "s"]);
        var plain = StartupOptions.Parse(["--data-dir"]);

        // Switch names match regardless of case, the headless smoke run also allows several
        // instances, and unknown switches are ignored.
        Assert.Equal((true, false, true, "r.json", "d"), (smoke.HeadlessSmoke, smoke.UiSmoke, smoke.AllowMultipleInstances, smoke.ResultFile, smoke.DataDirectory));
        Assert.Equal((true, true, "s"), (ui.UiSmoke, ui.IsAutomated, ui.ScreenshotDirectory));
        // A trailing --data-dir with no value leaves DataDirectory null.
        Assert.Equal((false, false, null), (plain.IsAutomated, plain.AllowMultipleInstances, plain.DataDirectory));
    }

    [Fact]
    public Task Startup_shows_onboarding_whose_finish_adds_and_opens_the_sandbox_mailbox() => OnUiThread(async () =>
    {
        using var test = await TestCore.CreateAsync();
        var main = new MainViewModel(test.Core);

        // Startup is awaited only after onboarding is finished, because the overlay appears while
        // InitializeAsync is still running.
        var startup = main.InitializeAsync();
        var onboarding = await OverlayAsync<OnboardingViewModel>(main);
        onboarding.EnableAi = true;
        await onboarding.FinishCommand.ExecuteAsync(null);
        await startup;
        await Until(() => main.Mail.Messages.Count > 0, "inbox messages");

        Assert.Null(main.Overlay);
        Assert.True(await test.Core.Onboarding.IsCompletedAsync());
        Assert.True(main.Privacy.AiEnabled);
        // Finishing onboarding adds the sandbox mailbox and selects its Inbox.
        Assert.Equal(FolderKind.Inbox, main.Mail.SelectedFolder?.Folder?.Kind);
    });

    [Fact]
    public Task Mail_adds_a_sandbox_mailbox_then_browses_and_searches_it() => OnUiThread(async () =>
    {
        using var test = await TestCore.CreateAsync();
        // Onboarding is completed beforehand, so no overlay appears and the shell starts with no
        // mailbox.
        await test.Core.Onboarding.CompleteAsync(new OnboardingChoices());
        var main = new MainViewModel(test.Core);
        var mail = main.Mail;
        await main.InitializeAsync();
        Assert.False(mail.HasAccounts);

        var adding = mail.AddMailboxCommand.ExecuteAsync(null);
        var add = await OverlayAsync<AddMailboxViewModel>(main);
        add.DisplayName = "Skrzynka próbna";
        await add.SaveCommand.ExecuteAsync(null);
        await adding;
        await Task.Yield();
        NoError(main);
        // The first folder entry is a header titled with the mailbox name, and the sync text
        // starts with the count of 19 new messages.
        Assert.Equal(("Skrzynka próbna", true), (mail.Folders[0].Title, mail.Folders[0].IsHeader));
        Assert.StartsWith("Zsynchronizowano: 19 nowych", mail.SyncText);

        // A non-Inbox folder with messages is chosen, so the check that every listed message
        // belongs to it has something to check.
        var other = mail.Folders.First(f => f.Folder is { Kind: not FolderKind.Inbox } && f.Count > 0);
        mail.SelectedFolder = other;
        await Until(() => !mail.IsLoading, "the folder's messages");
        Assert.Equal(other.Count, mail.Messages.Count);
        Assert.All(mail.Messages, m => Assert.Equal(other.Folder!.Id, m.Message.FolderId));

        mail.SelectedFolder = mail.Folders.First(f => f.Folder?.Kind == FolderKind.Inbox);
        await Until(() => !mail.IsLoading, "the inbox");
        var inboxCount = mail.Messages.Count;
        mail.SelectedMessage = mail.Messages.First(m => m.Subject.StartsWith("Re: Zapytanie ofertowe", StringComparison.Ordinal));
        // The detail loads after the selection changes. The thread count of 3 is that of the
        // chosen sandbox conversation.
        await Until(() => mail.Detail?.MessageId == mail.SelectedMessage.Id, "the message");
        Assert.Contains("reprezentowanie firmy", mail.Detail!.BodyText);
        Assert.Equal(3, mail.Detail.ThreadCount);

        mail.SearchText = "faktura";
        // Setting SearchText starts the search without a command, so the wait is for the list to
        // change and loading to end.
        await Until(() => mail.Messages.Count != inboxCount && !mail.IsLoading, "search results");
        Assert.Contains(mail.Messages, m => m.Subject.StartsWith(Invoice, StringComparison.Ordinal));
        mail.SearchText = "";
        // Clearing the search brings back the folder's list with its earlier count.
        await Until(() => mail.Messages.Count == inboxCount, "the folder again");
    });

    [Fact]
    public Task Mail_loads_older_messages_below_the_shown_ones() => OnUiThread(async () =>
    {
        using var test = await TestCore.CreateAsync();
        await test.Core.Onboarding.CompleteAsync(new OnboardingChoices());
        // 100 messages per folder make the big mailbox span several pages. Traced: after LoadOlder
        // adds 200 older messages the list holds 300, so 100 were shown before.
        await test.Core.Store.Settings.SetMailboxAsync(new MailboxSettings { MessagesPerFolder = 100 });
        await test.Core.Accounts.AddSandboxAccountAsync(emailAddress: "big@example.test");
        var main = new MainViewModel(test.Core);
        var mail = main.Mail;
        await main.InitializeAsync();
        await mail.SyncCommand.ExecuteAsync(null);
        // LoadMore can run only once the first page is in.
        await Until(() => mail.LoadMoreCommand.CanExecute(null), "the first page");
        await mail.LoadMoreCommand.ExecuteAsync(null);
        // After LoadMore, loading older messages becomes possible.
        Assert.True(mail.LoadOlderCommand.CanExecute(null));

        await mail.LoadOlderCommand.ExecuteAsync(null);
        await Task.Yield();

        NoError(main);
        Assert.Equal((300, "Wczytano 200 starszych wiadomości."), (mail.Messages.Count, mail.OlderText));
    });

    [Fact]
    public Task Ai_panel_runs_an_analysis_only_after_consent_and_usage_counts_it() => OnUiThread(async () =>
    {
        using var test = await TestCore.CreateAsync();
        var (main, detail) = await OpenAsync(test, Invoice);

        // The first run is cancelled at the consent overlay and the second is confirmed, so one
        // classification is recorded, matching the single Recent entry and the usage line starting
        // with 1.
        var cancelled = detail.Ai.RunCommand.ExecuteAsync(AiOperationType.Classification);
        (await OverlayAsync<ConsentViewModel>(main)).CancelCommand.Execute(null);
        await cancelled;
        var confirmed = detail.Ai.RunCommand.ExecuteAsync(AiOperationType.Classification);
        var consent = await OverlayAsync<ConsentViewModel>(main);
        consent.ConfirmCommand.Execute(null);
        await confirmed;
        NoError(main);
        main.Navigate(Section.Usage);
        await Until(() => main.Usage.IsLoaded, "usage");

        // With the mock AI, the consent overlay is flagged IsMock and shows a masked preview of
        // the text.
        Assert.True(consent.IsMock);
        Assert.StartsWith("Zamaskowano:", consent.MaskedText);
        Assert.StartsWith("Faktura", detail.Ai.ClassificationText);
        Assert.True(detail.Ai.HasAnyResult);
        Assert.StartsWith("Wykorzystano 1 z", main.Usage.UsageText);
        Assert.Equal("success", Assert.Single(main.Usage.Recent).Tone);

        // The summary is confirmed after another message has been opened in the same detail. The
        // result for the earlier message is not shown, and SummaryText stays empty.
        var summarizing = detail.Ai.RunCommand.ExecuteAsync(AiOperationType.MessageSummary);
        var summaryConsent = await OverlayAsync<ConsentViewModel>(main);
        var other = main.Mail.Messages.First(m => m.Id != detail.MessageId);
        main.Mail.SelectedMessage = other;
        await Until(() => detail.MessageId == other.Id, "another message");
        summaryConsent.ConfirmCommand.Execute(null);
        await summarizing;
        Assert.Equal("", detail.Ai.SummaryText);
    });

    [Fact]
    public Task Draft_is_generated_approved_and_sent() => OnUiThread(async () =>
    {
        using var test = await TestCore.CreateAsync();
        var (main, detail) = await OpenAsync(test, Invoice);
        var draft = detail.Draft;

        var generating = draft.GenerateCommand.ExecuteAsync(null);
        (await OverlayAsync<ConsentViewModel>(main)).ConfirmCommand.Execute(null);
        await generating;
        // The generated draft contains placeholders. After the text is replaced, Send stays
        // disabled until the draft is approved.
        Assert.True(draft.HasPlaceholders);
        draft.Text = "Dzień dobry,\n\npotwierdzam otrzymanie faktury.\n\nPozdrawiam";
        Assert.False(draft.SendCommand.CanExecute(null));
        await draft.ApproveCommand.ExecuteAsync(null);
        // Sending asks for confirmation. Once sent, the text is in the mock outbox and the draft
        // is no longer editable.
        var sending = draft.SendCommand.ExecuteAsync(null);
        (await OverlayAsync<ConfirmViewModel>(main)).ConfirmCommand.Execute(null);
        await sending;
        NoError(main);

        var account = Assert.Single(await test.Core.Accounts.ListAsync());
        var sent = Assert.Single(test.MockOutbox(account.Id));
        Assert.Contains("potwierdzam otrzymanie faktury", sent.PlainTextBody);
        Assert.False(draft.IsEditable);
    });

    [Fact]
    public Task Privacy_saves_a_choice_and_deletes_all_mail_data_after_confirmation() => OnUiThread(async () =>
    {
        using var test = await TestCore.CreateAsync();
        var (main, _) = await OpenAsync(test, null);
        var privacy = main.Privacy;

        // Setting AiEnabled saves without any command, and the banner text confirms the save.
        privacy.AiEnabled = false;
        await Until(() => main.BannerText == "Ustawienia prywatności zapisane.", "the save");
        var deleting = privacy.DeleteAllCommand.ExecuteAsync(null);
        var confirm = await OverlayAsync<ConfirmViewModel>(main);
        confirm.ConfirmCommand.Execute(null);
        await deleting;
        // After the danger confirmation every account is deleted and the mail view empties.
        await Until(() => !main.Mail.HasAccounts, "the mail view to empty");

        Assert.False((await test.Core.Privacy.GetAsync()).AiEnabled);
        Assert.True(confirm.IsDanger);
        Assert.Empty(await test.Core.Accounts.ListAsync());
    });

    [Fact]
    public Task Diagnostics_runs_checks_and_exports_a_clean_package() => OnUiThread(async () =>
    {
        using var test = await TestCore.CreateAsync();
        var (main, _) = await OpenAsync(test, null);
        var diagnostics = main.Diagnostics;

        main.Navigate(Section.Diagnostics);
        // Navigating starts loading the section, and its info text shows that loading finished.
        await Until(() => diagnostics.InfoText.Length > 0, "the diagnostics section");
        await diagnostics.RunChecksCommand.ExecuteAsync(null);
        await diagnostics.ExportCommand.ExecuteAsync(null);
        NoError(main);

        Assert.NotEmpty(diagnostics.Checks);
        Assert.DoesNotContain(diagnostics.Checks, c => c.StatusText == "Błąd");
        // The first line of ExportText carries the saved path after its prefix, and
        // DiagnosticPackage.Scan returns no findings for the exported bytes.
        var path = diagnostics.ExportText.Split('\n')[0]["Zapisano: ".Length..];
        Assert.Empty(DiagnosticPackage.Scan(File.ReadAllBytes(path)));
    });

    [Fact]
    public Task Service_section_shows_the_running_service_and_pauses_it() => OnUiThread(async () =>
    {
        // A running ServiceHost's controller is given to the core, so the Service section works
        // against a live runtime and pipe.
        await using var service = await ServiceTests.ServiceHost.StartAsync();
        using var test = await TestCore.CreateAsync(service: service.Controller);
        var main = new MainViewModel(test.Core);
        main.Navigate(Section.Service);
        await Until(() => main.Service.StatusText == "Działa", "the running service");
        Assert.True(main.Service.PauseCommand.CanExecute(null));
        // While the service runs, Pause is enabled and Start is not. After pausing, Resume is
        // enabled and the status uses the warning tone.
        Assert.False(main.Service.StartCommand.CanExecute(null));
        await main.Service.PauseCommand.ExecuteAsync(null);

        Assert.Equal(("Wstrzymana", "warning"), (main.Service.StatusText, main.Service.StatusTone));
        Assert.True(main.Service.ResumeCommand.CanExecute(null));
    });

    [Fact]
    public Task Help_answers_locally_and_through_the_assistant() => OnUiThread(async () =>
    {
        using var test = await TestCore.CreateAsync();
        // AI is enabled during onboarding so the assistant can answer.
        await test.Core.Onboarding.CompleteAsync(new OnboardingChoices { EnableAi = true });
        var help = new MainViewModel(test.Core).Help;

        help.Query = "Jak włączyć autostart?";
        // The local answer is set at once from the help entry matched by the query. The assistant
        // then replaces AnswerText with a different text and source.
        help.AskLocalCommand.Execute(null);
        var local = help.AnswerText;
        await help.AskAssistantCommand.ExecuteAsync(null);

        Assert.Equal("usluga-w-tle", help.Selected?.Id);
        Assert.NotEmpty(local);
        Assert.NotEqual(local, help.AnswerText);
        Assert.StartsWith("Asystent wsparcia (AI)", help.AnswerSource);
    });

    /// <summary>A shell over the core with AI on and the sandbox mailbox synced, started, with a message of the Inbox open if one is named.</summary>
    private static async Task<(MainViewModel, MessageDetailViewModel)> OpenAsync(TestCore test, string? subject)
    {
        // The mailbox is added and synced before the shell exists, so the inbox fills during
        // InitializeAsync.
        await test.AddSandboxMailboxAsync();
        var main = new MainViewModel(test.Core);
        await main.InitializeAsync();
        await Until(() => main.Mail.Messages.Count > 0, "inbox messages");
        if (subject is null)
        {
            // With no subject, the detail comes back null and callers must not use it.
            return (main, null!);
        }

        var item = main.Mail.Messages.First(m => m.Subject.StartsWith(subject, StringComparison.Ordinal));
        main.Mail.SelectedMessage = item;
        await Until(() => main.Mail.Detail?.MessageId == item.Id, "the message");
        return (main, main.Mail.Detail!);
    }

    private static async Task<T> OverlayAsync<T>(MainViewModel main) where T : class, IOverlay
    {
        // The type name appears in the timeout message.
        await Until(() => main.Overlay is T, typeof(T).Name);
        return (T)main.Overlay!;
    }

    private static async Task Until(Func<bool> condition, string what)
    {
        // Checks every 50 ms, and fails after 300 waits (about 15 seconds), naming what it waited
        // for.
        for (var i = 0; !condition(); i++)
        {
            Assert.True(i < 300, "Timed out waiting for " + what);
            await Task.Delay(50);
        }
    }

    /// <summary>Failed commands end as an error banner, not as an exception.</summary>
    private static void NoError(MainViewModel main) => Assert.True(main.BannerTone != "danger", main.BannerText);

    /// <summary>
    /// Runs the body on one thread that works off what is posted to its context, as a UI thread does.
    /// An <c>await Task.Yield()</c> in the body lets what was posted before it run.
    /// </summary>
    private static Task OnUiThread(Func<Task> body)
    {
        // Continuations run asynchronously, so completing done does not run the awaiting code on
        // this thread or inside ContinueWith.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var queue = new BlockingCollection<(SendOrPostCallback Callback, object? State)>();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new QueueContext(queue));
            // The continuation runs on the default scheduler, off this thread. Completing the
            // queue ends the loop below and lets the thread exit.
            body().ContinueWith(t =>
            {
                queue.CompleteAdding();
                // A faulted body fails done with its inner exceptions; otherwise done completes
                // normally.
                _ = t.Exception is { } e ? done.TrySetException(e.InnerExceptions) : done.TrySetResult();
            }, TaskScheduler.Default);
            // Runs posted callbacks one at a time, in order, until adding is complete. A callback
            // that throws fails the test, but the loop keeps draining the queue.
            foreach (var (callback, state) in queue.GetConsumingEnumerable())
            {
                try
                {
                    callback(state);
                }
                catch (Exception e)
                {
                    done.TrySetException(e);
                }
            }
        }) { IsBackground = true };
        thread.Start();
        // Two minutes at most, so a test that never finishes fails instead of hanging.
        return done.Task.WaitAsync(TimeSpan.FromMinutes(2));
    }

    /// <summary>
    /// Posts go to the shared queue. Send is not overridden and keeps the base behaviour of running
    /// the callback at once on the caller's thread.
    /// </summary>
    private sealed class QueueContext(BlockingCollection<(SendOrPostCallback, object?)> queue) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state)
        {
            try
            {
                // BlockingCollection.Add throws InvalidOperationException once CompleteAdding has
                // been called.
                queue.Add((d, state));
            }
            catch (InvalidOperationException)
            {
                // Posted after the test ended (a banner's timer): dropped.
            }
        }

        /// <summary>
        /// Returns the same instance, so copies still post to the one queue.
        /// </summary>
        public override SynchronizationContext CreateCopy() => this;
    }
}
