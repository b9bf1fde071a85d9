/*
 * Runs one AI request through a fixed sequence: it estimates cost, reserves budget with the usage
 * gate, calls the provider under a retry policy, unmasks and parses the answer, then reports the
 * outcome to the gate and the operation log. A single idempotency key generated per run ties
 * together the reservation, the provider request and the log record. Every path that reaches the
 * provider ends in exactly one log record: the success path writes its own, and each failure or
 * cancellation goes through FinishFailureAsync before the exception is rethrown or wrapped.
 * Refusals from the gate are logged as blocked and rethrown. A provider that meters usage itself
 * skips the gate's completion step, and the record's Metered flag is set to true.
 */
using System.Diagnostics;
using Garnorix.MailAi.Ai.Providers;
using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Diagnostics;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Settings;
using Microsoft.Extensions.Logging;

namespace Garnorix.MailAi.Ai;

/// <summary>
/// Runs one AI operation end to end: preview, prepare, reserve, call the provider, parse, unmask and
/// account. The runner is provider-agnostic and never references UI, email transports or the backend
/// contracts; an application wires it with a policy, a usage gate, an operation log and a clock.
/// </summary>
public sealed class AiTaskRunner
{
    /// <summary>
    /// The adapter supplies the model name, pricing, output-token cap, mock flag and whether it
    /// meters usage itself; each is read fresh wherever it is needed.
    /// </summary>
    private readonly IAiProviderAdapter _provider;
    private readonly AiPolicy _policy;
    private readonly IAiUsageGate _gate;
    private readonly IAiOperationLog _log;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Only the Retry setting is read from these options, when the provider call is run.
    /// </summary>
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
        // Without options, a default AiRunnerOptions is used, so the retry policy always has a
        // value.
        _options = options ?? new AiRunnerOptions();
        // A NullLogger stands in when none is given, so the warning calls below need no null
        // checks.
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
    }

    /// <summary>
    /// Exposes the adapter so callers can inspect the model or mock flag without a second
    /// reference.
    /// </summary>
    public IAiProviderAdapter Provider => _provider;

    /// <summary>What a request would send and what it could cost, without calling the provider.</summary>
    public AiPreview Preview(AiTaskRequest request, PrivacySettings settings, AiTriggerKind trigger = AiTriggerKind.UserAction)
    {
        // Applies the privacy policy exactly as a real run would, so the preview shows the text
        // that would actually be sent.
        var prepared = _policy.Prepare(request, settings, trigger);
        // No idempotency key here: a preview reserves nothing, so there is nothing to deduplicate.
        var providerRequest = BuildProviderRequest(prepared, idempotencyKey: null);
        // Input tokens are estimated from both prompts, since both are sent and billed.
        var estimatedInput = TokenEstimator.Estimate(providerRequest.SystemPrompt) + TokenEstimator.Estimate(providerRequest.UserPrompt);
        // Expected output is capped by the provider's limit; for example, an expected 800 tokens
        // against a 500-token cap is estimated as 500.
        var estimatedOutput = Math.Min(TokenEstimator.ExpectedOutputTokens(request.Operation), _provider.MaxOutputTokens);

        return new AiPreview
        {
            Input = prepared,
            Model = _provider.Model,
            IsMockProvider = _provider.IsMock,
            EstimatedInputTokens = estimatedInput,
            ExpectedOutputTokens = estimatedOutput,
            EstimatedCostUsd = _provider.Pricing.Cost(estimatedInput, estimatedOutput),
            ViaBackend = _provider.MetersUsageItself,
        };
    }

    /// <summary>Run one operation end to end.</summary>
    /// <exception cref="DomainException">A policy or usage rule refused the request.</exception>
    /// <exception cref="AiProviderException">The provider failed and nothing was recovered.</exception>
    public async Task<AiTaskResult> RunAsync(
        AiTaskRequest request,
        PrivacySettings settings,
        AiTriggerKind trigger = AiTriggerKind.UserAction,
        CancellationToken cancellationToken = default)
    {
        // The preview supplies the estimates that are passed to the reservation and copied into
        // every record for this run.
        var preview = Preview(request, settings, trigger);
        // A fresh key per run in the 32-hex-digit "N" format; the reservation, provider request
        // and log record all carry it.
        var idempotencyKey = Guid.NewGuid().ToString("N");

        // --- Reserve. The gate decides whether the budget and cost circuit allow this; nothing has
        // left the device yet, so a refusal here costs the user no tokens. ---------------------------
        AiReservation reservation;
        // Only refusal codes are logged as blocked here; any other exception from the gate
        // propagates without a log record, because nothing was reserved.
        try
        {
            reservation = await _gate.ReserveAsync(
                new AiReservationRequest
                {
                    IdempotencyKey = idempotencyKey,
                    Operation = request.Operation,
                    Model = _provider.Model,
                    EstimatedInputTokens = preview.EstimatedInputTokens,
                    EstimatedCostUsd = preview.EstimatedCostUsd,
                    IsMockProvider = _provider.IsMock,
                },
                cancellationToken).ConfigureAwait(false);
        }
        catch (DomainException ex) when (IsRefusal(ex.Code))
        {
            // The preview's sent-character count and estimated cost are recorded, because no
            // provider call took place.
            await LogBlockedAsync(request, idempotencyKey, ex, preview.Input.SentChars, preview.EstimatedCostUsd, cancellationToken).ConfigureAwait(false);
            throw;
        }

        // --- Prepare the text to send and build the prompt. ----------------------------------------
        var input = _policy.Prepare(request, settings, trigger);
        // This request carries the run's key, unlike the one built for the preview.
        var providerRequest = BuildProviderRequest(input, idempotencyKey);

        // --- Call the provider, under the bounded retry policy. ------------------------------------
        var stopwatch = Stopwatch.StartNew();
        // The retry helper may invoke this delegate more than once; each attempt resends the same
        // request with the same idempotency key.
        Func<CancellationToken, Task<AiProviderResponse>> call = ct => _provider.CompleteAsync(providerRequest, ct);

        // The catch clauses are ordered so that each exception type reaches only one handler: the
        // first one's filter excludes the two types handled after it.
        AiProviderResponse response;
        try
        {
            // Cancellation of the caller's token is passed to the retry helper and surfaces as
            // OperationCanceledException.
            response = await AiRetry.ExecuteAsync(_options.Retry, call, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not AiProviderException)
        {
            // Unexpected exceptions are recorded as ServiceUnavailable and wrapped as
            // non-retryable, so callers only see AiProviderException from a provider failure.
            await FinishFailureAsync(request, idempotencyKey, reservation, input, preview, AiOutcome.Failed, DomainErrorCodes.ServiceUnavailable, stopwatch.ElapsedMilliseconds).ConfigureAwait(false);
            throw new AiProviderException(DomainErrorCodes.ServiceUnavailable, AppMessages.ServiceUnavailable, retryable: false, inner: ex);
        }
        catch (OperationCanceledException)
        {
            // Cancelled, not failed: the call is abandoned and the reservation released.
            await FinishFailureAsync(request, idempotencyKey, reservation, input, preview, AiOutcome.Cancelled, DomainErrorCodes.Cancelled, stopwatch.ElapsedMilliseconds).ConfigureAwait(false);
            throw;
        }
        catch (AiProviderException ex)
        {
            // Provider failures keep their own error code; no usage is passed, so the record shows
            // zero tokens and no actual cost.
            await FinishFailureAsync(request, idempotencyKey, reservation, input, preview, AiOutcome.Failed, ex.Code, stopwatch.ElapsedMilliseconds).ConfigureAwait(false);
            throw;
        }

        // --- Unmask, validate and account. ----------------------------------------------------------
        var unmasked = input.PrivacyApplied ? input.Masking.Session.Unmask(response.Text) : response.Text;

        AiTaskResult result;
        try
        {
            // Parsing happens after unmasking, so the structured results contain the original
            // values rather than placeholders.
            result = Build(request, unmasked, response, preview, stopwatch.ElapsedMilliseconds, idempotencyKey);
        }
        catch (AiResultException ex)
        {
            // A response that cannot be parsed was still produced, so its reported usage is passed
            // on and priced.
            await FinishFailureAsync(request, idempotencyKey, reservation, input, preview, AiOutcome.Failed, ex.Code, stopwatch.ElapsedMilliseconds, response.Usage).ConfigureAwait(false);
            throw new AiProviderException(ex.Code, AppMessages.OperationFailed, retryable: false, inner: ex);
        }

        // The || short-circuits: when the provider meters itself, the gate is never called and
        // Metered is true. CancellationToken.None lets accounting finish even if the caller has
        // cancelled.
        var metered = _provider.MetersUsageItself || await _gate.CompleteAsync(reservation, new AiCompletion
        {
            Outcome = AiOutcome.Succeeded,
            Operation = request.Operation,
            Model = _provider.Model,
            InputTokens = response.Usage.InputTokens,
            OutputTokens = response.Usage.OutputTokens,
            EstimatedCostUsd = preview.EstimatedCostUsd,
            ActualCostUsd = response.ReportedCostUsd ?? _provider.Pricing.Cost(response.Usage.InputTokens, response.Usage.OutputTokens),
            DurationMs = stopwatch.ElapsedMilliseconds,
            IsMockProvider = _provider.IsMock,
        }, CancellationToken.None).ConfigureAwait(false);

        // Metered and the detection warnings are only known here, after accounting.
        var record = result.Record with
        {
            Metered = metered,
            DetectionWarnings = input.Masking.Warnings.Codes(),
        };
        // Written with CancellationToken.None for the same reason: a completed, billed operation
        // must not lose its record.
        await _log.AddAsync(record, CancellationToken.None).ConfigureAwait(false);

        // The returned result carries the updated record, so callers see the same Metered flag and
        // warnings that were logged.
        return result with { Record = record };
    }

    /// <summary>The refusals a user's own settings or account produce, as opposed to service failures.</summary>
    private static bool IsRefusal(string code) => code is "OFFLINE"
        or "UNAUTHORIZED" or "LIMIT_EXCEEDED"
        or "COST_CIRCUIT_OPEN" or "DEVICE_NOT_ACTIVE"
        or "PLAN_INACTIVE" or "AI_DISABLED"
        or "SERVICE_UNAVAILABLE" or "EMAIL_NOT_VERIFIED";

    /// <summary>
    /// Shared by Preview and RunAsync, so the estimates are made from the same prompts that are
    /// actually sent.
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

    private AiTaskResult Build(AiTaskRequest request, string text, AiProviderResponse response, AiPreview preview, long durationMs, string key)
    {
        // Fields that don't apply to the operation stay null, except Tasks, which is an empty list
        // so callers can enumerate it without a null check.
        ClassificationResult? classification = null;
        IReadOnlyList<DetectedTask> tasks = [];
        ToneIntentResult? tone = null;

        string canonical;
        AiArtifactType artifact;
        // Structured operations are parsed and then re-serialized into a canonical form, while
        // text operations are only trimmed. A parse error surfaces as AiResultException, which
        // RunAsync turns into a failure record.
        switch (request.Operation)
        {
            case AiOperationType.Classification:
                classification = ResultParser.ParseClassification(text);
                canonical = AiArtifactContent.Serialize(classification);
                artifact = AiArtifactType.Classification;
                break;
            case AiOperationType.ExtractTasks:
                tasks = ResultParser.ParseTasks(text);
                canonical = AiArtifactContent.Serialize(tasks);
                artifact = AiArtifactType.TaskList;
                break;
            case AiOperationType.ToneIntent:
                tone = ResultParser.ParseToneIntent(text);
                canonical = AiArtifactContent.Serialize(tone);
                artifact = AiArtifactType.ToneIntent;
                break;
            case AiOperationType.CreateDraft:
                canonical = text.Trim();
                artifact = AiArtifactType.ReplyDraft;
                break;
            case AiOperationType.ImproveDraft:
                canonical = text.Trim();
                artifact = AiArtifactType.RewrittenText;
                break;
            case AiOperationType.MessageSummary:
                canonical = text.Trim();
                artifact = AiArtifactType.Summary;
                break;
            case AiOperationType.ThreadSummary:
                canonical = text.Trim();
                artifact = AiArtifactType.ThreadSummary;
                break;
            // An unlisted operation still returns its trimmed text, with no artifact type.
            default:
                canonical = text.Trim();
                artifact = AiArtifactType.None;
                break;
        }

        // A cost reported by the provider takes precedence; otherwise it is computed from the
        // token counts using the adapter's pricing.
        var actualCost = response.ReportedCostUsd ?? _provider.Pricing.Cost(response.Usage.InputTokens, response.Usage.OutputTokens);
        // Metered and DetectionWarnings are left unset here, because RunAsync fills them in after
        // accounting.
        var record = new AiOperationRecord
        {
            Id = Guid.NewGuid(),
            IdempotencyKey = key,
            OperationType = request.Operation,
            Model = response.ReportedModel ?? _provider.Model,
            MessageId = request.MessageId,
            InputChars = preview.Input.SentChars,
            OutputChars = canonical.Length,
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
            Content = canonical,
            ArtifactType = artifact,
            Classification = classification,
            Tasks = tasks,
            ToneIntent = tone,
            Model = response.ReportedModel ?? _provider.Model,
            Usage = response.Usage,
            EstimatedCostUsd = preview.EstimatedCostUsd,
            ActualCostUsd = actualCost,
            Record = record,
        };
    }

    /// <summary>Log a failed or cancelled attempt and release whatever usage it reserved.</summary>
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
        // A null usage yields zero tokens and a null actual cost, which keeps "no usage reported"
        // distinct from a known cost of zero.
        var inputTokens = usage?.InputTokens ?? 0;
        var outputTokens = usage?.OutputTokens ?? 0;
        var actual = usage is null ? (decimal?)null : _provider.Pricing.Cost(inputTokens, outputTokens);

        // A backend adapter records its own usage server-side, whatever happened here. Writing a
        // second record would count the same work twice, so only this device's ledger is touched.
        var metered = _provider.MetersUsageItself || await _gate.CompleteAsync(reservation, new AiCompletion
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

        // The status is Cancelled only for the cancelled outcome; every other outcome is recorded
        // as Failed, together with its error code.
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
            Status = outcome == AiOutcome.Cancelled ? AiOperationStatus.Cancelled : AiOperationStatus.Failed,
            ErrorCode = errorCode,
            IsMock = _provider.IsMock,
            Metered = metered,
            CreatedAt = _clock.GetUtcNow(),
        }, CancellationToken.None).ConfigureAwait(false);

        // The warning carries only the operation and error code, never prompt or response text.
        _logger.LogWarning("AI operation {Operation} did not complete: {ErrorCode}.", request.Operation, errorCode);
    }

    /// <summary>Record a request that never left the device. Never throws.</summary>
    private async Task LogBlockedAsync(AiTaskRequest request, string? key, DomainException reason, int inputChars, decimal estimated, CancellationToken ct)
    {
        // A cancellation of ct still propagates. Any other failure to write the log is only logged
        // here, so the caller's rethrow of the original refusal is what surfaces.
        try
        {
            await _log.AddAsync(new AiOperationRecord
            {
                Id = Guid.NewGuid(),
                IdempotencyKey = "blocked-" + Guid.NewGuid().ToString("N"),
                OperationType = request.Operation,
                Model = _provider.Model,
                MessageId = request.MessageId,
                InputChars = inputChars,
                EstimatedCostUsd = estimated,
                Status = AiOperationStatus.Blocked,
                ErrorCode = reason.Code,
                IsMock = _provider.IsMock,
                Metered = true,
                CreatedAt = _clock.GetUtcNow(),
            }, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Only the text SecretRedactor.Describe returns is logged, not the raw exception.
            _logger.LogWarning("Could not record a blocked AI request: {Reason}", SecretRedactor.Describe(ex, 300));
        }
    }
}
