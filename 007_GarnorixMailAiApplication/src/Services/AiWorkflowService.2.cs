/*
 * AiWorkflowService turns a message id and an operation into an AI request, runs it through the
 * task runner and stores what comes back. PreviewAsync and ExecuteAsync both build their request
 * through BuildRequestAsync, which loads the message and folder and then adds thread texts, an
 * existing draft or the body, depending on the operation. RunAsync serves user runs and shares one
 * in-flight task per message and operation. RunAutomationAsync walks pending messages, runs
 * Classify and then QuickSummary under a per-run budget, and restores the status of any message
 * left unfinished. ExecuteAsync saves an artifact, saves a draft for DraftReply, and updates the
 * message's analysis status.
 */
using System.Collections.Concurrent;
using Garnorix.MailAi.Ai;
using Garnorix.MailAi.Ai.Help;
using Garnorix.MailAi.Diagnostics;
using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Mail;
using Garnorix.MailAi.Storage;

namespace Garnorix.MailAi.Application.Services;

/// <summary>Runs AI operations on messages: previews, confirmed runs, support questions and automation.</summary>
public sealed class AiWorkflowService
{
    /// <summary>
    /// Codes that end a whole automation run; any other DomainException only stops work on the
    /// current message, and the loop moves on to the next one.
    /// </summary>
    private static readonly HashSet<string> StopAutomationCodes = new()
    {
        "LIMIT_EXCEEDED", "OFFLINE", "UNAUTHORIZED", "COST_CIRCUIT_OPEN",
        "AI_DISABLED", "CONSENT_REQUIRED", "DEVICE_NOT_ACTIVE", "SERVICE_UNAVAILABLE",
    };

    private readonly LocalStore _store;
    private readonly MailboxService _mailbox;
    private readonly AiTaskRunner _runner;
    private readonly IEntitlementProvider _entitlements;
    private readonly AppOptions _options;
    private readonly TimeProvider _clock;
    private readonly IDiagnosticSink _diagnostics;

    /// <summary>
    /// Keyed by message and operation. GetOrAdd may build more than one Lazy when callers race, but
    /// only the stored one's Value is read, so only one ExecuteAsync starts per key.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid MessageId, AiOperationType Operation), Lazy<Task<AiRunResult>>>
        _inFlight = new();

    public AiWorkflowService(LocalStore store, MailboxService mailbox, AiTaskRunner runner,
        IEntitlementProvider entitlements, AppOptions options, TimeProvider clock, IDiagnosticSink diagnostics)
    {
        _store = store;
        _mailbox = mailbox;
        _runner = runner;
        _entitlements = entitlements;
        _options = options;
        _clock = clock;
        _diagnostics = diagnostics;
    }

    /// <summary>Which provider and model serve AI requests, and whether it is the deterministic mock.</summary>
    public AiProviderInfo Provider => new(_runner.Provider.ProviderName, _runner.Provider.Model, _runner.Provider.IsMock);

    /// <summary>Fetch the message content, build the exact request and report what would leave the device.
    /// Nothing is sent and nothing counts against the plan.</summary>
    public async Task<AiPreviewResult> PreviewAsync(AiRunRequest request,
        CancellationToken cancellationToken = default)
    {
        var privacy = await _store.Settings.GetPrivacyAsync(cancellationToken).ConfigureAwait(false);
        // The fixed key "preview" is seven characters, so BuildRequestAsync pads it to "preview0";
        // a real run gets a fresh 32-character GUID key instead.
        var taskRequest = await BuildRequestAsync(request, "preview", cancellationToken).ConfigureAwait(false);
        var preview = _runner.Preview(taskRequest, privacy, AiTriggerKind.User);
        var snapshot = await _entitlements.GetCachedAsync(cancellationToken).ConfigureAwait(false);
        // LimitReached is true when the cached snapshot disallows AI or its usage is exceeded;
        // with no snapshot cached yet, it is false.
        return new AiPreviewResult
        {
            Preview = preview,
            RenderedText = AiPolicy.RenderPreview(preview.Input),
            Entitlement = snapshot,
            LimitReached = (snapshot is not null && !snapshot.AiAllowed) || (snapshot?.Usage.IsExceeded ?? false),
        };
    }

