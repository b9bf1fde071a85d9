using Garnorix.MailAi.Domain.Ai;

namespace Garnorix.MailAi.Ai;

/// <summary>
/// Records what AI operations are triggered and what they cost.
/// </summary>
public interface IAiOperationLog
{
    /// <summary>Records an operation; a failure returns <c>false</c>.</summary>
    Task<bool> AddAsync(AiOperationRecord record, CancellationToken cancellationToken = default);

    /// <summary>Counts the succeeded operations between <paramref name="from"/> and <paramref name="to"/>.</summary>
    Task<int> CountSucceededAsync(DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken = default);
}
