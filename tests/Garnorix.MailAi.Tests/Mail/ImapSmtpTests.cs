using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Mail;
using Garnorix.MailAi.Domain.Security;
using Garnorix.MailAi.Mail;

namespace Garnorix.MailAi.Tests.Mail;

[Collection(MailServerFixture.Collection)]
public sealed class ImapSmtpTests(MailServerFixture server)
{
    private sealed class MemorySecrets : Dictionary<string, string>, ISecretStore
    {
        public Task SetAsync(string key, string secret, CancellationToken cancellationToken = default) => Task.FromResult(this[key] = secret);
        public Task<string?> GetAsync(string key, CancellationToken cancellationToken = default) => Task.FromResult<string?>(this.GetValueOrDefault(key));
        public Task DeleteAsync(string key, CancellationToken cancellationToken = default) => Task.FromResult(Remove(key));
    }

    /// <summary>The app's own adapters for the test mailbox, built the way AccountService builds them.</summary>
    private (IMailProvider Provider, IMailSender Sender) Adapters(string? password = null)
    {
        var account = MailAccount.Create(MailProviderKind.Imap, "Alice", server.User, MailAuthType.ImapPassword, TimeProvider.System,
            new MailConnectionSettings
            {
                ImapHost = server.Host, ImapPort = server.ImapPort, ImapSecurity = server.ImapSecurity,
                SmtpHost = server.Host, SmtpPort = server.SmtpPort, SmtpSecurity = server.SmtpSecurity,
                Username = server.User,
            });
        var secrets = new MemorySecrets { [account.SecretRef!] = password ?? server.Password };
        var factory = new MailAdapterFactory(secrets);
        return (factory.CreateProvider(account), factory.CreateSender(account));
    }

    [Fact]
    public async Task Connects_and_lists_the_folders()
    {
        var provider = Adapters().Provider;

        await provider.TestConnectionAsync();
        var folders = await provider.ListFoldersAsync();

        Assert.Contains(new ProviderFolder("INBOX", "INBOX", null), folders);
        Assert.Contains(new ProviderFolder(MailServerFixture.ArchiveFolder, MailServerFixture.ArchiveFolder, null), folders);
    }

    [Fact]
    public async Task Pages_run_newest_first_and_the_cursor_holds_only_for_the_same_folder_state()
    {
        var provider = Adapters().Provider;

        var first = await provider.ListMessagesAsync(MailServerFixture.ArchiveFolder, 2, null);
        var second = await provider.ListMessagesAsync(MailServerFixture.ArchiveFolder, 2, first.NextCursor);
        var ids = await provider.ListMessageIdsAsync(MailServerFixture.ArchiveFolder);
        var stale = await Assert.ThrowsAsync<DomainException>(() =>
            provider.ListMessagesAsync(MailServerFixture.ArchiveFolder, 2, $"{uint.Parse(ids.FolderToken!) + 1}:{int.MaxValue}"));

        Assert.Equal(MailServerFixture.ArchiveSeeds.Reverse().Select(s => s.Subject),
            first.Messages.Concat(second.Messages).Select(m => m.Subject));
        Assert.NotNull(first.NextCursor);
        Assert.Null(second.NextCursor);
        Assert.Equal(ids.Ids.Order(), first.Messages.Concat(second.Messages).Select(m => m.ProviderMessageId).Order());
        Assert.Equal("NOT_FOUND", stale.Code);
    }

    [Fact]
    public async Task Headers_carry_sender_thread_and_attachment()
    {
        var headers = (await Adapters().Provider.ListMessagesAsync("INBOX", 50, null)).Messages;
        var invoice = headers.Single(h => h.Subject == "Faktura FV/2026/10/001");

        Assert.Equal(("jan.kowalski@example.test", true), (invoice.FromEmail, invoice.HasAttachments));
        Assert.StartsWith(MailServerFixture.BodyOf(invoice.Subject), invoice.Snippet);
        Assert.All(headers.Where(h => h.Subject.EndsWith("Oferta na serwis")), h => Assert.Equal("offer-001@example.test", h.ThreadId));
    }

    [Theory]
    [InlineData("INBOX", "Awaria drukarki", false)]
    [InlineData(MailServerFixture.ArchiveFolder, "Newsletter październik", true)]
    public async Task Serves_the_body_as_plain_text(string folder, string subject, bool html)
    {
        var provider = Adapters().Provider;
        var header = (await provider.ListMessagesAsync(folder, 50, null)).Messages.Single(h => h.Subject == subject);

        var body = await provider.GetBodyAsync(folder, header.ProviderMessageId);

        Assert.Equal((MailServerFixture.BodyOf(subject), html), (body.PlainText, body.HadHtml));
    }

    [Fact]
    public async Task A_sent_reply_arrives_in_its_thread()
    {
        var (provider, sender) = Adapters();
        var original = (await provider.ListMessagesAsync("INBOX", 50, null)).Messages.Single(h => h.Subject == "Awaria drukarki");

        var sent = await sender.SendAsync(new OutgoingMessage
        {
            To = [original.FromEmail], Subject = "Re: Awaria drukarki", PlainTextBody = "Serwisant będzie jutro.",
            InReplyToThreadId = original.ThreadId,
        });
        var reply = Assert.Single(await server.ReadInboxAsync(m => m.MessageId == sent.ProviderMessageId));
        var listed = (await provider.ListMessagesAsync("INBOX", 50, null)).Messages;

        Assert.Equal(("Re: Awaria drukarki", "fault-001@example.test"), (reply.Subject, reply.InReplyTo));
        Assert.Contains("fault-001@example.test", reply.References);
        Assert.Contains(listed, h => h.Subject == reply.Subject && h.ThreadId == original.ThreadId);
    }

    [Fact]
    public async Task A_wrong_password_is_refused_as_an_authentication_failure()
    {
        var (provider, sender) = Adapters(password: "wrong");

        var imap = await Assert.ThrowsAsync<DomainException>(() => provider.TestConnectionAsync());
        var smtp = await Assert.ThrowsAsync<DomainException>(() => sender.SendAsync(new OutgoingMessage
        {
            To = [server.User], Subject = "x", PlainTextBody = "x",
        }));

        Assert.All(new[] { imap, smtp }, e => Assert.Equal(("PROVIDER_AUTH_FAILED", false), (e.Code, e.IsTransient)));
    }
}
