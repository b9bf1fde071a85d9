namespace Garnorix.MailAi.Domain.Ai;

/// <summary>
/// Structured classification outcome. <see cref="Confidence"/> and <see cref="Rationale"/> are
/// advisory metadata for the user/demo — policy decisions use <see cref="Category"/> and
/// <see cref="Priority"/> only, never these. <see cref="Rationale"/> must never carry credentials,
/// infrastructure secrets, or message bodies.
/// </summary>
public sealed record ClassificationResult
{
    public required MessageCategory Category { get; init; }
    public required MessagePriority Priority { get; init; }
    public double Confidence { get; init; }
    public string? Rationale { get; init; }

    /// <summary>
    /// NaN becomes 0 because Math.Clamp would pass it through; other values are clamped, so 1.4
    /// becomes 1. Rationale keeps its first 500 characters, and null stays null.
    /// </summary>
    public ClassificationResult Validated() => this with
    {
        Confidence = double.IsNaN(Confidence) ? 0 : Math.Clamp(Confidence, 0, 1),
        Rationale = Rationale is { Length: > 500 } longRationale ? longRationale[..500] : Rationale
    };
}
