/*
 * Holds email content prepared for an AI operation, counts of what preparation changed, and the
 * masking session that decides whether the answer must be unmasked.
 */
using Garnorix.MailAi.Domain.Ai;

namespace Garnorix.MailAi.Ai;

public sealed record PreparedAiInput
{
    public required AiOperationType Operation { get; init; }
    public required string Subject { get; init; }
    public required string Text { get; init; }
    public string? ExistingDraft { get; init; }
    public string? Instruction { get; init; }
    public string? ReferenceText { get; init; }
    public string Language { get; init; } = "pl";
    public int OriginalChars { get; init; }
    /// <summary>
    /// Computed on each read, and Instruction is not counted, so a 100-char Text, a 20-char Subject
    /// and no draft or reference give 120.
    /// </summary>
    public int SentChars => Text.Length + Subject.Length + (ExistingDraft?.Length ?? 0) + (ReferenceText?.Length ?? 0);
    public bool Truncated { get; init; }
    public IReadOnlyDictionary<string, int> MaskedCounts { get; init; } = new Dictionary<string, int>();
    public int RemovedHiddenCharacters { get; init; }
    public MaskingSession Masking { get; init; } = new();
    /// <summary>True when something was masked, so the answer needs unmasking.</summary>
    public bool PrivacyApplied => Masking.Count > 0;
}
