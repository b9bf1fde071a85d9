/*
 * Runs the AI features end to end on a TestCore in sandbox mode with a synced sandbox mailbox. It
 * covers preview and run with consent, stored artifacts and operation records, drafts from
 * proposal to sending, usage limits, help answers, the background work engine and cancellation.
 * Most tests start from the invoice message found by its subject, call the services on
 * CoreServices, then read the store directly to see what was saved. The order matters: preview
 * first, then run with the confirmation flag and the preview's hash.
 */
using Garnorix.MailAi.Application.Service;
using Garnorix.MailAi.Application.Services;
using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Mail;
using Garnorix.MailAi.Mail;

namespace Garnorix.MailAi.Tests.Application;

public sealed class AiTests
{
    /// <summary>
    /// Each operation must produce one matching artifact type. Only the two draft operations leave
    /// the message's AnalysisStatus at NotAnalyzed; all the others mark it Completed.
    /// </summary>
    [Theory]
    [InlineData(AiOperationType.MessageSummary, AiArtifactType.Summary)]
    [InlineData(AiOperationType.ThreadSummary, AiArtifactType.ThreadSummary)]
    [InlineData(AiOperationType.Classification, AiArtifactType.Classification)]
    [InlineData(AiOperationType.ExtractTasks, AiArtifactType.TaskList)]
    [InlineData(AiOperationType.ToneIntent, AiArtifactType.ToneIntent)]
    [InlineData(AiOperationType.CreateDraft, AiArtifactType.ReplyDraft)]
    [InlineData(AiOperationType.ImproveDraft, AiArtifactType.RewrittenText)]
    public async Task Each_operation_is_previewed_run_and_recorded(AiOperationType operation, AiArtifactType artifactType)
    {
        using var test = await TestCore.CreateAsync();
        var account = await test.AddSandboxMailboxAsync();
        var invoice = await test.InboxMessageAsync(account.Id, "Faktura");
        // The same request feeds both preview and run. The run only adds the consent flag and the
        // preview's hash through with, so the hashed input does not change.
        var request = new AiRunRequest { MessageId = invoice.Id, Operation = operation, DraftText = "Dzień dobry, dziękujemy za fakturę." };

        var preview = await test.Core.Ai.PreviewAsync(request);
        var result = await test.Core.Ai.RunAsync(request with { UserConfirmedPreview = true, ConfirmedPreviewHash = preview.PreviewHash });
        // The record is looked up by the idempotency key carried on the result, which links the
        // run to its stored operation.
        var record = await test.Core.Store.Operations.GetByKeyAsync(result.Task.Record.IdempotencyKey);

        Assert.True(preview.Preview.IsMockProvider);
        // PL61, the start of an IBAN, must not appear in what the preview renders.
        Assert.DoesNotContain("PL61", preview.RenderedText);
        Assert.Contains(await test.Core.Store.Artifacts.ListForMessageAsync(invoice.Id),
            a => a.ArtifactType == artifactType && a.Content == result.Task.Content && a.Content.Length > 0);
        Assert.Equal((operation, AiOperationStatus.Succeeded, true), (record!.OperationType, record.Status, record.IsMock));
        Assert.Equal(operation is AiOperationType.CreateDraft or AiOperationType.ImproveDraft ? AnalysisStatus.NotAnalyzed : AnalysisStatus.Completed,
            (await test.Core.Store.Messages.GetAsync(invoice.Id))!.AnalysisStatus);
    }

