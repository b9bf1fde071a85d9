using Garnorix.MailAi.Domain.Errors;

namespace Garnorix.MailAi.Domain.Resilience;

public sealed record RetryOptions
{
    /// <summary>Total attempts, the first included.</summary>
    public int MaxAttempts { get; init; } = 3;
    public TimeSpan AttemptTimeout { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan BaseDelay { get; init; } = TimeSpan.FromMilliseconds(500);
    public TimeSpan MaxDelay { get; init; } = TimeSpan.FromSeconds(10);
}

/// <summary>
/// Retries an operation that fails with a transient <see cref="DomainException"/> or runs past its
/// attempt timeout, waiting BaseDelay, 2x, 4x ... (capped at MaxDelay) between attempts.
/// </summary>
public static class BoundedRetry
{
    public static async Task<T> ExecuteAsync<T>(
        Func<CancellationToken, Task<T>> operation, RetryOptions options, TimeProvider clock, CancellationToken cancellationToken)
    {
        for (int attempt = 1; ; attempt++)
        {
            using var timeout = new CancellationTokenSource(options.AttemptTimeout, clock);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
            try
            {
                return await operation(linked.Token).ConfigureAwait(false);
            }
            catch (DomainException ex) when (ex.IsTransient && attempt < options.MaxAttempts)
            {
            }
            catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
                // Only the attempt timeout fired; the caller's own cancellation propagates as is.
                if (attempt >= options.MaxAttempts)
                    throw new DomainException("TIMEOUT", "The operation timed out.", retryable: true, cause: ex);
            }

            var delay = options.BaseDelay * Math.Pow(2, attempt - 1);
            await Task.Delay(delay < options.MaxDelay ? delay : options.MaxDelay, clock, cancellationToken).ConfigureAwait(false);
        }
    }
}
