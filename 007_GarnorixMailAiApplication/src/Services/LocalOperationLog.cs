/*
 * Adapts AiOperationRepository to IAiOperationLog, forwarding both calls unchanged so that usage
 * records persist in local storage.
 */
using Garnorix.MailAi.Ai;
using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Storage.Repositories;

namespace Garnorix.MailAi.Application.Services;

/// <summary>Writes the local usage log so monthly limits survive restarts.</summary>
public sealed class LocalOperationLog : IAiOperationLog
{
    public LocalOperationLog(AiOperationRepository operations)
    {
        Operations = operations;
    }

    private AiOperationRepository Operations { get; }

    /// <summary>
    /// The returned bool comes straight from the repository.
    /// </summary>
    public Task<bool> AddAsync(AiOperationRecord record, CancellationToken cancellationToken = default) =>
        Operations.AddAsync(record, cancellationToken);

    /// <summary>
    /// Range inclusiveness is decided by the repository query.
    /// </summary>
    public Task<int> CountSucceededAsync(DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken = default) =>
        Operations.CountSucceededAsync(from, to, cancellationToken);
}
