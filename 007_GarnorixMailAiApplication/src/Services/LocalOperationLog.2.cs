using Garnorix.MailAi.Ai;
using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Storage.Repositories;

namespace Garnorix.MailAi.Application.Services;

/// <summary>
/// AI operation log, backed by the local history. Successful operations are what the
/// sandbox monthly quota is counted from.
/// </summary>
public sealed class LocalOperationLog : IAiOperationLog
{
    private AiOperationRepository operations;

    public LocalOperationLog(AiOperationRepository operations)
    {
        this.operations = operations;
    }

    /// <summary>
    /// The result is passed straight through from the repository; the log adds no filtering or
    /// deduplication of its own.
    /// </summary>
    public Task<bool> AddAsync(AiOperationRecord record, CancellationToken cancellationToken = default)
    {
        return operations.AddAsync(record, cancellationToken);
    }

    /// <summary>
    /// This count feeds the sandbox monthly quota, so only succeeded records inside the given
    /// window are counted.
    /// </summary>
    public Task<int> CountSucceededAsync(DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken = default)
    {
        return operations.CountSucceededAsync(from, to, cancellationToken);
    }
}
