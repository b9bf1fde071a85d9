using Garnorix.MailAi.Domain.Ai;

namespace Garnorix.MailAi.Ai;

/// <summary>
/// The slice of the AI histories store the gateway needs: record one finished operation (user
/// actions always, automations sampled) and count the successful ones. Implemented by
/// <c>AiHistoriesStore</c> in Garnorix.MailAi.Data — kept as an interface here so the AI
/// layer stays independent of storage. The store honours
/// <see cref="AiOperationRecord.IdempotencyKey"/>: two concurrent attempts at one operation
/// write one record, and the second is reported back through the return value.
/// </summary>
public interface IAiOperationLog
{
    /// <summary>
    /// Records one finished operation — honouring its
    /// <see cref="AiOperationRecord.IdempotencyKey"/> — and returns whether <i>this</i> call
    /// wrote it: false means an identical record already exists.
    /// </summary>
    Task<bool> AddAsync(AiOperationRecord record, CancellationToken cancellationToken = default);

    /// <summary>Number of successful operations completed in the inclusive window.</summary>
    Task<int> CountSucceededAsync(DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken = default);
}
