/*
 * Declares the data returned to the reading panel: a body result carrying its text, source and
 * optional error code, and a detail record that combines the message, folder, body, AI artifacts
 * keyed by type, active draft and thread.
 */
using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Mail;
using Garnorix.MailAi.Mail;
using Garnorix.MailAi.Storage;

namespace Garnorix.MailAi.Application.Services;

public sealed record MessageBodyResult(string Text, BodySource Source, string? ErrorCode);

/// <summary>Detail payload for the reading panel.</summary>
public sealed record MessageDetail
{
    public required MailMessage Message { get; init; }
    public required MailFolder Folder { get; init; }
    public required MessageBodyResult Body { get; init; }
    /// <summary>
    /// Holds at most one artifact per type, and the empty default spares consumers a null check, as
    /// the Thread default does too.
    /// </summary>
    public IReadOnlyDictionary<AiArtifactType, AiArtifact> Artifacts { get; init; } = new Dictionary<AiArtifactType, AiArtifact>();
    public DraftReply? Draft { get; init; }

    /// <summary>Other messages in the same local thread.</summary>
    public IReadOnlyList<MailMessage> Thread { get; init; } = Array.Empty<MailMessage>();
}
