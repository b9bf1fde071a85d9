/*
 * Defines four string constants, one identifier for each AI provider kind.
 */
namespace Garnorix.MailAi.Ai.Providers;

public static class AiProviderKinds
{
    public const string Mock = "mock";
    public const string Anthropic = "anthropic";
    public const string OpenAiCompatible = "openai_compatible";
    public const string BackendProxy = "backend_proxy";
}