    [Fact]
    public async Task Run_without_consent_or_after_the_text_changed_is_refused()
    {
        using var test = await TestCore.CreateAsync();
        var account = await test.AddSandboxMailboxAsync();
        var invoice = await test.InboxMessageAsync(account.Id, "Faktura");
        var request = new AiRunRequest { MessageId = invoice.Id, Operation = AiOperationType.ImproveDraft, DraftText = "Pierwsza wersja." };
        var preview = await test.Core.Ai.PreviewAsync(request);

        var unconfirmed = await Assert.ThrowsAsync<DomainException>(() => test.Core.Ai.RunAsync(request));
        // Both refusals give CONSENT_REQUIRED: one runs without confirming, the other confirms
        // with a hash taken for a different DraftText. This shows the hash ties consent to the
        // exact text that was previewed.
        var changed = await Assert.ThrowsAsync<DomainException>(() => test.Core.Ai.RunAsync(
            request with { DraftText = "Inna wersja.", UserConfirmedPreview = true, ConfirmedPreviewHash = preview.PreviewHash }));

        Assert.Equal(("CONSENT_REQUIRED", "CONSENT_REQUIRED"), (unconfirmed.Code, changed.Code));
    }

    [Fact]
    public async Task Ai_draft_is_edited_approved_once_filled_in_and_sent_to_the_mock_outbox()
    {
        using var test = await TestCore.CreateAsync();
        var account = await test.AddSandboxMailboxAsync();
        var invoice = await test.InboxMessageAsync(account.Id, "Faktura");

        // Only the confirmation flag is set, with no preview hash, and the run still goes ahead
        // and returns the draft it saved.
        var run = await test.Core.Ai.RunAsync(new AiRunRequest { MessageId = invoice.Id, Operation = AiOperationType.CreateDraft, UserConfirmedPreview = true });
        var draft = run.Draft!;
        // Approving the raw AI proposal fails with VALIDATION_FAILED while it still holds the
        // [UZUPEŁNIJ placeholders. Once the user saves an edit without them, approval passes.
        var refused = await Assert.ThrowsAsync<DomainException>(() => test.Core.Drafts.ApproveAsync(draft.Id, confirmedByUser: true));
        var edited = await test.Core.Drafts.SaveEditAsync(draft.Id, "Dzień dobry,\n\npotwierdzam otrzymanie faktury.\n\nPozdrawiam");
        await test.Core.Drafts.ApproveAsync(edited.Id, confirmedByUser: true);
        var sent = await test.Core.Drafts.SendAsync(edited.Id, userConfirmedSend: true);
        var outbox = test.MockOutbox(account.Id);

        Assert.Contains("[UZUPEŁNIJ", draft.Content);
        Assert.Equal((DraftAuthor.Ai, DraftStatus.Proposed), (draft.CreatedBy, draft.Status));
        Assert.Equal("VALIDATION_FAILED", refused.Code);
        Assert.Equal(DraftStatus.Sent, sent.Status);
        var mail = Assert.Single(outbox);
        // The reply goes to the original sender, with Re: added to the subject and the edited text
        // (not the AI proposal) as its plain-text body.
        Assert.Equal((invoice.FromEmail, "Re: " + invoice.Subject, edited.Content), (mail.To[0], mail.Subject, mail.PlainTextBody));
    }

    [Fact]
    public async Task Reply_is_not_sent_unapproved_or_unconfirmed_and_a_discarded_draft_is_not_active()
    {
        using var test = await TestCore.CreateAsync();
        var account = await test.AddSandboxMailboxAsync();
        var invoice = await test.InboxMessageAsync(account.Id, "Faktura");
        var draft = await test.Core.Drafts.CreateManualAsync(invoice.Id, "Dziękuję, faktura przyjęta.");

        var unapproved = await Assert.ThrowsAsync<DomainException>(() => test.Core.Drafts.SendAsync(draft.Id, userConfirmedSend: true));
        await test.Core.Drafts.ApproveAsync(draft.Id, confirmedByUser: true);
        var unconfirmed = await Assert.ThrowsAsync<DomainException>(() => test.Core.Drafts.SendAsync(draft.Id, userConfirmedSend: false));
        await test.Core.Drafts.DiscardAsync(draft.Id);

        // Sending before approval is a CONFLICT. Sending an approved draft without confirmation
        // needs consent. After Discard there is no active draft and the outbox stays empty.
        Assert.Equal(("CONFLICT", "CONSENT_REQUIRED"), (unapproved.Code, unconfirmed.Code));
        Assert.Null(await test.Core.Drafts.GetActiveAsync(invoice.Id));
        Assert.Empty(test.MockOutbox(account.Id));
    }

