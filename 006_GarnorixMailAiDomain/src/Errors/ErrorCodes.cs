/*
 * Groups string constants for error codes and fixed messages into three static classes.
 */
namespace Garnorix.MailAi.Domain.Errors;

/// <summary>Stable error codes passed as <see cref="DomainException.Code"/>.</summary>
public static class AppErrorCode
{
    public const string NotFound = "NOT_FOUND";
    /// <summary>
    /// BackendHttpClient raises this same code text when the server can't be reached.
    /// </summary>
    public const string Offline = "OFFLINE";
    public const string ProviderUnavailable = "PROVIDER_UNAVAILABLE";
    public const string UpdateVerificationFailed = "UPDATE_VERIFICATION_FAILED";
}

public static class DomainErrorCodes
{
    /// <summary>
    /// BackendHttpClient uses this code text for a 5xx answer with no readable error body.
    /// </summary>
    public const string ServiceUnavailable = "SERVICE_UNAVAILABLE";
    public const string Cancelled = "CANCELLED";
}

public static class AppMessages
{
    public const string ServiceUnavailable = "The service is temporarily unavailable.";
    public const string OperationFailed = "The operation failed.";
}
