namespace Garnorix.MailAi.Ai.Providers;

/// <summary>
/// Vendor-specific spellings of the output cap.
/// </summary>
public static class MaxTokensParameters
{
    /// <summary>
    /// One of two spellings of the output cap; callers pick one per vendor.
    /// </summary>
    public const string MaxTokens = "max_tokens";

    public const string MaxCompletionTokens = "max_completion_tokens";
}
