using Garnorix.MailAi.Domain.Ai;

namespace Garnorix.MailAi.Ai;

/// <summary>
/// Rough token estimation for pre-flight budget checks.
/// Uses ~3.5 chars/token.
/// </summary>
public static class TokenEstimator
{
    public static long Estimate(string? text)
    {
        // Null and empty text both estimate to zero tokens.
        if (string.IsNullOrEmpty(text))
        {
            return 0;
        }

        // Length counts UTF-16 code units and the result rounds up, so any non-empty text costs at
        // least one token; e.g. 10 chars / 3.5 = 2.86, giving 3.
        return (long)Math.Ceiling(text.Length / 3.5);
    }

    /// <summary>Expected output tokens per operation, for pre-flight budget checks.</summary>
    public static long ExpectedOutputTokens(AiOperationType operation) => operation switch
    {
        AiOperationType.Summarize => 250,
        AiOperationType.Draft => 400,
        AiOperationType.Triage => 80,
        AiOperationType.TaskExtract => 200,
        AiOperationType.Classify => 60,
        AiOperationType.Recap => 450,
        AiOperationType.Digest => 450,
        AiOperationType.FreeformTransform => 350,
        _ => 300,
    };
}
