namespace Garnorix.MailAi.Ai;

/// <summary>
/// What started an AI operation.
/// </summary>
public enum AiTriggerKind
{
    /// <summary>
    /// Explicit values keep each member's number fixed if members are reordered.
    /// </summary>
    UserAction = 0,
    Automation = 1,
}
