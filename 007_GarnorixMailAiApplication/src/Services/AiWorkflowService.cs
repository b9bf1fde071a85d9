using System.Collections.Concurrent;
using System.Threading.Tasks;
using Garnorix.MailAi.Ai;
using Garnorix.MailAi.Ai.Help;
using Garnorix.MailAi.Diagnostics;
using Garnorix.MailAi.Domain;
using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Limits;
using Garnorix.MailAi.Domain.Mail;
using Garnorix.MailAi.Domain.Settings;
using Garnorix.MailAi.Storage;

namespace Garnorix.MailAi.Application.Services;

/// <summary>Runs AI operations end to end: builds redacted input, runs the router/provider, stores
/// results and updates status.</summary>
public sealed class AiWorkflowService
{
    private readonly LocalStore store;
    private readonly MailboxService mailbox;
    private readonly AiTaskRunner runner;
    private readonly IEntitlementProvider entitlements;
    private readonly AppOptions options;
    private readonly TimeProvider clock;
    private readonly IDiagnosticSink diagnostics;

    private readonly ConcurrentDictionary<(Guid MessageId, Garnorix.MailAi.Domain.Ai.AiOperationType Operation),
        System.Lazy<System.Threading.Tasks.Task<AiRunResult>>> _inFlight = new();

    public AiWorkflowService(LocalStore store, MailboxService mailbox, AiTaskRunner runner,
        IEntitlementProvider entitlements, AppOptions options, TimeProvider clock, IDiagnosticSink diagnostics)
    {
        this.store = store;
        this.mailbox = mailbox;
        this.runner = runner;
        this.entitlements = entitlements;
        this.options = options;
        this.clock = clock;
        this.diagnostics = diagnostics;
    }

    public AiProviderInfo Provider => new(runner.Provider.ProviderName, runner.Provider.Model, runner.Provider.IsMock);

    /// <summary>Prepares what would be sent, with the redacted text, for the consent preview.</summary>
    public async Task<AiPreviewResult> PreviewAsync(AiRunRequest request, CancellationToken cancellationToken = default)
    {
        var privacy = await store.Settings.GetPrivacyAsync(cancellationToken).ConfigureAwait(false);
        // The fixed key "preview" is only a placeholder here, because a preview never reaches the
        // provider. BuildRequestAsync pads keys shorter than 8 characters, so this one becomes
        // "preview0".
        var taskRequest = await BuildRequestAsync(request, idempotencyKey: "preview", cancellationToken).ConfigureAwait(false);
        var preview = runner.Preview(taskRequest, privacy);
        var entitlement = await entitlements.GetCachedAsync(cancellationToken).ConfigureAwait(false);
        return new AiPreviewResult
        {
            Preview = preview,
            RenderedText = AiPolicy.RenderPreview(preview.Input),
            Entitlement = entitlement,
            LimitReached = entitlement is not null && !entitlement.AiAllowed || (entitlement?.Usage.IsExceeded ?? false),
            // Deterministic fingerprint of exactly what would be sent: the Run call re-prepares the
            // request, so it can prove nothing changed between the preview shown and confirmation.
            PreviewHash = Fingerprint(preview.Input),
        };
    }

