namespace Garnorix.MailAi.Ai;

/// <summary>
/// How an AI operation attempt ended, as seen by its observer (monitoring/history).
/// </summary>
public enum AiOutcome
{
    /// <summary>
    /// Completed and validated.
    /// </summary>
    Succeeded,

    /// <summary>
    /// Failed with a <see cref="Garnorix.MailAi.Domain.Errors.DomainException"/>.
    /// </summary>
    Failed,

    /// <summary>
    /// Cancelled by the client before completion.
    /// </summary>
    Cancelled,
}
