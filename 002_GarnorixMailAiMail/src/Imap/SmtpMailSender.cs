/*
 * Sends one plain-text message for the account over SMTP. It checks the host, loads the password,
 * and builds a MimeMessage with the account as sender and the parsed recipients. A reply is linked
 * to its thread through In-Reply-To and References. It then connects, logs in, sends and
 * disconnects on a new client. Every exception, including the missing-host validation error,
 * passes through MailErrorMapper.Map.
 */
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Mail;
using Garnorix.MailAi.Domain.Security;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace Garnorix.MailAi.Mail.Imap;

/// <summary>
/// <see cref="IMailSender"/> over SMTP (MailKit). A reply names its thread in In-Reply-To and References.
/// </summary>
public sealed class SmtpMailSender(MailAccount account, ISecretStore secrets) : IMailSender
{
    public async Task<SendResult> SendAsync(OutgoingMessage message, CancellationToken cancellationToken = default)
    {
        try
        {
            var settings = account.Connection!;
            // The host is checked first, so a mailbox with no SMTP server fails before the secret
            // store is read.
            var host = settings.SmtpHost
                ?? throw DomainException.Validation(nameof(settings.SmtpHost), "No SMTP server is set for this mailbox.");
            var password = await MailLogin.PasswordAsync(account, secrets, cancellationToken);

            var mime = new MimeMessage { Subject = message.Subject, Body = new TextPart("plain") { Text = message.PlainTextBody } };
            mime.From.Add(new MailboxAddress(account.DisplayName, account.EmailAddress));
            // A malformed recipient makes Parse throw, which ends in the mapped error before any
            // connection is opened.
            mime.To.AddRange(message.To.Select(MailboxAddress.Parse));
            // When ForOutgoingHeader yields null, no reply headers are set and the message starts
            // a new thread.
            if (MessageIds.ForOutgoingHeader(message.InReplyToThreadId) is { } thread)
            {
                mime.InReplyTo = thread;
                mime.References.Add(thread);
            }

            using var client = new SmtpClient();
            await client.ConnectAsync(host, settings.SmtpPort, MailLogin.SocketOptions(settings.SmtpSecurity), cancellationToken);
            await client.AuthenticateAsync(settings.Username, password, cancellationToken);
            await client.SendAsync(mime, cancellationToken);
            await client.DisconnectAsync(true, cancellationToken);
            // The returned id is the Message-Id header of the MimeMessage that was sent.
            return new SendResult(mime.MessageId);
        }
        catch (Exception ex)
        {
            throw MailErrorMapper.Map(ex, "send the message");
        }
    }
}
