namespace Garnorix.MailAi.Ai.Providers;

/// <summary>
/// Adapter for an external AI provider behind a stable internal abstraction.
/// </summary>
public interface IAiProviderAdapter
{
    string ProviderName { get; }

    string Model { get; }

    bool IsMock { get; }

    ModelPricing Pricing { get; }

    int MaxOutputTokens { get; }

    Task<AiProviderResponse> CompleteAsync(AiProviderRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// True when the adapter already recorded the operation's usage and cost itself — the
    /// Claude Agent SDK bridge runs its own tool loop (nested model calls plus tool round
    /// trips) and reports the honest run cost back. A single-shot provider leaves this
    /// false and gets one operation priced by the Engine.
    /// </summary>
    public bool MetersUsageItself => false;
}
