using System.Net.Http.Headers;
using System.Globalization;

using Garnorix.MailAi.Domain.Errors;

namespace Garnorix.MailAi.Ai.Providers;


/// <summary>
/// Builds the concrete adapter for an <see cref="AiProviderOptions"/>, owning the
/// <see cref="HttpClient"/> wiring that is kept out of the shared configuration record.
/// </summary>
public static class AiProviderFactory
{
    /// <param name="apiKey">
    /// Reads the caller-held secret per request, so a rotated key takes effect without
    /// rebuilding the provider. Unused by the mock and backend-proxy transports.
    /// </param>
    /// <param name="http">
    /// An <see cref="HttpClient"/>, for embedding in a larger application's own networking
    /// (proxies, certificates, a shared socket pool). When omitted the adapter owns a client
    /// sized to the configured timeout; when supplied, <b>the caller owns it</b> and its
    /// disposal is the caller's responsibility. The library never disposes a client it did
    /// not allocate, and never reconfigures one it was handed.
    /// </param>
    public static IAiProviderAdapter Create(
        AiProviderOptions options,
        HttpClient? http = null,
        Func<CancellationToken, Task<string?>>? apiKey = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Validation runs before any transport is chosen, so even the mock adapter rejects invalid
        // configuration.
        options.Validate();

        // The mock returns before any HttpClient is allocated, so it never creates a client that
        // would need disposing.
        if (options.IsMock) return new MockAiProvider(options);
        if (options.IsBackendProxy)
        {
            // The hosting application wires the backend proxy through its own provider and
            // token source; the library never guesses what URL or session to use.
            throw new DomainException(
                "PROVIDER_NOT_CONFIGURED",
                "The backend AI provider is created by the application once the user is signed in.");
        }

        // Five seconds of headroom past the model timeout, so the token's own timeout budget
        // — not the framework client's timeout — decides which fires first.
        HttpClient client = http ?? new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(options.TimeoutSeconds + 5),
        };
        // With no key source, every request runs with a null key. This suits local servers that
        // need no authentication.
        Func<CancellationToken, Task<string?>> keySource = apiKey ?? (_ => Task.FromResult<string?>(null));

        // Kind matching ignores case under the invariant culture, so "Anthropic" and
        // "OPENAI_COMPATIBLE" both resolve. The error message still echoes the original spelling.
        return options.Kind.ToLower(CultureInfo.InvariantCulture) switch
        {
            "anthropic" => new AnthropicAiProvider(client, options, keySource),
            "openai_compatible" => new OpenAiCompatibleAiProvider(client, options, keySource),
            _ => throw new DomainException(
                "PROVIDER_NOT_CONFIGURED", $"Unknown AI provider kind '{options.Kind}'."),
        };
    }
}
