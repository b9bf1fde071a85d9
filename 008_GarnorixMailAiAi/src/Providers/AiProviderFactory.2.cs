using System.Net.Http;

namespace Garnorix.MailAi.Ai.Providers;

/// <summary>
/// Builds the provider adapter named by configuration, so the provider changes
/// without code changes.
/// </summary>
public static class AiProviderFactory
{
    /// <param name="options">Provider settings.</param>
    /// <param name="http">Shared HTTP client; a dedicated one is created when <c>null</c>.</param>
    /// <param name="apiKey">API key lookup, typically a secret-store read.</param>
    public static IAiProviderAdapter Create(AiProviderOptions options, HttpClient? http = null, Func<CancellationToken, Task<string?>>? apiKey = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();

        if (options.IsMock)
        {
            return new MockAiProvider(options);
        }

        // The backend proxy needs a signed-in user, so it cannot be built from options alone.
        if (options.IsBackendProxy)
        {
            throw new Domain.Errors.DomainException(
                "PROVIDER_NOT_CONFIGURED",
                "The backend AI provider is created by the application once the user is signed in.",
                retryable: false);
        }

        // The client timeout is five seconds longer than the configured one, presumably leaving
        // room for the provider's own timeout; when it fires the base reports a retryable timeout.
        var client = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(options.TimeoutSeconds + 5) };
        // Without a key lookup the key is always null, so every call fails as not configured
        // instead of sending an unauthenticated request.
        var keyProvider = apiKey ?? (_ => Task.FromResult<string?>(null));

        // The kind is matched case-insensitively using the invariant culture, so "Anthropic" and
        // "ANTHROPIC" select the same adapter.
        IAiProviderAdapter provider = options.Kind.ToLower(System.Globalization.CultureInfo.InvariantCulture) switch
        {
            "anthropic" => new AnthropicAiProvider(client, options, keyProvider),
            "openai_compatible" => new OpenAiCompatibleAiProvider(client, options, keyProvider),
            _ => throw new Domain.Errors.DomainException("PROVIDER_NOT_CONFIGURED", $"Unknown AI provider kind '{options.Kind}'.", retryable: false),
        };

        return provider;
    }
}