    /// <summary>
    /// The operation number is part of the hashed text. The same rendered text for two different
    /// operations therefore gives two different fingerprints, so consent for one cannot be reused
    /// for the other.
    /// </summary>
    private static string Fingerprint(PreparedAiInput input) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes($"{(int)input.Operation}\n{AiPolicy.RenderPreview(input)}"))).ToLowerInvariant();

    /// <summary>
    /// Runs an operation. One operation per (message, action) per app instance: a second request while
    /// one is running attaches to the running task instead of starting a new one.
    /// </summary>
    public Task<AiRunResult> RunAsync(AiRunRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!request.UserConfirmedPreview)
        {
            throw new DomainException("CONSENT_REQUIRED", "AI can only be started after the user confirmed what will be sent.");
        }

        var key = (request.MessageId, request.Operation);
        // GetOrAdd may invoke the factory more than once under contention, but only the stored
        // Lazy is ever evaluated, so only one ExecuteAsync starts per key. A caller that attaches
        // to a running task gets the first caller's result, and its own request, instruction and
        // cancellation token are ignored.
        var lazy = _inFlight.GetOrAdd(key, _ => new Lazy<Task<AiRunResult>>(async () =>
        {
            try
            {
                // Task.Run gets CancellationToken.None so that the shared task always starts.
                // Cancellation reaches the work only through the first caller's token passed into
                // ExecuteAsync.
                return await Task.Run(() => ExecuteAsync(request, AiTriggerKind.UserAction, cancellationToken), CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                // The key is removed only when the task finishes, whether it succeeded or failed.
                // A later request then starts a fresh run instead of reusing a completed or
                // faulted task.
                _inFlight.TryRemove(key, out var _);
            }
        }));
        return lazy.Value;
    }

    /// <summary>
    /// The in-app support assistant. It sees only the written help library, never the mailbox. Its
    /// answer is never stored and never becomes an inbox draft.
    /// </summary>
    public async Task<AiTaskResult> AskSupportAsync(string question, HelpLibrary library,
        CancellationToken cancellationToken = default)
    {
        var privacy = await store.Settings.GetPrivacyAsync(cancellationToken).ConfigureAwait(false);
        var request = SupportAssistantRequest.Create(question, library, Guid.NewGuid().ToString("N"));
        try
        {
            return await runner.RunAsync(request, privacy, AiTriggerKind.UserAction, cancellationToken).ConfigureAwait(false);
        }
        catch (DomainException ex)
        {
            await diagnostics.WarningAsync("ai", "SUPPORT_ASSISTANT_FAILED", ex.Code, clock, cancellationToken).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Automation: automatic analysis only (local classification, then analysis) with a hard per-run
    /// budget. Draft replies are created only via <see cref="RunAsync"/> after explicit confirmation,
    /// never here.
    /// </summary>
    public async Task<AutomationReport> RunAutomationAsync(IReadOnlyList<Guid> messageIds,
        CancellationToken cancellationToken = default)
    {
        var privacy = await store.Settings.GetPrivacyAsync(cancellationToken).ConfigureAwait(false);
        if (!privacy.EffectiveAutoAnalysis)
        {
            return new AutomationReport { StoppedBecause = "CONSENT_REQUIRED" };
        }

        // Budget counts operations run, not messages.
        int budget = options.AutomationMaxOperationsPerRun;
        int processed = 0, operations = 0, failures = 0;
        string? stopped = null;

        foreach (var messageId in messageIds)
        {
            var message = await store.Messages.GetAsync(messageId, cancellationToken).ConfigureAwait(false);
            if (message is null || message.AnalysisStatus != AnalysisStatus.NotAnalyzed)
            {
                continue;
            }
            // The message is marked Queued before its operations run. The re-check after the loop
            // puts it back to NotAnalyzed if nothing moved it on to Completed or Failed.
            await store.Messages.SetAnalysisStatusAsync(messageId, AnalysisStatus.Queued, clock.GetUtcNow(), cancellationToken).ConfigureAwait(false);
            try
            {
                var wanted = new[] { AiOperationType.Classification, AiOperationType.MessageSummary };
                foreach (var operation in wanted)
                {
                    // The budget is checked before every operation. A message can therefore be cut off
                    // after Classification and never reach MessageSummary. With a budget of 0 or less,
                    // no operation runs, but the first unanalyzed message still counts as processed.
                    if (operations >= budget)
                    {
                        stopped = "BUDGET_REACHED";
                        break;
                    }
                    try
                    {
                        await ExecuteAsync(new AiRunRequest { MessageId = messageId, Operation = operation, UserConfirmedPreview = true },
                            AiTriggerKind.Automation, cancellationToken).ConfigureAwait(false);
                        // The counter goes up only after a successful run, so failed operations do not
                        // use up the budget.
                        operations++;
                    }
                    catch (DomainException ex)
                    {
                        failures++;
                        // Any failure ends this message's remaining operations. Only the codes in
                        // StopAutomationCodes also end the whole run; other failures move on to the
                        // next message.
                        if (StopAutomationCodes.Contains(ex.Code))
                        {
                            stopped = ex.Code;
                        }
                        break;
                    }
                }
            }
            finally
            {
                // A message whose operations did not run, were cancelled or failed must not stay "queued"
                // without a way to retry it.
                message = await store.Messages.GetAsync(messageId, CancellationToken.None).ConfigureAwait(false);
                if (message?.AnalysisStatus == AnalysisStatus.Queued)
                {
                    await store.Messages.SetAnalysisStatusAsync(messageId, AnalysisStatus.NotAnalyzed, clock.GetUtcNow(), CancellationToken.None).ConfigureAwait(false);
                }
            }
            // A message is counted as processed even when the budget or a failure kept some or all
            // of its operations from running. Messages that were skipped as missing or already
            // analyzed are not counted.
            processed++;
            if (stopped is not null)
            {
                break;
            }
        }

        return new AutomationReport { MessagesProcessed = processed, OperationsRun = operations, Failures = failures, StoppedBecause = stopped };
    }

    private async Task<AiRunResult> ExecuteAsync(AiRunRequest request, AiTriggerKind trigger, CancellationToken cancellationToken)
    {
        var privacy = await store.Settings.GetPrivacyAsync(cancellationToken).ConfigureAwait(false);
        var taskRequest = await BuildRequestAsync(request, Guid.NewGuid().ToString("N"), cancellationToken).ConfigureAwait(false);

        // Consent is bound to what was shown: if the text that would actually be sent has changed
        // since the preview, stop and make the user see it again. The comparison is over a fixed
        // length digest, so it cannot leak via timing which part of the text differed.
        if (trigger is AiTriggerKind.UserAction && request.ConfirmedPreviewHash is { } confirmed)
        {
            var current = Fingerprint(runner.Preview(taskRequest, privacy).Input);
            if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.ASCII.GetBytes(current), System.Text.Encoding.ASCII.GetBytes(confirmed)))
            {
                // CancellationToken.None is used so that the mismatch is still logged even if the
                // caller has already cancelled.
                await diagnostics.WarningAsync("ai", "AI_PREVIEW_CHANGED", request.Operation.ToString(), clock, CancellationToken.None).ConfigureAwait(false);
                throw new DomainException("CONSENT_REQUIRED", "The text to be sent changed after you reviewed it. Please review it again before it is sent.");
            }
        }

        AiTaskResult result;
        try
        {
            result = await runner.RunAsync(taskRequest, privacy, trigger, cancellationToken).ConfigureAwait(false);
        }
        catch (DomainException ex)
        {
            // A "this didn't work" analysis should be retryable, not permanently stuck.
            if (IsAnalysisFailure(request.Operation, ex))
            {
                await store.Messages.SetAnalysisStatusAsync(request.MessageId, AnalysisStatus.Failed, clock.GetUtcNow(), CancellationToken.None).ConfigureAwait(false);
            }
            await diagnostics.WarningAsync("ai", "AI_OPERATION_FAILED", $"{request.Operation}: {ex.Code}", clock, CancellationToken.None).ConfigureAwait(false);
            throw;
        }

        var artifact = new Garnorix.MailAi.Domain.Ai.AiArtifact
        {
            Id = Guid.NewGuid(),
            MessageId = request.MessageId,
            ArtifactType = result.ArtifactType,
            Content = result.Content,
            Model = result.Model,
            InputTokens = result.Usage.InputTokens,
            OutputTokens = result.Usage.OutputTokens,
            EstimatedCostUsd = result.ActualCostUsd,
            CreatedAt = clock.GetUtcNow(),
        };
        // From this point on, store writes use CancellationToken.None. Once the provider has
        // answered, a cancel must not leave an artifact without its draft or status update.
        await store.Artifacts.AddAsync(artifact, CancellationToken.None).ConfigureAwait(false);

        DraftReply? draft = null;
        if (request.Operation == AiOperationType.CreateDraft)
        {
            draft = DraftReply.Create(request.MessageId, result.Content, DraftAuthor.Ai, clock);
            await store.Drafts.SaveAsync(draft, CancellationToken.None).ConfigureAwait(false);
        }

        // Draft operations do not change the message's analysis status. Every other successful
        // operation marks it Completed.
        if (request.Operation is not (AiOperationType.CreateDraft or AiOperationType.ImproveDraft))
        {
            await store.Messages.SetAnalysisStatusAsync(request.MessageId, AnalysisStatus.Completed, clock.GetUtcNow(), CancellationToken.None).ConfigureAwait(false);
        }

        return new AiRunResult { Task = result, Artifact = artifact, Draft = draft };
    }

    /// <summary>
    /// The DomainException codes listed here are the provider and timeout failures that count as
    /// retryable analysis errors.
    /// </summary>
    private static bool IsAnalysisFailure(AiOperationType operation, DomainException ex) =>
        operation is not (AiOperationType.CreateDraft or AiOperationType.ImproveDraft)
        && ex.Code is "PROVIDER_UNAVAILABLE" or "PROVIDER_REJECTED" or "PROVIDER_MALFORMED_RESPONSE" or "TIMEOUT" or "PROVIDER_AUTH_FAILED";

    /// <summary>Reads the text that AI is allowed to see. Local analysis only; no model call yet.</summary>
    private async Task<AiTaskRequest> BuildRequestAsync(AiRunRequest request, string idempotencyKey, CancellationToken ct)
    {
        var message = await store.Messages.GetAsync(request.MessageId, ct).ConfigureAwait(false)
                      ?? throw new DomainException("NOT_FOUND", "The message does not exist.");
        var folder = await store.Folders.GetAsync(message.FolderId, ct).ConfigureAwait(false)
                     ?? throw new DomainException("NOT_FOUND", "The folder does not exist.");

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
                // Only up to MaxThreadBodyFetches bodies are fetched. The thread subject is
                // normalized, and each sender name falls back to the address when no name is
                // known.
                var thread = await mailbox.GetThreadTextsAsync(message, options.MaxThreadBodyFetches, ct).ConfigureAwait(false);
                return baseRequest with
                {
                    Thread = thread.Select(t => new AiThreadMessage(t.Message.FromName ?? t.Message.FromEmail, t.Message.ReceivedAt, t.Text)).ToList(),
                    Subject = MailThread.NormalizeSubject(message.Subject),
                };
            case AiOperationType.ImproveDraft:
                // An explicitly passed DraftText takes precedence over the stored active draft. If
                // neither exists, ExistingDraft is null.
                string? draftText = request.DraftText ?? (await store.Drafts.GetActiveForMessageAsync(message.Id, ct).ConfigureAwait(false))?.Content;
                return baseRequest with { ExistingDraft = draftText };
            case AiOperationType.SupportAssistant:
                // Support questions must never be built from a message, because the assistant may
                // only see the help library.
                throw DomainException.Validation("Operation", "Use AskSupportAsync for support questions.");
            default:
                var body = await mailbox.GetBodyAsync(message, folder, ct).ConfigureAwait(false);
                // A missing body is raised as PROVIDER_UNAVAILABLE, so analysis operations end up
                // in the retryable Failed state. The mailbox error code is carried along in
                // details.
                if (body.Text is null)
                {
                    throw new DomainException("PROVIDER_UNAVAILABLE", "The message text is not available right now (offline or the mail server did not answer).", details: new Dictionary<string, object?> { ["reason"] = body.ErrorCode });
                }
                return baseRequest with { Content = body.Text };
        }
    }

    private static readonly HashSet<string> StopAutomationCodes = new(StringComparer.Ordinal)
        { "LIMIT_EXCEEDED", "OFFLINE", "UNAUTHORIZED", "COST_CIRCUIT_OPEN", "AI_DISABLED", "CONSENT_REQUIRED", "DEVICE_NOT_ACTIVE", "SERVICE_UNAVAILABLE" };
}
