using Garnorix.MailAi.Domain.Validation;

namespace Garnorix.MailAi.Domain.Ai;

/// <summary>A suggested task surfaced from message content. Suggestion only — nothing is created or scheduled.</summary>
public sealed record DetectedTask
{
    public required string Title { get; init; }

    /// <summary>Model-extracted due date, if any. Deadlines still resolve through the Schedule module.</summary>
    public DateOnly? DueDate { get; init; }

    public double Confidence { get; init; }

    /// <summary>
    /// Title goes through Guard with a limit of 300. Confidence follows the same rule as
    /// ClassificationResult: NaN becomes 0, anything else is clamped into 0..1.
    /// </summary>
    public DetectedTask Validated() => this with
    {
        Title = Guard.NotBlank(Title, nameof(Title), 300),
        Confidence = double.IsNaN(Confidence) ? 0 : Math.Clamp(Confidence, 0, 1)
    };
}
