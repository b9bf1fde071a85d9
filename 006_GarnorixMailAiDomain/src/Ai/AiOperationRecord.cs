using Garnorix.MailAi.Domain.Validation;

namespace Garnorix.MailAi.Domain.Ai;

/// <summary>
/// An auditable record of one provider call. Stored metadata-only: prompts and replies are never
/// persisted here. <see cref="IdempotencyKey"/> is unique so a retried request cannot double-bill.
/// </summary>
public sealed record AiOperationRecord
{
    public required Guid Id { get; init; }

    /// <summary>Caller-supplied key (from the <c>Idempotency-Key</c> header); unique in storage.</summary>
    public required string IdempotencyKey { get; init; }

    public required AiOperationType OperationType { get; init; }

    public required string Model { get; init; }

    public Guid? MessageId { get; init; }

    public int InputChars { get; init; }
    public int OutputChars { get; init; }

    public long InputTokens { get; init; }
    public long OutputTokens { get; init; }
    public decimal EstimatedCostUsd { get; init; }
    public decimal? ActualCostUsd { get; init; }

    public long DurationMs { get; init; }

    public required AiOperationStatus Status { get; init; }
    /// <summary>
    /// Coarse terminal classification (<see cref="AiErrorCode"/> value). Never a provider message;
    /// the full failure category lives in the records' <c>category</c> property.
    /// </summary>
    public string? ErrorCode { get; init; }

    public bool IsMock { get; init; }
    public bool Metered { get; init; }

    /// <summary>Codes of what masking and unmasking noticed; never the masked values.</summary>
    public IReadOnlyList<string> DetectionWarnings { get; init; } = [];

    public required DateTimeOffset CreatedAt { get; init; }

    /// <summary>
    /// Returns a normalized copy and leaves the instance it is called on unchanged, so callers must
    /// keep the result.
    /// </summary>
    public AiOperationRecord Validated()
    {
        Guard.NotEmpty(Id, nameof(Id));
        Guard.NonNegative(InputTokens, nameof(InputTokens));
        Guard.NonNegative(OutputTokens, nameof(OutputTokens));
        Guard.NonNegative(EstimatedCostUsd, nameof(EstimatedCostUsd));
        // A null actual cost is allowed and skips the check; only a supplied value must be
        // non-negative.
        if (ActualCostUsd is { } actual) Guard.NonNegative(actual, nameof(ActualCostUsd));

        // Numeric checks run first, then the three text fields are replaced by Guard's results
        // with limits of 128, 200 and 100.
        return this with
        {
            IdempotencyKey = Guard.NotBlank(IdempotencyKey, nameof(IdempotencyKey), 128),
            Model = Guard.NotBlank(Model, nameof(Model), 200),
            ErrorCode = Guard.OptionalText(ErrorCode, nameof(ErrorCode), 100)
        };
    }
}
