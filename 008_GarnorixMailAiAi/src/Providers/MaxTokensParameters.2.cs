/*
 * Holds two alternative string names for a maximum-token parameter, as constants.
 */
namespace Garnorix.MailAi.Ai.Providers;

public static class MaxTokensParameters
{
    public const string MaxTokens = "max_tokens";
    public const string MaxCompletionTokens = "max_completion_tokens";
}
