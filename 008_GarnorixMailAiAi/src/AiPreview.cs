namespace Garnorix.MailAi.Ai;

/// <summary>
/// What the estimator predicted for a prepared input — shown before the call. Token counts are
/// ESTIMATES (~3.5 chars/token + output allowance); the real numbers come back in
/// <see cref="AiTaskResult.Usage"/>.
/// </summary>
public sealed record AiPreview
{
    public required PreparedAiInput Input { get; init; }
    public required string Model { get; init; }
    /// <summary>True when the model is the local mock (no cloud token charge for the provider call itself).</summary>
    public required bool IsMockProvider { get; init; }
    /// <summary>
    /// At ~3.5 chars/token, rounded up: 700 characters give 200 tokens, 701 give 201, and empty
    /// input gives 0.
    /// </summary>
    public required long EstimatedInputTokens { get; init; }
    /// <summary>
    /// A fixed allowance per operation, such as 250 for drafting.
    /// </summary>
    public required long ExpectedOutputTokens { get; init; }
    public required decimal EstimatedCostUsd { get; init; }

    /// <summary>
    /// True when the call is expected to go through the backend.
    /// </summary>
    public bool ViaBackend { get; init; }
}
