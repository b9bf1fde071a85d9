/*
 * Declares the payload records sent to or returned by the API: client configuration and feature
 * flags, a checkout plan choice, a single URL result and a health report. They hold data and carry
 * no behaviour.
 */
namespace Garnorix.MailAi.Domain.Contracts;

public sealed record AppConfigResponse
{
    public required string Environment { get; init; }
    public required string MinimumClientVersion { get; init; }
    public required string LatestClientVersion { get; init; }
    /// <summary>
    /// The three update fields are optional, and each may be null on its own; nothing here ties
    /// them together.
    /// </summary>
    public string? UpdateUrl { get; init; }
    public string? UpdateSha256 { get; init; }
    public string? UpdateSignature { get; init; }
    public required bool AiEnabled { get; init; }
    public bool CostCircuitOpen { get; init; }
    public bool PaidPlansEnabled { get; init; }
    public bool EmailFlowsEnabled { get; init; }
    public bool EmailVerificationRequired { get; init; }
    public bool AiProxyEnabled { get; init; }
    public string? AiProxyModel { get; init; }
    public int? AiProxyMaxOutputTokens { get; init; }
    public required DateTimeOffset ServerTime { get; init; }
}

public sealed record CheckoutRequest
{
    public required string PlanCode { get; init; }
}

public sealed record UrlResponse
{
    public required string Url { get; init; }
}

public sealed record HealthResponse
{
    public required string Status { get; init; }
    public required string Version { get; init; }
    public required DateTimeOffset ServerTime { get; init; }
    /// <summary>
    /// Defaults to an empty dictionary when the initializer leaves it out, so readers need no null
    /// check in that case.
    /// </summary>
    public IReadOnlyDictionary<string, string> Checks { get; init; } = new Dictionary<string, string>();
}