    [Fact]
    public async Task Usage_is_counted_and_the_sandbox_limit_refuses_the_next_operation()
    {
        // GARNORIX_SANDBOX_LIMIT of 2 allows two operations. The third run and the help assistant
        // are both refused, and each refusal is stored as a Blocked record with LIMIT_EXCEEDED,
        // which gives the count of 2 below.
        using var test = await TestCore.CreateAsync(new Dictionary<string, string> { ["GARNORIX_SANDBOX_LIMIT"] = "2" });
        var account = await test.AddSandboxMailboxAsync();
        var invoice = await test.InboxMessageAsync(account.Id, "Faktura");
        // Builds a confirmed request without a preview hash, which these runs accept.
        AiRunRequest Run(AiOperationType operation) => new() { MessageId = invoice.Id, Operation = operation, UserConfirmedPreview = true };

        await test.Core.Ai.RunAsync(Run(AiOperationType.MessageSummary));
        await test.Core.Ai.RunAsync(Run(AiOperationType.Classification));
        var usage = await test.Core.Usage.GetAsync(refresh: true);
        // A preview at the limit does not throw; it reports LimitReached instead.
        var preview = await test.Core.Ai.PreviewAsync(Run(AiOperationType.ToneIntent));
        var refused = await Assert.ThrowsAsync<DomainException>(() => test.Core.Ai.RunAsync(Run(AiOperationType.ToneIntent)));
        var help = await Assert.ThrowsAsync<DomainException>(() => test.Core.Help.AskAssistantAsync("Jak dodać skrzynkę?"));
        // A window of one day on each side of now catches every record this test wrote.
        var records = await test.Core.Store.Operations.ListAsync(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));

