namespace Garnorix.MailAi.Ai;

/// <summary>
/// How an AI operation ended.
/// </summary>
public enum AiOutcome
{
    /// <summary>
    /// Only Succeeded operations are counted by CountSucceededAsync; failed and cancelled ones are
    /// excluded.
    /// </summary>
    Succeeded = 0,
    Failed = 1,
    Cancelled = 2,
}
