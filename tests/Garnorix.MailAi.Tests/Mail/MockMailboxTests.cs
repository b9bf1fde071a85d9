/*
 * Exercises the mock mail provider. The local part of the account's address picks the mailbox it
 * serves: fail-auth, flaky, empty or big. Each test builds its own provider through Provider, so
 * state such as the flaky mailbox's one failure never carries over from one test to the next.
 */
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Mail;
using Garnorix.MailAi.Mail;
using Garnorix.MailAi.Mail.Mock;

namespace Garnorix.MailAi.Tests.Mail;

public sealed class MockMailboxTests
{
    /// <summary>
    /// The domain never changes, so localPart is the only thing that varies between the mailboxes
    /// built here.
    /// </summary>
    private static MockMailProvider Provider(string localPart) => new(
        MailAccount.Create(MailProviderKind.Mock, "Test", $"{localPart}@firma.example", MailAuthType.None, TimeProvider.System));

    [Fact]
    public async Task Fail_auth_refuses_every_call()
    {
        var provider = Provider("fail-auth");

        var test = await Assert.ThrowsAsync<DomainException>(() => provider.TestConnectionAsync());
        var list = await Assert.ThrowsAsync<DomainException>(() => provider.ListMessagesAsync("INBOX", 50, null));

        // Both refusals carry the same code and have IsTransient false, which marks them as
        // permanent rather than retryable.
        Assert.All(new[] { test, list }, e => Assert.Equal(("PROVIDER_AUTH_FAILED", false), (e.Code, e.IsTransient)));
    }

    [Fact]
    public async Task Flaky_fails_once_transiently_then_answers()
    {
        var provider = Provider("flaky");

        // The first call on a new flaky provider fails transiently and the second call on the same
        // instance succeeds, so the provider itself keeps count of the failure.
        var first = await Assert.ThrowsAsync<DomainException>(() => provider.ListFoldersAsync());
        var folders = await provider.ListFoldersAsync();

        Assert.Equal(("PROVIDER_UNAVAILABLE", true), (first.Code, first.IsTransient));
        // Archive/2025 under Archive shows that folders come back with their parent links.
        Assert.Contains(folders, f => f is { ProviderFolderId: "Archive/2025", ParentProviderFolderId: "Archive" });
    }

    [Fact]
    public async Task Empty_has_folders_but_no_mail()
    {
        var provider = Provider("empty");

        var page = await provider.ListMessagesAsync("INBOX", 50, null);
        var ids = await provider.ListMessageIdsAsync("INBOX");

        Assert.NotEmpty(await provider.ListFoldersAsync());
        Assert.Empty(page.Messages);
        Assert.Null(page.NextCursor);
        Assert.Empty(ids.Ids);
    }

    [Fact]
    public async Task Big_pages_newest_first_and_ids_follow_the_pages()
    {
        var provider = Provider("big");

        // Traced: INBOX holds 650 messages. With a page size of 500, the first page is full and
        // its cursor "500" is the offset of the next message. The second page holds the remaining
        // 150 and has no cursor.
        var first = await provider.ListMessagesAsync("INBOX", 500, null);
        var second = await provider.ListMessagesAsync("INBOX", 500, first.NextCursor);
        var ids = await provider.ListMessageIdsAsync("INBOX");

        Assert.Equal((500, "500"), (first.Messages.Count, first.NextCursor));
        Assert.Equal(150, second.Messages.Count);
        Assert.Null(second.NextCursor);
        Assert.True(first.Messages[0].ReceivedAt > first.Messages[1].ReceivedAt);
        // ListMessageIdsAsync must give the same ids in the same newest-first order as paging
        // through ListMessagesAsync.
        Assert.Equal(first.Messages.Concat(second.Messages).Select(m => m.ProviderMessageId), ids.Ids);
    }

    [Theory]
    [InlineData("-5")]
    public async Task A_corrupt_cursor_is_refused(string cursor)
    {
        // A negative offset cursor is refused as a validation error rather than clamped to zero.
        var error = await Assert.ThrowsAsync<DomainException>(() => Provider("big").ListMessagesAsync("INBOX", 10, cursor));

        Assert.Equal("VALIDATION_FAILED", error.Code);
    }
}
