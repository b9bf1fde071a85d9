using Garnorix.MailAi.Domain.Ai;

namespace Garnorix.MailAi.Ai;

/// <summary>
/// Cheap pre-call token counting — no tokenizer dependency in the preview step.
/// <para>
/// The ~3.5 chars/token heuristic is an assumption, not a measurement: real tokenizers
/// land 3-4 chars/token on English mail text. It errs on the higher-token (higher-cost) side, which
/// is the safe direction for a guardrail that refuses oversized inputs.
/// </para>
/// </summary>
public static class TokenEstimator
{
    /// <summary>Estimated token count for an arbitrary string. 0 for empty/null.</summary>
    public static long Estimate(string? text)
        => string.IsNullOrEmpty(text) ? 0 : (long)Math.Ceiling(text.Length / 3.5);

    /// <summary>
    /// Expected OUTPUT token allowance per operation — what the caller is willing to let the model
    /// produce, and what the estimate assumes.
    /// </summary>
    public static long ExpectedOutputTokens(AiOperationType operation) => operation switch
    {
        AiOperationType.CreateDraft => 250,       // a polite mail reply
        AiOperationType.MessageSummary => 400,    // "key points for modification" summary
        AiOperationType.Classification => 80,     // a category + confidence
        AiOperationType.ImproveDraft => 60,       // corrected text / "no issues"
        AiOperationType.ExtractTasks => 450,      // a JSON array of tasks with quotes and attributions
        AiOperationType.ToneIntent => 450,        // a JSON object: detected tone + rewrites in every needed tone
        _ => 300,
    };
}
