/*
 * Runs the mailbox features against the sandbox provider and, through the shared
 * MailServerFixture, against a real IMAP/SMTP server. It covers adding accounts, syncing, listing
 * and searching, opening messages with body caching, loading older history, replying over SMTP,
 * removing an account and refusing a wrong password. The fixture supplies the host, ports,
 * security modes, user and password, and Input builds the account form from them.
 */
using Garnorix.MailAi.Application.Services;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Mail;
using Garnorix.MailAi.Tests.Mail;

namespace Garnorix.MailAi.Tests.Application;

/// <summary>
/// The collection shares one server fixture between tests, so other tests may also send mail into
/// the same inbox.
/// </summary>
[Collection(MailServerFixture.Collection)]
public sealed class MailboxTests(MailServerFixture server)
{
    [Fact]
    public async Task Sandbox_mailbox_is_added_and_synced()
    {
        using var test = await TestCore.CreateAsync();
        var account = await test.Core.Accounts.AddSandboxAccountAsync();

        var result = await test.Core.Sync.SyncAccountAsync(account.Id);
        // A second sync inserts nothing, so syncing unchanged mail adds no duplicates.
        var again = await test.Core.Sync.SyncAccountAsync(account.Id);

        Assert.Equal(MailProviderKind.Mock, Assert.Single(await test.Core.Accounts.ListAsync()).Provider);
        Assert.True(result.Completed);
        Assert.Equal(19, result.MessagesInserted);
        Assert.Equal(0, again.MessagesInserted);
    }

    [Fact]
    public async Task Messages_are_listed_searched_and_opened()
    {
        using var test = await TestCore.CreateAsync();
        var account = await test.AddSandboxMailboxAsync();

        var folders = await test.Core.Mailbox.ListFoldersAsync(account.Id);
        var offer = await test.InboxMessageAsync(account.Id, "Re: Zapytanie ofertowe");
        var found = await test.Core.Mailbox.SearchAsync(account.Id, "faktura");
        var detail = await test.Core.Mailbox.GetDetailAsync(offer.Id);
        // The first open fetches the body from the server and caches it, so the second open is
        // served from the cache.
        var reopened = await test.Core.Mailbox.GetDetailAsync(offer.Id);

        Assert.Contains(folders, f => f.Folder.Kind == FolderKind.Inbox && f.MessageCount > 10);
        Assert.Contains(found, m => m.Subject.StartsWith("Faktura FV/2026/10/045", StringComparison.Ordinal));
        Assert.Equal(BodySource.Server, detail.Body.Source);
        Assert.Contains("reprezentowanie firmy", detail.Body.Text);
        // The offer reply belongs to a thread of three messages.
        Assert.Equal(3, detail.Thread.Count);
        Assert.Equal(BodySource.Cache, reopened.Body.Source);
    }

    [Fact]
    public async Task Older_mail_is_loaded_beyond_the_sync_window_until_history_is_complete()
    {
        using var test = await TestCore.CreateAsync();
        var account = await test.Core.Accounts.AddSandboxAccountAsync("Duża", "big@firma.example");
        await test.Core.Sync.SyncAccountAsync(account.Id);
        var inbox = await test.InboxAsync(account.Id);

        // The sync window holds 300 Inbox messages. Loading 200 older returns 200, and asking for
        // 1000 more returns the remaining 150 and marks history complete. A further request
        // returns 0 with complete still set, and the folder ends at 300 + 200 + 150 = 650.
        var older = await test.Core.Sync.LoadOlderAsync(inbox.Folder.Id, 200);
        var rest = await test.Core.Sync.LoadOlderAsync(inbox.Folder.Id, 1000);
        var after = await test.Core.Sync.LoadOlderAsync(inbox.Folder.Id, 200);
        // A resync afterwards neither inserts anything nor reports the older messages as missing,
        // so loaded history is not mistaken for mail deleted on the server.
        var resynced = await test.Core.Sync.SyncAccountAsync(account.Id);

        Assert.Equal(300, inbox.MessageCount);
        Assert.Equal((new LoadOlderResult(200, false, false), new LoadOlderResult(150, true, false)), (older, rest));
        Assert.Equal(new LoadOlderResult(0, true, false), after);
        Assert.Equal((0, 0), (resynced.MessagesInserted, resynced.MessagesMissingOnServer));
        Assert.Equal(650, (await test.Core.Mailbox.ListFoldersAsync(account.Id)).Single(f => f.Folder.Id == inbox.Folder.Id).MessageCount);
    }

    [Fact]
    public async Task Imap_mailbox_is_added_synced_answered_over_smtp_and_removed()
    {
        using var test = await TestCore.CreateAsync();
        var account = await test.Core.Accounts.AddImapAccountAsync(Input(server.Password));

        var sync = await test.Core.Sync.SyncAccountAsync(account.Id);
        var invoice = await test.InboxMessageAsync(account.Id, "Faktura FV/2026/10/001");
        // A fresh token in the reply body picks out this test's message from anything else in the
        // shared server inbox.
        var token = Guid.NewGuid().ToString("N");
        var draft = await test.Core.Drafts.CreateManualAsync(invoice.Id, "Dziękuję, faktura przyjęta. " + token);
        await test.Core.Drafts.ApproveAsync(draft.Id, confirmedByUser: true);
        await test.Core.Drafts.SendAsync(draft.Id, userConfirmedSend: true);
        var reply = Assert.Single(await server.ReadInboxAsync(m => m.TextBody?.Contains(token) == true));

        // At least 7 messages are required rather than an exact count, because the shared inbox
        // may also hold mail sent by other tests.
        Assert.Equal((0, true), (sync.FoldersFailed, sync.MessagesInserted >= 7));
        Assert.Equal(MailServerFixture.BodyOf(invoice.Subject), (await test.Core.Mailbox.GetDetailAsync(invoice.Id)).Body.Text);
        // The reply's In-Reply-To must carry the original message's Message-ID, so mail clients
        // thread it under the invoice.
        Assert.Equal(("Re: Faktura FV/2026/10/001", "inv-001@example.test"), (reply.Subject, reply.InReplyTo));
        await test.Core.Accounts.RemoveAsync(account.Id);
        Assert.Empty(await test.Core.Accounts.ListAsync());
        // Removing the account also deletes its password from the secret store.
        Assert.Null(await test.Core.Secrets.GetAsync(account.SecretRef!));
    }

    [Fact]
    public async Task Wrong_password_is_refused_and_its_secret_not_kept()
    {
        using var test = await TestCore.CreateAsync();

        // The add fails before anything is kept: no account is listed, and the rejected password
        // never reaches the secrets file.
        var error = await Assert.ThrowsAsync<DomainException>(() => test.Core.Accounts.AddImapAccountAsync(Input("wrong-password")));

        Assert.Equal("PROVIDER_AUTH_FAILED", error.Code);
        Assert.Empty(await test.Core.Accounts.ListAsync());
        Assert.DoesNotContain("wrong-password", File.ReadAllText(test.SecretsFile));
    }

    /// <summary>
    /// Builds the IMAP/SMTP form from the fixture, so the password is the only thing that changes
    /// between tests.
    /// </summary>
    private ImapAccountInput Input(string password) => new()
    {
        DisplayName = "Alice",
        EmailAddress = server.User,
        ImapHost = server.Host,
        ImapPort = server.ImapPort,
        ImapSecurity = server.ImapSecurity,
        SmtpHost = server.Host,
        SmtpPort = server.SmtpPort,
        SmtpSecurity = server.SmtpSecurity,
        Password = password,
    };
}
