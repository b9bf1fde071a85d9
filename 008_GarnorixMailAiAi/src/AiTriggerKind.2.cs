namespace Garnorix.MailAi.Ai;

/// <summary>
/// What initiated an AI operation: an explicit user gesture or an automation rule.
/// </summary>
public enum AiTriggerKind
{
    /// <summary>
    /// An explicit user gesture; such operations are always recorded.
    /// </summary>
    UserAction,

    /// <summary>
    /// Started by an automation rule; recording may be sampled.
    /// </summary>
    Automation,
}
