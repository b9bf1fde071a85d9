/*
 * Runs one AI operation through a fixed sequence. The policy prepares the input, a preview
 * estimates tokens and cost, and the usage gate reserves quota. The provider is then called under
 * the retry policy, and the answer is parsed by operation type. Finally the reservation is settled
 * and an audit record is written. One idempotency key per run ties together the reservation, the
 * provider request and the success or failure record. Each step depends on the one before it: a
 * blocked input never reaches the gate, and a refused reservation never reaches the provider.
 */
using Garnorix.MailAi.Ai.Providers;
using Garnorix.MailAi.Diagnostics;
using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Settings;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Garnorix.MailAi.Ai;

/// <summary>
/// Runs one AI operation end to end: build the data policy, ask the gate, call
/// the provider, parse the structured result, settle the reservation and write
/// an audit record.
/// </summary>
public sealed class AiTaskRunner
{
    private readonly IAiProviderAdapter _provider;
    private readonly AiPolicy _policy;
    private readonly IAiUsageGate _gate;
    private readonly IAiOperationLog _log;
    private readonly TimeProvider _clock;
    private readonly AiRunnerOptions _options;
    private readonly ILogger _logger;

    public AiTaskRunner(
        IAiProviderAdapter provider,
        AiPolicy policy,
        IAiUsageGate gate,
        IAiOperationLog log,
        TimeProvider clock,
        AiRunnerOptions? options = null,
        ILogger? logger = null)
    {
        _provider = provider;
        _policy = policy;
        _gate = gate;
        _log = log;
        _clock = clock;
        // Without options the runner uses a default AiRunnerOptions, which also supplies the retry
        // policy used in RunAsync.
        _options = options ?? new AiRunnerOptions();
        // NullLogger lets the warning calls below run without a null check when no logger is
        // given.
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>The provider this runner calls. Exposed so the composition root can show its identity.</summary>
    public IAiProviderAdapter Provider => _provider;

    /// <summary>
    /// What a run would send and cost, without sending anything and without
    /// touching quota. What the user reviews is produced by exactly the code
    /// that would send it.
    /// </summary>
    public AiPreview Preview(AiTaskRequest request, PrivacySettings settings, AiTriggerKind trigger = AiTriggerKind.UserAction)
    {
        // Prepare applies the privacy settings and trigger, and may mark the input as Blocked
        // instead of throwing; RunAsync reads that flag.
        var input = _policy.Prepare(request, settings, trigger);
        // No key is passed because nothing is sent. RunAsync builds its real request with this
        // same method, so the estimated prompt text matches what is sent.
        var prompt = BuildProviderRequest(input, idempotencyKey: null);

        // Input tokens are estimated from both prompts together, system and user.
        var inputTokens = TokenEstimator.Estimate(prompt.SystemPrompt) + TokenEstimator.Estimate(prompt.UserPrompt);
        // The expected output is capped at the provider's limit. For example, an operation that
        // expects 800 tokens against a limit of 500 is estimated and priced at 500.
        var outputTokens = Math.Min(TokenEstimator.ExpectedOutputTokens(request.Operation), _provider.MaxOutputTokens);

        return new AiPreview
        {
            Input = input,
            Model = _provider.Model,
            IsMockProvider = _provider.IsMock,
            EstimatedInputTokens = inputTokens,
            ExpectedOutputTokens = outputTokens,
            EstimatedCostUsd = _provider.Pricing.Cost(inputTokens, outputTokens),
            ViaBackend = _provider.MetersUsageItself,
        };
    }

    /// <summary>
    /// Refusals that are about the environment rather than this particular
    /// request. Recording an audit row for these would write one per message in
    /// a list, for every opened message, and grow the table without bound.
    /// </summary>
    private static bool IsRefusal(string code) => code switch
    {
        "OFFLINE" or "UNAUTHORIZED" or "LIMIT_EXCEEDED" or "COST_CIRCUIT_OPEN" or "DEVICE_NOT_ACTIVE"
            or "PLAN_INACTIVE" or "AI_DISABLED" or "SERVICE_UNAVAILABLE" or "EMAIL_NOT_VERIFIED" => true,
        _ => false,
    };

    /// <summary>Runs an operation.</summary>
    public async Task<AiTaskResult> RunAsync(
        AiTaskRequest request,
        PrivacySettings settings,
        AiTriggerKind trigger = AiTriggerKind.UserAction,
        CancellationToken cancellationToken = default)
    {
        // The "N" format gives 32 hex digits with no dashes. The blocked path below does not use
        // this key.
        var key = Guid.NewGuid().ToString("N");
        var sw = System.Diagnostics.Stopwatch.StartNew();

        // The preview is computed before anything is sent, including for a
        // request that is then refused, so the record of a blocked request still
        // says what it would have cost.
        var preview = Preview(request, settings, trigger);
        // A blocked input is recorded and thrown before the gate is asked, so no quota is reserved
        // for it.
        if (preview.Input.Blocked is { } blocked)
        {
            // LogBlockedAsync swallows audit failures other than cancellation, so the
            // DomainException below is still the one the caller sees.
            await LogBlockedAsync(request, key, blocked, preview.Input.SentChars, preview.EstimatedCostUsd, cancellationToken).ConfigureAwait(false);
            throw new DomainException(blocked.Code, blocked.Message);
        }

        var input = preview.Input;

        var reservation = await _gate.ReserveAsync(new AiRequest
        {
            Operation = request.Operation,
            IdempotencyKey = key,
            EstimatedInputTokens = preview.EstimatedInputTokens,
            ExpectedOutputTokens = preview.ExpectedOutputTokens,
            EstimatedCostUsd = preview.EstimatedCostUsd,
            Trigger = trigger,
        }, cancellationToken).ConfigureAwait(false);

        if (!reservation.Allowed)
        {
            // If the gate denies the request without giving a reason, the refusal falls back to
            // LIMIT_EXCEEDED.
            var refusal = reservation.Refusal ?? new DomainException("LIMIT_EXCEEDED", "The AI usage limit for this month has been reached.");
            // Only refusals outside IsRefusal's list are settled and recorded, with Refused as the
            // outcome and zero duration.
            if (!IsRefusal(refusal.Code))
            {
                await FinishFailureAsync(request, key, reservation, input, preview, AiOutcome.Refused, refusal.Code, 0L).ConfigureAwait(false);
            }
            throw refusal;
        }

        AiProviderResponse response;
        // The request is built once, outside the retry lambda, so every attempt carries the same
        // key and prompts.
        var providerRequest = BuildProviderRequest(input, key);
        try
        {
            response = await _options.RetryPolicy.ExecuteAsync(
                ct => _provider.CompleteAsync(providerRequest, ct),
                cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates as is, with no settlement or audit record.
            throw;
        }
        catch (Exception ex)
        {
            // A DomainException keeps its code. A provider exception supplies its own code, and
            // anything else becomes PROVIDER_ERROR. The message passes through
            // SecretRedactor.Describe, capped at 500.
            var mapped = ex is DomainException de ? de : new DomainException(
                ex is AiProviderException pex ? pex.Code : "PROVIDER_ERROR",
                SecretRedactor.Describe(ex, 500));
            // The elapsed time includes every retry attempt, not just the last one.
            await FinishFailureAsync(request, key, reservation, input, preview, AiOutcome.Failed, mapped.Code, sw.ElapsedMilliseconds).ConfigureAwait(false);
            throw mapped;
        }

        AiTaskResult result;
        try
        {
            // Build throws DomainException when the text cannot be parsed for a structured
            // operation.
            result = Build(request, response.Text, response, preview, sw.ElapsedMilliseconds, key);
        }
        catch (DomainException parseError)
        {
            // Usage is passed here because the provider did answer, so the failure record carries
            // the consumed tokens and a computed cost.
            await FinishFailureAsync(request, key, reservation, input, preview, AiOutcome.Failed, parseError.Code, sw.ElapsedMilliseconds, response.Usage).ConfigureAwait(false);
            throw;
        }

        // A provider that meters its own usage counts as reported without asking the gate;
        // otherwise the gate's return value decides Metered.
        var successReported = _provider.MetersUsageItself;
        if (!successReported)
        {
            // CancellationToken.None keeps a late caller cancellation from skipping settlement
            // after the provider has already answered.
            successReported = await _gate.CompleteAsync(reservation, new AiCompletion
            {
                Outcome = AiOutcome.Succeeded,
                Operation = request.Operation,
                Model = result.Model,
                InputTokens = result.Usage.InputTokens,
                OutputTokens = result.Usage.OutputTokens,
                EstimatedCostUsd = preview.EstimatedCostUsd,
                ActualCostUsd = result.ActualCostUsd,
                DurationMs = result.Record!.DurationMs,
                IsMockProvider = _provider.IsMock,
            }, CancellationToken.None).ConfigureAwait(false);
        }

        // Record is never null here because Build always sets it. Metered is assigned before the
        // record is written, so the stored row carries it.
        result.Record.Metered = successReported;
        await _log.AddAsync(result.Record, CancellationToken.None).ConfigureAwait(false);

        return result;
    }

    /// <summary>
    /// Shared by Preview and RunAsync so the preview and the real call use identical prompts.
    /// </summary>
    private AiProviderRequest BuildProviderRequest(PreparedAiInput input, string? idempotencyKey) => new()
    {
        Operation = input.Operation,
        SystemPrompt = PromptBuilder.BuildSystemPrompt(input),
        UserPrompt = PromptBuilder.BuildUserPrompt(input),
        Input = input,
        MaxOutputTokens = _provider.MaxOutputTokens,
        IdempotencyKey = idempotencyKey,
    };

    private AiTaskResult Build(
        AiTaskRequest request,
        string text,
        AiProviderResponse response,
        AiPreview preview,
        long durationMs,
        string key)
    {
        // Fields an operation does not produce stay null, or an empty task list, in the result.
        ClassificationResult? classification = null;
        IReadOnlyList<Domain.Ai.DetectedTask> tasks = Array.Empty<Domain.Ai.DetectedTask>();
        ToneIntentResult? toneIntent = null;
        string content;
        AiArtifactType artifact;

        // Classification, task extraction and tone/intent are parsed by ResultParser and stored
        // serialised. The other operations keep the trimmed raw text, and any unlisted operation
        // is stored as a Draft artifact.
        switch (request.Operation)
        {
            case AiOperationType.Classification:
                classification = ResultParser.ParseClassification(text);
                content = AiArtifactContent.Serialize(classification);
                artifact = AiArtifactType.Classification;
                break;

            case AiOperationType.TaskExtraction:
                tasks = ResultParser.ParseTasks(text);
                content = AiArtifactContent.Serialize(tasks);
                artifact = AiArtifactType.Tasks;
                break;

            case AiOperationType.ToneIntent:
                toneIntent = ResultParser.ParseToneIntent(text);
                content = AiArtifactContent.Serialize(toneIntent);
                artifact = AiArtifactType.ToneIntent;
                break;

            case AiOperationType.Summary:
                content = text.Trim();
                artifact = AiArtifactType.Summary;
                break;

            case AiOperationType.ReplyDraft:
                content = text.Trim();
                artifact = AiArtifactType.ReplyDraft;
                break;

            case AiOperationType.DailySummary:
                content = text.Trim();
                artifact = AiArtifactType.DailySummary;
                break;

            default:
                content = text.Trim();
                artifact = AiArtifactType.Draft;
                break;
        }

        // A cost and model reported by the provider take precedence. Otherwise the cost comes from
        // the provider's pricing applied to the reported usage, and the model from the configured
        // one.
        var actualCost = response.ReportedCostUsd ?? _provider.Pricing.Cost(response.Usage.InputTokens, response.Usage.OutputTokens);
        var model = response.ReportedModel ?? _provider.Model;

        // OutputChars counts the stored content, that is the serialised or trimmed text, not the
        // raw response.
        var record = new AiOperationRecord
        {
            Id = Guid.NewGuid(),
            IdempotencyKey = key,
            OperationType = request.Operation,
            Model = model,
            MessageId = request.MessageId,
            InputChars = preview.Input.SentChars,
            OutputChars = content.Length,
            InputTokens = response.Usage.InputTokens,
            OutputTokens = response.Usage.OutputTokens,
            EstimatedCostUsd = preview.EstimatedCostUsd,
            ActualCostUsd = actualCost,
            DurationMs = durationMs,
            Status = AiOperationStatus.Succeeded,
            IsMock = _provider.IsMock,
            CreatedAt = _clock.GetUtcNow(),
        };

        return new AiTaskResult
        {
            Operation = request.Operation,
            Content = content,
            ArtifactType = artifact,
            Classification = classification,
            Tasks = tasks,
            ToneIntent = toneIntent,
            Model = model,
            Usage = response.Usage,
            EstimatedCostUsd = preview.EstimatedCostUsd,
            ActualCostUsd = actualCost,
            Record = record,
        };
    }

    private async Task FinishFailureAsync(
        AiTaskRequest request,
        string key,
        AiReservation reservation,
        PreparedAiInput input,
        AiPreview preview,
        AiOutcome outcome,
        string errorCode,
        long durationMs,
        AiUsage? usage = null)
    {
        // Without usage the tokens are 0 and the actual cost stays null rather than 0. With usage,
        // the cost is priced from the reported tokens.
        var inputTokens = usage?.InputTokens ?? 0L;
        var outputTokens = usage?.OutputTokens ?? 0L;
        var actual = usage is null ? (decimal?)null : _provider.Pricing.Cost(inputTokens, outputTokens);

        // A backend that saw the request settles its own reservation; telling
        // it here as well would consume the quota twice.
        var reported = _provider.MetersUsageItself
            || await _gate.CompleteAsync(reservation, new AiCompletion
            {
                Outcome = outcome,
                Operation = request.Operation,
                Model = _provider.Model,
                InputTokens = inputTokens,
                OutputTokens = outputTokens,
                EstimatedCostUsd = preview.EstimatedCostUsd,
                ActualCostUsd = actual,
                DurationMs = durationMs,
                IsMockProvider = _provider.IsMock,
            }, CancellationToken.None).ConfigureAwait(false);

        // Cancelled and Refused keep their own status; every other outcome is recorded as Failed.
        await _log.AddAsync(new AiOperationRecord
        {
            Id = Guid.NewGuid(),
            IdempotencyKey = key,
            OperationType = request.Operation,
            Model = _provider.Model,
            MessageId = request.MessageId,
            InputChars = input.SentChars,
            InputTokens = inputTokens,
            OutputTokens = outputTokens,
            EstimatedCostUsd = preview.EstimatedCostUsd,
            ActualCostUsd = actual,
            DurationMs = durationMs,
            Status = outcome == AiOutcome.Cancelled ? AiOperationStatus.Cancelled : outcome == AiOutcome.Refused ? AiOperationStatus.Refused : AiOperationStatus.Failed,
            ErrorCode = errorCode,
            IsMock = _provider.IsMock,
            Metered = reported,
            CreatedAt = _clock.GetUtcNow(),
        }, CancellationToken.None).ConfigureAwait(false);

        // The warning carries only the operation and the error code, not the exception text.
        _logger.LogWarning("AI operation {Operation} did not complete: {ErrorCode}.", request.Operation, errorCode);
    }

    /// <summary>
    /// A refused request is still recorded. "Why was my quota reached, nothing
    /// was sent today" needs an explanation after the fact, and the refusal
    /// point is the only place the reason is known.
    /// </summary>
    private async Task LogBlockedAsync(AiTaskRequest request, string key, DomainException reason, int inputChars, decimal estimated, CancellationToken ct)
    {
        try
        {
            // Unlike the other audit writes, this one honours the caller's token, and a
            // cancellation is allowed to propagate.
            await _log.AddAsync(new AiOperationRecord
            {
                Id = Guid.NewGuid(),
                // A distinct key per refused attempt. Reusing the shared one
                // would make every refusal look like a replay of the last.
                IdempotencyKey = $"blocked-{Guid.NewGuid():N}",
                OperationType = request.Operation,
                Model = _provider.Model,
                MessageId = request.MessageId,
                InputChars = inputChars,
                EstimatedCostUsd = estimated,
                Status = AiOperationStatus.Refused,
                ErrorCode = reason.Code,
                IsMock = _provider.IsMock,
                Metered = true,
                CreatedAt = _clock.GetUtcNow(),
            }, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The description is capped at 300 before logging.
            _logger.LogWarning("Could not record a blocked AI request: {Reason}", SecretRedactor.Describe(ex, 300));
        }
    }
}
