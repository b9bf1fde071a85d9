/*
 * Turns any exception raised during a mail operation into a DomainException with a stable code, a
 * message naming the operation, and a retryable flag, keeping the original as the inner exception.
 * A DomainException is returned unchanged so it is not wrapped again. Cancellation is the one case
 * that is thrown rather than returned. Anything unrecognised becomes a non-retryable
 * PROVIDER_UNAVAILABLE.
 */
using Garnorix.MailAi.Diagnostics;
using Garnorix.MailAi.Domain.Errors;
using MailKit;
using MailKit.Security;
using MimeKit;
using System.Net.Sockets;

namespace Garnorix.MailAi.Mail;

/// <summary>
/// Maps provider-specific exceptions into stable, user-facing domain errors.
/// Only mapper-owned text is safe to display; raw exception details are logged elsewhere.
/// </summary>
public static class MailErrorMapper
{
    /// <summary>
    /// operation is inserted after "to" in most messages, so it should read as a verb phrase. For
    /// example, "move the message" yields "The mail server rejected the request to move the
    /// message."
    /// </summary>
    public static DomainException Map(Exception exception, string operation)
    {
        switch (exception)
        {
            case DomainException domain:
                return domain;
            // With the MailKit.Security using directive, the unqualified name is MailKit's type.
            // The qualified line adds the framework's type, and both become non-retryable
            // credential failures.
            case AuthenticationException:
            case System.Security.Authentication.AuthenticationException:
                return new DomainException("PROVIDER_AUTH_FAILED",
                    $"The mail server rejected the credentials while trying to {operation}.",
                    retryable: false, inner: exception);
            case SslHandshakeException ssl:
            {
                // A certificate problem needs the operator to fix the server name or trust the
                // certificate, so it is not retryable; other handshake failures are.
                var certificateProblem = ssl.InnerException is System.Security.Authentication.AuthenticationException;
                return new DomainException("PROVIDER_UNAVAILABLE",
                    $"A secure connection to the mail server could not be established while trying to {operation}. " +
                    "Check the server name, port and security setting.",
                    retryable: !certificateProblem, inner: exception);
            }
            case ServiceNotAuthenticatedException:
                return new DomainException("PROVIDER_AUTH_FAILED",
                    $"The mail server requires authentication to {operation}.",
                    retryable: false, inner: exception);
            case FolderNotFoundException:
            case MessageNotFoundException:
                return new DomainException("NOT_FOUND",
                    $"The requested item no longer exists on the mail server ({operation}).",
                    retryable: false, inner: exception);
            // A malformed or unexpected reply is treated as transient and retryable. An explicit
            // command rejection below is final, so callers that retry based on the flag repeat
            // only the former.
            case ProtocolException:
                return new DomainException("PROVIDER_REJECTED",
                    $"The mail server sent an unexpected response while trying to {operation}.",
                    retryable: true, inner: exception);
            case CommandException:
                return new DomainException("PROVIDER_REJECTED",
                    $"The mail server rejected the request to {operation}.",
                    retryable: false, inner: exception);
            case ServiceNotConnectedException:
            case TimeoutException:
            case SocketException:
            case IOException:
                return new DomainException("PROVIDER_UNAVAILABLE",
                    $"The mail server could not be reached while trying to {operation}.",
                    retryable: true, inner: exception);
            // Throwing instead of returning makes cancellation escape the caller's mapping path
            // rather than become a domain error. The original message is kept and the exception is
            // attached as the inner exception.
            case OperationCanceledException:
                throw new OperationCanceledException(exception.Message, exception);
            // Only this branch puts exception detail into the message, and that detail comes from
            // SecretRedactor.Describe rather than the raw Message.
            default:
                return new DomainException("PROVIDER_UNAVAILABLE",
                    $"Unexpected mail provider failure while trying to {operation}: {SecretRedactor.Describe(exception)}",
                    retryable: false, inner: exception);
        }
    }
}