        Assert.Equal((2, 2, true, true), (usage.Entitlement!.Usage.Used, usage.Local.Succeeded, usage.LimitReached, usage.IsSandbox));
        Assert.True(preview.LimitReached);
        Assert.Equal(("LIMIT_EXCEEDED", "LIMIT_EXCEEDED"), (refused.Code, help.Code));
        Assert.Equal(2, records.Count(r => r.Status == AiOperationStatus.Blocked && r.ErrorCode == "LIMIT_EXCEEDED"));
    }

    [Fact]
    public async Task Help_is_searched_locally_and_the_assistant_answers_from_the_articles()
    {
        using var test = await TestCore.CreateAsync();
        // Before onboarding turns AI on, the assistant refuses with AI_DISABLED. Search and
        // AnswerLocally below work without AI.
        var disabled = await Assert.ThrowsAsync<DomainException>(() => test.Core.Help.AskAssistantAsync("Jak dodać skrzynkę?"));
        await test.Core.Onboarding.CompleteAsync(new OnboardingChoices { EnableAi = true });

        var found = test.Core.Help.Search("Jak dodać skrzynkę IMAP?");
        // A query that matches no article gets a fixed local reply and does not call the AI.
        var nothing = test.Core.Help.AnswerLocally("zzzz qqqq");
        var answer = await test.Core.Help.AskAssistantAsync("Czy usunięcie skrzynki kasuje pocztę na serwerze?");
        var record = await test.Core.Store.Operations.GetByKeyAsync(answer.AiResult!.Record.IdempotencyKey);

        Assert.Equal("AI_DISABLED", disabled.Code);
        Assert.Equal("Skrzynki pocztowe", found[0].Article.Title);
        Assert.Equal((false, true), (nothing.UsedAi, nothing.Text.StartsWith("Nie znalazłem", StringComparison.Ordinal)));
        Assert.True(answer.UsedAi);
        Assert.Contains("Poczta na serwerze zostaje nietknięta", answer.Text);
        Assert.Equal((AiOperationType.SupportAssistant, AiOperationStatus.Succeeded), (record!.OperationType, record.Status));
    }

    [Fact]
    public async Task Work_engine_cycle_syncs_every_mailbox_and_auto_analyses_new_inbox_mail_within_its_budget()
    {
        using var test = await TestCore.CreateAsync();
        var core = test.Core;
        await core.Onboarding.CompleteAsync(new OnboardingChoices { EnableAi = true });
        var account = await core.Accounts.AddSandboxAccountAsync();
        await core.Accounts.AddSandboxAccountAsync("Zepsuta", "fail-auth@zepsuta.example");
        var engine = test.WorkEngine();

        // First cycle: auto-analysis is still off. The working sandbox account syncs 19 new
        // messages, the second account counts as failed, and nothing is analysed.
        var first = await engine.RunCycleAsync(CancellationToken.None);
        await core.Privacy.SaveAsync((await core.Privacy.GetAsync()) with { AutoAnalysisEnabled = true });
        // Second cycle: there is no new mail, but auto-analysis now runs 10 operations and stops
        // with BUDGET_REACHED. At two operations per message (summary and classification), that
        // makes the 5 analysed messages.
        var second = await engine.RunCycleAsync(CancellationToken.None);
        var inbox = (await test.InboxAsync(account.Id)).Folder;
        var analysed = (await core.Mailbox.ListMessagesAsync(inbox.Id)).Where(m => m.AnalysisStatus == AnalysisStatus.Completed).ToList();

        Assert.Equal((1, 1, 19, 0), (first.AccountsSynced, first.AccountsFailed, first.NewMessages, first.AutoAnalysisOperations));
        Assert.Equal((0, 10, "BUDGET_REACHED"), (second.NewMessages, second.AutoAnalysisOperations, second.AnalysisStoppedBecause));
        Assert.Equal(5, analysed.Count);
        foreach (var message in analysed)
        {
            // Order() makes the check independent of the order in which artifacts were stored.
            Assert.Equal([AiArtifactType.Summary, AiArtifactType.Classification],
                (await core.Store.Artifacts.ListForMessageAsync(message.Id)).Select(a => a.ArtifactType).Order());
        }
    }

    [Fact]
    public async Task Automation_cancelled_during_a_message_leaves_it_for_the_next_run()
    {
        // Cancellation is driven by clock readings rather than a timer, so it happens at a fixed
        // point inside the automation run.
        using var cancel = new CancellationTokenSource();
        var clock = new CancellingClock(cancel);
        using var test = await TestCore.CreateAsync(clock: clock);
        var account = await test.AddSandboxMailboxAsync();
        await test.Core.Privacy.SaveAsync((await test.Core.Privacy.GetAsync()) with { AutoAnalysisEnabled = true });
        var message = await test.InboxMessageAsync(account.Id, "Faktura");

        // Arming only now keeps the clock readings made during setup out of the count.
        clock.Armed = true;
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => test.Core.Ai.RunAutomationAsync([message.Id], cancel.Token));

        // The message goes back to NotAnalyzed instead of staying Queued, so the next run picks it
        // up again.
        Assert.Equal(AnalysisStatus.NotAnalyzed, (await test.Core.Store.Messages.GetAsync(message.Id))!.AnalysisStatus);
    }

    /// <summary>Cancels at the second reading once armed: after the one that stamps the message Queued.</summary>
    private sealed class CancellingClock(CancellationTokenSource cancel) : TimeProvider
    {
        /// <summary>
        /// Counts readings only while armed, because the increment is behind the Armed check in the
        /// &amp;&amp; expression.
        /// </summary>
        private int _readings;

        public bool Armed { get; set; }

        public override DateTimeOffset GetUtcNow()
        {
            // Fires only once, on the second armed reading. Later readings count 3, 4 and so on
            // and do not cancel again.
            if (Armed && ++_readings == 2)
            {
                cancel.Cancel();
            }

            // Returns the system time, so cancellation is the only way this clock differs from a
            // normal one.
            return base.GetUtcNow();
        }
    }
}
