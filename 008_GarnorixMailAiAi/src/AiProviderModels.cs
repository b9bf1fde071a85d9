/*
 * Immutable records for one AI call: the request carries the prompts, the prepared input and an
 * output-token cap, and the response returns the text, token usage and optional details reported
 * by the provider.
 */
using Garnorix.MailAi.Domain.Ai;

namespace Garnorix.MailAi.Ai;

public sealed record AiUsage(long InputTokens, long OutputTokens);

public sealed record AiProviderRequest
{
    public required AiOperationType Operation { get; init; }
    public required string SystemPrompt { get; init; }
    public required string UserPrompt { get; init; }
    public required PreparedAiInput Input { get; init; }
    /// <summary>
    /// Defaults to 1024 output tokens when the caller sets none.
    /// </summary>
    public int MaxOutputTokens { get; init; } = 1024;
    public string? IdempotencyKey { get; init; }
}

public sealed record AiProviderResponse
{
    public required string Text { get; init; }
    public required AiUsage Usage { get; init; }
    public string? ProviderRequestId { get; init; }
    public decimal? ReportedCostUsd { get; init; }
    public string? ReportedModel { get; init; }
}
