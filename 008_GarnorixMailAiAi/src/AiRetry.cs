using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Resilience;

namespace Garnorix.MailAi.Ai;

/// <summary>
/// The provider call under <see cref="BoundedRetry"/>; a failure that outlasts the retries leaves as
/// an <see cref="AiProviderException"/> with the provider's code.
/// </summary>
public static class AiRetry
{
    public static async Task<AiProviderResponse> ExecuteAsync(
        RetryOptions options, Func<CancellationToken, Task<AiProviderResponse>> call, CancellationToken cancellationToken)
    {
        try
        {
            return await BoundedRetry.ExecuteAsync(call, options, TimeProvider.System, cancellationToken).ConfigureAwait(false);
        }
        catch (DomainException ex) when (ex is not AiProviderException)
        {
            throw new AiProviderException(ex.Code, ex.Message, ex.IsTransient, ex);
        }
    }
}
