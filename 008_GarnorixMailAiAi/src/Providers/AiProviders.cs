using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Domain.Errors;

namespace Garnorix.MailAi.Ai.Providers;

/// <summary>
/// One provider behind a common interface.
/// </summary>
public interface IAiProviderAdapter
{
    string ProviderName { get; }
    string Model { get; }
    bool IsMock { get; }
    ModelPricing Pricing { get; }

    /// <summary>
    /// The provider's own output cap.
    /// </summary>
    int MaxOutputTokens { get; }

    Task<AiProviderResponse> CompleteAsync(AiProviderRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// True when the adapter performs its own accounting.
    /// </summary>
    bool MetersUsageItself => false;
}

/// <summary>
/// Configuration drift between two places only announces itself at the first generation, and
/// on the wrong machine that is production. Fail the host at startup instead.
/// </summary>
public sealed record AiProviderOptions
{
    public string Kind { get; init; } = "mock";
    public string Model { get; init; } = "mock-1";
    public string BaseUrl { get; init; } = "";
    public int MaxOutputTokens { get; init; } = 1024;
    public double? Temperature { get; init; }
    public string MaxTokensParameter { get; init; } = "max_tokens";
    public int TimeoutSeconds { get; init; } = 60;
    public int MaxAttempts { get; init; } = 2;

    /// <summary>Rates in USD per million tokens. Kept per provider — never hardcoded per model.</summary>
    public decimal InputUsdPerMillionTokens { get; init; }
    public decimal OutputUsdPerMillionTokens { get; init; }

    public bool IsMock => string.Equals(Kind, "mock", StringComparison.OrdinalIgnoreCase);
    public bool IsBackendProxy => string.Equals(Kind, "backend_proxy", StringComparison.OrdinalIgnoreCase);
    public ModelPricing Pricing => new(InputUsdPerMillionTokens, OutputUsdPerMillionTokens);

    public static AiProviderOptions MockDefaults { get; } = new()
    {
        Kind = "mock", Model = "mock-1",
        InputUsdPerMillionTokens = 1.00m, OutputUsdPerMillionTokens = 2.00m,
    };

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Model))
        {
            throw new DomainException("PROVIDER_NOT_CONFIGURED", "The AI model name is not configured.");
        }
        // Both bounds are inclusive, so 16 and 32000 are valid.
        if (MaxOutputTokens is < 16 or > 32000)
        {
            throw new DomainException("PROVIDER_NOT_CONFIGURED", "The AI maximum output size is out of range.");
        }
        // The same inclusive ranges: 5–300 seconds and 1–4 attempts.
        if (TimeoutSeconds is < 5 or > 300 || MaxAttempts is < 1 or > 4)
        {
            throw new DomainException("PROVIDER_NOT_CONFIGURED", "The AI timeout or attempt count is out of range.");
        }
        // NaN compares false against both bounds, so it would pass without the explicit test. A
        // null temperature skips the check entirely.
        if (Temperature is { } t && (t < 0 || t > 2 || double.IsNaN(t)))
        {
            throw new DomainException("PROVIDER_NOT_CONFIGURED", "The AI temperature must be between 0 and 2.");
        }
        // Only these two exact, case-sensitive spellings pass, because the value is sent as a
        // parameter name.
        if (MaxTokensParameter is not ("max_tokens" or "max_completion_tokens"))
        {
            throw new DomainException("PROVIDER_NOT_CONFIGURED",
                "The AI output-limit parameter must be max_tokens or max_completion_tokens.");
        }
        // Mock and backend_proxy kinds return here, so they are never held to the price or URL
        // rules below.
        if (IsMock || IsBackendProxy)
        {
            return;
        }
        // Summing token usage cannot substitute a missing price: a model change in the same
        // period would be priced at the other model's rate.
        if (InputUsdPerMillionTokens <= 0 || OutputUsdPerMillionTokens <= 0)
        {
            throw new DomainException("PROVIDER_NOT_CONFIGURED",
                "Set the input and output price per million tokens for the AI provider; costs must be measured, not assumed.");
        }
        if (!Uri.TryCreate(BaseUrl, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)))
        {
            throw new DomainException("PROVIDER_NOT_CONFIGURED", "The AI provider URL must use https.");
        }
    }
}
