using Garnorix.MailAi.Domain.Errors;

namespace Garnorix.MailAi.Ai;

/// <summary>A provider call that failed after the retry policy gave up; Code is the provider's error code.</summary>
public sealed class AiProviderException(string code, string message, bool retryable = false, Exception? inner = null)
    : DomainException(code, message, retryable, cause: inner);

/// <summary>An answer that could not be read as the result its operation expects.</summary>
public sealed class AiResultException(string code, string message) : DomainException(code, message);
