using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Mail;
using Garnorix.MailAi.Domain.Security;
using MailKit.Security;

namespace Garnorix.MailAi.Mail.Imap;

/// <summary>What the IMAP and SMTP adapters both need to log in: the stored password and the socket option.</summary>
internal static class MailLogin
{
    public static async Task<string> PasswordAsync(MailAccount account, ISecretStore secrets, CancellationToken ct) =>
        await secrets.GetAsync(account.SecretRef!, ct).ConfigureAwait(false)
        ?? throw new DomainException("PROVIDER_AUTH_FAILED", "No password is stored for this mailbox.");

    public static SecureSocketOptions SocketOptions(ConnectionSecurity security) =>
        security == ConnectionSecurity.StartTls ? SecureSocketOptions.StartTls : SecureSocketOptions.SslOnConnect;
}
