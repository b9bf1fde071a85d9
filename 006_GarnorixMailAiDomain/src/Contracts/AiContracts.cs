/*
 * Defines the request and response records for one AI completion. The request carries the device,
 * operation type, both prompts and an output token cap, and it can check its own fields. The
 * response reports the text, model, token counts and cost.
 */
using System.Text.Json.Serialization;
using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Validation;

namespace Garnorix.MailAi.Domain.Contracts;

public sealed record AiCompletionRequest
{
    public required Guid DeviceId { get; init; }
    public required AiOperationType OperationType { get; init; }
    public required string SystemPrompt { get; init; }
    public required string UserPrompt { get; init; }
    public int MaxOutputTokens { get; init; } = AiRequestEstimator.DefaultMaxOutputTokens;

    /// <summary>
    /// Checks run in declaration order, and the first failure throws a DomainException naming the
    /// field. On success the same instance is returned, so a caller can write request.Validated()
    /// inline.
    /// </summary>
    public AiCompletionRequest Validated()
    {
        Guard.NotEmpty(DeviceId, "deviceId");
        // Enum.IsDefined rejects integer values cast to the enum that match no named member.
        if (!Enum.IsDefined(OperationType))
            throw DomainException.Validation("operationType", "Unknown operation type.");
        if (string.IsNullOrWhiteSpace(SystemPrompt) || SystemPrompt.Length > 20000)
            throw DomainException.Validation("systemPrompt", "systemPrompt is required and must not exceed 20000 characters.");
        if (string.IsNullOrWhiteSpace(UserPrompt) || UserPrompt.Length > 400000)
            throw DomainException.Validation("userPrompt", "userPrompt is required and must not exceed 400000 characters.");
        Guard.InRange(MaxOutputTokens, "maxOutputTokens", 16, 32000);
        return this;
    }
}

public sealed record AiCompletionResponse
{
    public required string Text { get; init; }
    public required string Model { get; init; }
    public required long InputTokens { get; init; }
    public required long OutputTokens { get; init; }
    public required decimal ActualCostUsd { get; init; }
    public string? ProviderRequestId { get; init; }
    public bool Replayed { get; init; }
}
