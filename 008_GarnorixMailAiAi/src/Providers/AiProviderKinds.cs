namespace Garnorix.MailAi.Ai.Providers;

/// <summary>
/// The <c>provider_kind</c> vocabulary recorded with every AI operation.
/// </summary>
public static class AiProviderKinds
{
    /// <summary>Deterministic scripted provider (tests, proof of life).</summary>
    public const string Mock = "mock";

    /// <summary>Anthropic Messages API.</summary>
    public const string Anthropic = "anthropic";

    /// <summary>OpenAI-compatible chat completions API (Ollama, LM Studio, OpenRouter, …).</summary>
    public const string OpenAiCompatible = "openai_compatible";

    /// <summary>Request forwarded to a backend proxy, which holds the provider key.</summary>
    public const string BackendProxy = "backend_proxy";
}
