namespace Garnorix.MailAi.Ai.Providers;

using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Domain.Errors;

/// <summary>
/// A provider missing a key or rates is reported at every call, not swapped silently for the
/// mock — a terminal answer freezes idempotent drafts and audit rows that must not be regenerated.
/// </summary>
public sealed class UnavailableAiProvider : IAiProviderAdapter
{
    private AiProviderOptions _options;
    private DomainException _error;

    public UnavailableAiProvider(AiProviderOptions options, DomainException error)
    {
        this._options = options;
        this._error = error;
    }

    public string ProviderName => this._options.Kind;
    public string Model => this._options.Model;
    public bool IsMock => false;
    public ModelPricing Pricing => new(0m, 0m);
    /// <summary>
    /// The clamp uses the same range as Validate, so callers still get a usable cap when the
    /// options failed validation.
    /// </summary>
    public int MaxOutputTokens => Math.Clamp(this._options.MaxOutputTokens, 16, 32000);
    public DomainException Error => this._error;

    public Task<AiProviderResponse> CompleteAsync(AiProviderRequest request, CancellationToken cancellationToken = default)
        => Task.FromException<AiProviderResponse>(new DomainException(this._error.Code, this._error.Message, false));
}
