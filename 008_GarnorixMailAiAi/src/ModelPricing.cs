namespace Garnorix.MailAi.Ai;

/// <summary>
/// USD price of a model for the two metered sides (input and output). Rates are per MILLION
/// tokens, the unit the console.anthropic.com price list uses.
/// </summary>
public sealed record ModelPricing(decimal InputUsdPerMillionTokens, decimal OutputUsdPerMillionTokens)
{
    /// <summary>Cost in USD of one call with the given token counts.</summary>
    public decimal Cost(long inputTokens, long outputTokens)
        => Math.Round(
            inputTokens * InputUsdPerMillionTokens / 1_000_000m +
            outputTokens * OutputUsdPerMillionTokens / 1_000_000m,
            decimals: 8);
}
