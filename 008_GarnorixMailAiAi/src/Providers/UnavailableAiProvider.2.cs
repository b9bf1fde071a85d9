using Garnorix.MailAi.Domain.Errors;

namespace Garnorix.MailAi.Ai.Providers;

/// <summary>
/// Stands in when a configured provider cannot be built (missing key, empty model): the
/// Engine still starts, but every AI operation fails with the friendly reason instead of
/// crashing at startup.
/// </summary>
public sealed class UnavailableAiProvider : IAiProviderAdapter
{
    private readonly AiProviderOptions _options;
    private readonly DomainException _error;

    public UnavailableAiProvider(AiProviderOptions options, DomainException error)
    {
        _options = options;
        _error = error;
    }

    public string ProviderName => _options.Kind;

    public string Model => _options.Model;

    public bool IsMock => false;

    /// <summary>
    /// Zero pricing: a call that never reaches a provider costs nothing.
    /// </summary>
    public ModelPricing Pricing => new(0m, 0m);

    /// <summary>
    /// Clamped into 16..32000 so a zero or runaway setting still yields a usable cap; 0 becomes 16,
    /// 50000 becomes 32000.
    /// </summary>
    public int MaxOutputTokens => Math.Clamp(_options.MaxOutputTokens, 16, 32_000);

    public DomainException Error => _error;

    /// <summary>
    /// Builds a fresh exception on each call so callers never share or rethrow one stored instance;
    /// the fault is carried in the returned task rather than thrown synchronously.
    /// </summary>
    public Task<AiProviderResponse> CompleteAsync(
        AiProviderRequest request,
        CancellationToken cancellationToken = default) =>
        Task.FromException<AiProviderResponse>(new DomainException(_error.Code, _error.Message));
}