    /// <summary>Confirm, run, persist. Duplicate confirmations share one call.
    /// <see cref="AiRunRequest.UserConfirmedPreview"/> is the caller's promise that the user saw
    /// exactly this content in <see cref="PreviewAsync"/>.</summary>
    public Task<AiRunResult> RunAsync(AiRunRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Checked before the in-flight lookup, so an unconfirmed request never joins or starts a
        // shared run.
        if (!request.UserConfirmedPreview)
        {
            throw new DomainException("CONSENT_REQUIRED",
                "AI can only be started after the user confirmed what will be sent.", false, null, null);
        }

        var key = (request.MessageId, request.Operation);
        // A second confirmation for the same key while a run is active gets the same task, with
        // its result or exception; the factory keeps the first caller's request and token, so the
        // later caller's token has no effect.
        return _inFlight.GetOrAdd(key, k => new Lazy<Task<AiRunResult>>(async () =>
        {
            try
            {
                // The caller's token still reaches ExecuteAsync, and ExecuteAsync runs on the
                // thread pool rather than synchronously inside Lazy.Value.
                return await Task.Run(() => ExecuteAsync(request, AiTriggerKind.User, cancellationToken),
                    CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                // The entry is dropped on success or failure, so a later confirmation starts a
                // fresh run instead of reusing a finished or faulted task.
                _inFlight.TryRemove(k, out _);
            }
        })).Value;
    }

    /// <summary>Answer a question about how to use MailAI from the bundled help library.</summary>
    public async Task<AiTaskResult> AskSupportAsync(string question, HelpLibrary library, CancellationToken cancellationToken = default)
    {
        var privacy = await _store.Settings.GetPrivacyAsync(cancellationToken).ConfigureAwait(false);
        // Support answers get a fresh key per question and are returned only: no artifact, draft
        // or message status is written.
        var taskRequest = SupportAssistantRequest.Create(question, library, Guid.NewGuid().ToString("N"));
        try
        {
            return await _runner.RunAsync(taskRequest, privacy, AiTriggerKind.User, cancellationToken).ConfigureAwait(false);
        }
        catch (DomainException ex)
        {
            // Only DomainException is logged here, with its code; other exceptions pass through
            // with no warning.
            await _diagnostics.WarningAsync("ai", "SUPPORT_ASSISTANT_FAILED", ex.Code, _clock, cancellationToken).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Run the ladder's safe automatic steps for the given unanalysed messages: classify first, then
    /// quick-summarise. Stops at the per-run budget or on an error that makes further calls pointless.</summary>
    public async Task<AutomationReport> RunAutomationAsync(IReadOnlyList<Guid> messageIds,
        CancellationToken cancellationToken = default)
    {
        var privacy = await _store.Settings.GetPrivacyAsync(cancellationToken).ConfigureAwait(false);
        // When automatic analysis is not in effect, no message is read or changed and every count
        // in the report stays zero.
        if (!privacy.EffectiveAutoAnalysis)
            return new AutomationReport { StoppedBecause = "CONSENT_REQUIRED" };

        // The budget counts successful operations across all messages in this run. With the
        // default of 30 and two steps per message, 15 messages get both steps; the 16th hits the
        // check before Classify, is counted as processed and is reset to Pending.
        var budget = _options.AutomationMaxOperationsPerRun;
        var processed = 0;
        var operationsRun = 0;
        var failures = 0;
        string? stoppedBecause = null;

        foreach (var messageId in messageIds)
        {
            var message = await _store.Messages.GetAsync(messageId, cancellationToken).ConfigureAwait(false);
            // Missing messages and messages that are not Pending, including ones already
            // Analyzing, are skipped and not counted as processed.
            if (message is null || message.AnalysisStatus != AnalysisStatus.Pending)
                continue;

            // Marking Analyzing before any call lets the finally block recognise a message whose
            // work did not finish.
            await _store.Messages.SetAnalysisStatusAsync(messageId, AnalysisStatus.Analyzing, _clock.GetUtcNow(), cancellationToken)
                .ConfigureAwait(false);

            try
            {
                foreach (var operation in new[] { AiOperationType.Classify, AiOperationType.QuickSummary })
                {
                    if (operationsRun >= budget)
                    {
                        stoppedBecause = "BUDGET_REACHED";
                        break;
                    }

                    try
                    {
                        // ExecuteAsync is called directly, so RunAsync's confirmation check and
                        // in-flight sharing are bypassed; the gate for this path is the privacy
                        // check above.
                        await ExecuteAsync(new AiRunRequest
                        {
                            MessageId = messageId,
                            Operation = operation,
                            UserConfirmedPreview = true,
                        }, AiTriggerKind.Automatic, cancellationToken).ConfigureAwait(false);
                        // Counted only after success, so failed calls do not use up the budget.
                        operationsRun++;
                    }
                    catch (DomainException ex)
                    {
                        failures++;
                        // A failing Classify skips QuickSummary for that message; only the listed
                        // codes stop the run as a whole.
                        if (StopAutomationCodes.Contains(ex.Code))
                            stoppedBecause = ex.Code;
                        break;
                    }
                }
            }
            finally
            {
                // Uses CancellationToken.None so the reset still happens when the run's token has
                // been cancelled.
                var current = await _store.Messages.GetAsync(messageId, CancellationToken.None).ConfigureAwait(false);
                // This puts a message back to Pending if it is still Analyzing, for example when the
                // budget ran out first or the run was cancelled or failed. Statuses already set to Analyzed
                // or Failed by ExecuteAsync are left alone.
                if (current is not null && current.AnalysisStatus == AnalysisStatus.Analyzing)
                {
                    await _store.Messages.SetAnalysisStatusAsync(messageId, AnalysisStatus.Pending, _clock.GetUtcNow(), CancellationToken.None)
                        .ConfigureAwait(false);
                }
            }

            // Counts every message that reached Analyzing, including one where the budget stopped
            // the loop before any call.
            processed++;
            if (stoppedBecause is not null)
                break;
        }

        return new AutomationReport
        {
            MessagesProcessed = processed,
            OperationsRun = operationsRun,
            Failures = failures,
            StoppedBecause = stoppedBecause,
        };
    }

    private async Task<AiRunResult> ExecuteAsync(AiRunRequest request, AiTriggerKind trigger, CancellationToken cancellationToken)
    {
        var privacy = await _store.Settings.GetPrivacyAsync(cancellationToken).ConfigureAwait(false);
        // Errors from building the request, such as a missing body, are thrown here, outside the
        // try below, so they never mark the message Failed or log AI_OPERATION_FAILED.
        var taskRequest = await BuildRequestAsync(request, Guid.NewGuid().ToString("N"), cancellationToken).ConfigureAwait(false);

        AiTaskResult result;
        try
        {
            result = await _runner.RunAsync(taskRequest, privacy, trigger, cancellationToken).ConfigureAwait(false);
        }
        catch (DomainException ex)
        {
            // Only provider-side failures of analysis operations mark a message Failed; other
            // codes, such as LIMIT_EXCEEDED, leave its status as it was.
            if (IsAnalysisFailure(request.Operation, ex))
            {
                await _store.Messages.SetAnalysisStatusAsync(request.MessageId, AnalysisStatus.Failed, _clock.GetUtcNow(),
                    CancellationToken.None).ConfigureAwait(false);
            }

            // The warning records only the operation and error code.
            await _diagnostics.WarningAsync("ai", "AI_OPERATION_FAILED", $"{request.Operation}: {ex.Code}", _clock,
                CancellationToken.None).ConfigureAwait(false);
            throw;
        }

        var artifact = new AiArtifact
        {
            Id = Guid.NewGuid(),
            MessageId = request.MessageId,
            ArtifactType = result.ArtifactType,
            Content = result.Content,
            Model = result.Model,
            InputTokens = result.Usage.InputTokens,
            OutputTokens = result.Usage.OutputTokens,
            EstimatedCostUsd = result.ActualCostUsd,
            CreatedAt = _clock.GetUtcNow(),
        };
        // Once the runner has returned a result, saving uses CancellationToken.None, so the
        // artifact and draft are stored even if the caller cancels.
        await _store.Artifacts.AddAsync(artifact, CancellationToken.None).ConfigureAwait(false);

        DraftReply? draft = null;
        if (request.Operation == AiOperationType.DraftReply)
        {
            draft = DraftReply.Create(request.MessageId, result.Content, DraftAuthor.Ai, _clock, null);
            await _store.Drafts.SaveAsync(draft, CancellationToken.None).ConfigureAwait(false);
        }

        // Draft operations leave the analysis status alone; every other successful operation,
        // user-started ones included, marks the message Analyzed.
        if (request.Operation is not (AiOperationType.DraftReply or AiOperationType.RewriteDraft))
        {
            await _store.Messages.SetAnalysisStatusAsync(request.MessageId, AnalysisStatus.Analyzed, _clock.GetUtcNow(),
                CancellationToken.None).ConfigureAwait(false);
        }

        return new AiRunResult { Task = result, Artifact = artifact, Draft = draft };
    }

    /// <summary>
    /// Drafting operations never count as analysis failures, whatever the code.
    /// </summary>
    private static bool IsAnalysisFailure(AiOperationType operation, DomainException ex) =>
        operation is not (AiOperationType.DraftReply or AiOperationType.RewriteDraft)
        && ex.Code is "PROVIDER_UNAVAILABLE" or "PROVIDER_REJECTED" or "PROVIDER_MALFORMED_RESPONSE" or "TIMEOUT"
            or "PROVIDER_AUTH_FAILED";

    private async Task<AiTaskRequest> BuildRequestAsync(AiRunRequest request, string idempotencyKey, CancellationToken ct)
    {
        // A missing message or folder raises NOT_FOUND; the folder is loaded for every operation,
        // although only the default branch passes it on.
        var message = await _store.Messages.GetAsync(request.MessageId, ct).ConfigureAwait(false)
            ?? throw new DomainException("NOT_FOUND", "The message does not exist.", false, null, null);
        var folder = await _store.Folders.GetAsync(message.FolderId, ct).ConfigureAwait(false)
            ?? throw new DomainException("NOT_FOUND", "The folder does not exist.", false, null, null);

        // A key shorter than eight characters is padded with '0' up to eight.
        var baseRequest = new AiTaskRequest
        {
            Operation = request.Operation,
            IdempotencyKey = idempotencyKey.Length >= 8 ? idempotencyKey : idempotencyKey.PadRight(8, '0'),
            MessageId = message.Id,
            Subject = message.Subject,
            SenderName = message.FromName,
            Instruction = request.Instruction,
        };

        switch (request.Operation)
        {
            case AiOperationType.ThreadSummary:
                // Fetches at most MaxThreadBodyFetches texts (default 5); each sender falls back
                // to the email address when no name is set, and the subject is normalised for the
                // thread.
                var texts = await _mailbox.GetThreadTextsAsync(message, _options.MaxThreadBodyFetches, ct).ConfigureAwait(false);
                return baseRequest with
                {
                    Thread = texts
                        .Select(t => new AiThreadMessage(t.Item1.FromName ?? t.Item1.FromEmail, t.Item1.ReceivedAt, t.Item2))
                        .ToList(),
                    Subject = MailThread.NormalizeSubject(message.Subject),
                };

            case AiOperationType.RewriteDraft:
                // Draft text in the request wins over the stored active draft; if neither exists,
                // ExistingDraft is null.
                var existingDraft = request.DraftText
                    ?? (await _store.Drafts.GetActiveForMessageAsync(message.Id, ct).ConfigureAwait(false))?.Content;
                return baseRequest with { ExistingDraft = existingDraft };

            case AiOperationType.SupportQuestion:
                // Support questions must use AskSupportAsync, which builds its own request from
                // the help library.
                throw DomainException.Validation("Operation", "Use AskSupportAsync for support questions.");

            default:
                var body = await _mailbox.GetBodyAsync(message, folder, ct).ConfigureAwait(false);
                // A body with no text becomes PROVIDER_UNAVAILABLE, carrying the body's error code
                // as "reason". That code is not a stop code, so automation skips the message,
                // which the finally block resets to Pending.
                if (body.Text is null)
                {
                    throw new DomainException("PROVIDER_UNAVAILABLE",
                        "The message text is not available right now (offline or the mail server did not answer).", false,
                        new Dictionary<string, object> { ["reason"] = body.ErrorCode! }, null);
                }

                return baseRequest with { Content = body.Text };
        }
    }
}
