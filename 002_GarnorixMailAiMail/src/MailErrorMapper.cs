using Garnorix.MailAi.Diagnostics;
using Garnorix.MailAi.Domain.Errors;

namespace Garnorix.MailAi.Mail;

/// <summary>
/// Maps the exceptions surfaced by the IMAP/SMTP stacks (MailKit) onto the
/// <see cref="DomainException"/> contract so a real-server failure lands on a humane message with the right
/// code and retryability instead of leaking a raw <see cref="System.Exception"/> type name.
/// </summary>
public static class MailErrorMapper
{
    /// <summary>
    /// Translates <paramref name="exception"/> into a <see cref="DomainException"/> describing a failure while
    /// trying to <paramref name="operation"/> (a short English verb phrase: "connect to the mail server",
    /// "download 3 messages"). Cancellation is *not* mapped — it is thrown as an
    /// <see cref="OperationCanceledException"/> so callers keep their cancel semantics.
    /// </summary>
    public static DomainException Map(System.Exception exception, string operation)
    {
        switch (exception)
        {
            // Already-mapped errors pass through unchanged, so mapping twice along a call chain
            // keeps the first code and message.
            case DomainException already:
                return already;

            // Both authentication exception types carry the same meaning here; retrying with
            // unchanged credentials would fail again.
            case MailKit.Security.AuthenticationException:
            case System.Security.Authentication.AuthenticationException:
                return new DomainException(
                    "PROVIDER_AUTH_FAILED",
                    $"The mail server rejected the credentials while trying to {operation}.",
                    retryable: false,
                    cause: exception);

            case MailKit.Security.SslHandshakeException ssl:
                // A handshake failing with an authentication inner exception points at a settings
                // or certificate problem, so it is not retryable; other handshake failures are.
                var certificateProblem = ssl.InnerException is System.Security.Authentication.AuthenticationException;
                return new DomainException(
                    "PROVIDER_UNAVAILABLE",
                    $"A secure connection to the mail server could not be established while trying to {operation}. " +
                        "Check the server name, port and security setting.",
                    retryable: !certificateProblem,
                    cause: exception);

            case MailKit.ServiceNotAuthenticatedException:
                return new DomainException(
                    "PROVIDER_AUTH_FAILED",
                    $"The mail server requires authentication to {operation}.",
                    retryable: false,
                    cause: exception);

            // Order matters: these more specific cases must stay above the broader
            // CommandException and ProtocolException cases so they keep their own codes.
            case MailKit.FolderNotFoundException or MailKit.MessageNotFoundException:
                return new DomainException(
                    "NOT_FOUND",
                    $"The requested item no longer exists on the mail server ({operation}).",
                    retryable: false,
                    cause: exception);

            case MailKit.ProtocolException:
                return new DomainException(
                    "PROVIDER_REJECTED",
                    $"The mail server sent an unexpected response while trying to {operation}.",
                    retryable: true,
                    cause: exception);

            case MailKit.CommandException:
                return new DomainException(
                    "PROVIDER_REJECTED",
                    $"The mail server rejected the request to {operation}.",
                    retryable: false,
                    cause: exception);

            case MailKit.ServiceNotConnectedException
                or System.TimeoutException
                or System.Net.Sockets.SocketException
                or System.IO.IOException:
                return new DomainException(
                    "PROVIDER_UNAVAILABLE",
                    $"The mail server could not be reached while trying to {operation}.",
                    retryable: true,
                    cause: exception);

            // Cancellation is rethrown rather than returned, wrapping the original as the inner
            // exception so callers' cancel handling still fires.
            case System.OperationCanceledException:
                throw new System.OperationCanceledException(exception.Message, exception);

            default:
                // The exception description is capped at 120 characters so the user-facing message
                // stays short.
                return new DomainException(
                    "PROVIDER_UNAVAILABLE",
                    $"Unexpected mail provider failure while trying to {operation}: {SecretRedactor.Describe(exception, 120)}",
                    retryable: false,
                    cause: exception);
        }
    }
}
