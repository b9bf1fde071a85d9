using Garnorix.MailAi.Ai;
using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Domain.Limits;

namespace Garnorix.MailAi.Application.Services;

/// <summary>A request to run one AI operation on a message.</summary>
public sealed record AiRunRequest
{
    /// <summary>
    /// Required, so every request names the message it acts on.
    /// </summary>
    public required Guid MessageId { get; init; }
    public required AiOperationType Operation { get; init; }

    /// <summary>Plain-text instruction the user gave, e.g. "make it shorter".</summary>
    public string? Instruction { get; init; }

    /// <summary>Text to rewrite.</summary>
    public string? DraftText { get; init; }

    /// <summary>Set once the user has read the preview.</summary>
    public bool UserConfirmedPreview { get; init; }

    /// <summary>Hash of the exact text the user saw in the preview.</summary>
    public string? ConfirmedPreviewHash { get; init; }
}

/// <summary>What the preview shows, plus the entitlement decision that was taken for it.</summary>
public sealed record AiPreviewResult
{
    public required AiPreview Preview { get; init; }

    /// <summary>The text as shown in the preview.</summary>
    public required string RenderedText { get; init; }

    /// <summary>
    /// May be null when no entitlement decision is attached.
    /// </summary>
    public EntitlementSnapshot? Entitlement { get; init; }

    /// <summary>
    /// The caller sets this. It is false unless set.
    /// </summary>
    public bool LimitReached { get; init; }

    /// <summary>Hash of <see cref="RenderedText"/>.</summary>
    public string PreviewHash { get; init; } = string.Empty;
}

/// <summary>What running a task created.</summary>
public sealed record AiRunResult
{
    /// <summary>
    /// Task is required. Artifact and Draft are null when the run created neither.
    /// </summary>
    public required AiTaskResult Task { get; init; }
    public AiArtifact? Artifact { get; init; }
    public DraftReply? Draft { get; init; }
}

/// <summary>Which AI provider runs the operations.</summary>
public sealed record AiProviderInfo(string ProviderName, string Model, bool IsMock);
