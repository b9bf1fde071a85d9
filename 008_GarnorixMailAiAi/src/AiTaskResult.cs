using Garnorix.MailAi.Domain.Ai;

namespace Garnorix.MailAi.Ai;

/// <summary>
/// What <see cref="IAiTaskService"/> returns: the generated content plus the metering the caller
/// audits and the spend the budget guard reserved.
/// </summary>
public sealed record AiTaskResult
{
    /// <summary>
    /// Operation decides which optional result below is filled: Classification, Tasks or
    /// ToneIntent. The others keep their defaults: null, except Tasks, which starts as an empty
    /// list rather than null.
    /// </summary>
    public required AiOperationType Operation { get; init; }

    /// <summary>The generated content: the reply body for drafting, the summary for summarization.</summary>
    public required string Content { get; init; }

    /// <summary>
    /// This record does not check ArtifactType against Operation, so any pairing can be built.
    /// </summary>
    public required AiArtifactType ArtifactType { get; init; }

    /// <summary>Set for <see cref="AiOperationType.Classification"/>; otherwise null.</summary>
    public ClassificationResult? Classification { get; init; }

    /// <summary>
    /// Set for task extraction (possibly empty); empty unless set.
    /// </summary>
    public IReadOnlyList<DetectedTask>? Tasks { get; init; } = Array.Empty<DetectedTask>();

    /// <summary>
    /// Set for tone detection, null for every other operation.
    /// </summary>
    public ToneIntentResult? ToneIntent { get; init; }

    /// <summary>The model that produced the content (for audit).</summary>
    public required string Model { get; init; }

    /// <summary>Metered token counts.</summary>
    public required AiUsage Usage { get; init; }

    /// <summary>What the estimator predicted before the call.</summary>
    public required decimal EstimatedCostUsd { get; init; }

    /// <summary>What was actually spent.</summary>
    public required decimal ActualCostUsd { get; init; }

    /// <summary>The audit row for this call.</summary>
    public required AiOperationRecord Record { get; init; }

    /// <summary>
    /// True when the content came back from the real backend/provider, false when the local stub
    /// filled the gap.
    /// </summary>
    public bool Metered { get; init; }
}
