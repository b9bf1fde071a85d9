namespace Garnorix.MailAi.Ai.Pii;


/// <summary>
/// A discovered pre‑redaction candidate. Matches can overlap; the engine
/// sorts them descending by position and applies them right‑to‑left, so
/// earlier match positions stay stable. Internal helper type — not persisted.
/// </summary>
public sealed record PlaceholderCandidate(int Start, int Length, string Kind, string Text)
{
    /// <summary>
    /// Masked representation safe to emit to logs. For SECRET candidates the
    /// actual text is NEVER surfaced through this property — only the kind tag.
    /// </summary>
    public string Masked =>
        Kind == "SECRET"
            ? $"<secret:{Length}chars>"
            : Text;
}
