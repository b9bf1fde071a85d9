namespace Garnorix.MailAi.Domain.Ai;

/// <summary>Advisory tone/intent of a sender. Sentiment is presentation-only; it must never weaken a security decision.</summary>
public sealed record ToneIntentResult
{
    /// <summary>formal | urgent | neutral | aggressive (free text, lowercased by the service layer).</summary>
    public required string Tone { get; init; }

    /// <summary>inquiry | request | complaint | information (free text, lowercased by the service layer).</summary>
    public required string Intent { get; init; }
}
