/*
 * Holds a generated draft or summary tied to a message, with token counts and estimated cost, and
 * builds a checked copy through Validated while leaving the original record unchanged.
 */
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Validation;

namespace Garnorix.MailAi.Domain.Ai;

/// <summary>A generated AI artifact (draft or summary) stored alongside a message.</summary>
public sealed record AiArtifact
{
    public required Guid Id { get; init; }
    public required Guid MessageId { get; init; }
    public required AiArtifactType ArtifactType { get; init; }
    public required string Content { get; init; }
    public required string Model { get; init; }
    public long InputTokens { get; init; }
    public long OutputTokens { get; init; }
    public decimal EstimatedCostUsd { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }

    /// <summary>
    /// Content longer than this is cut, not rejected: a 150,000-character body keeps its first
    /// 100,000 characters.
    /// </summary>
    public const int MaxContentLength = 100_000;

    /// <summary>Returns a validated copy of this artifact (checked model, bounded content).</summary>
    public AiArtifact Validated()
    {
        Guard.NotEmpty(Id, "Id");
        Guard.NotEmpty(MessageId, "MessageId");
        Guard.NonNegative(InputTokens, "InputTokens");
        Guard.NonNegative(OutputTokens, "OutputTokens");
        Guard.NonNegative(EstimatedCostUsd, "EstimatedCostUsd");

        // A null Content becomes empty, so the returned copy does not carry null there.
        var content = Content ?? string.Empty;
        if (content.Length > MaxContentLength)
            content = content[..MaxContentLength];

        // Model takes whatever Guard.NotBlank returns, not the raw value.
        return this with
        {
            Model = Guard.NotBlank(Model, "Model", 200),
            Content = content,
        };
    }
}
