/*
 * Gives storage tests a LocalStore on its own uniquely named folder under the temp directory,
 * opened with an AesContentProtector whose key file sits in that folder. OpenAsync can be called
 * again on the same folder to test reopening. Dispose releases database connections before
 * deleting the folder, so the delete does not meet open database files.
 */
using Garnorix.MailAi.Domain.Mail;
using Garnorix.MailAi.Storage;
using Garnorix.MailAi.Stubs;

namespace Garnorix.MailAi.Tests.Storage;

/// <summary>A LocalStore on an empty temporary data folder, with the stand-in protector.</summary>
public sealed class TempStore : IDisposable
{
    public TempStore() => Paths = new AppPaths(Path.Combine(Path.GetTempPath(), "garnorix-storage-" + Guid.NewGuid().ToString("N")));

    public AppPaths Paths { get; }

    public Task<LocalStore> OpenAsync() =>
        LocalStore.OpenAsync(Paths, new AesContentProtector(Path.Combine(Paths.Root, "content.key")));

    public static async Task<(MailAccount Account, MailFolder Folder)> AddFolderAsync(LocalStore store)
    {
        var account = MailAccount.Create(MailProviderKind.Mock, "Test", "test@example.com", MailAuthType.None, TimeProvider.System);
        await store.Accounts.AddAsync(account);
        // The folder is taken from what UpsertAsync returns rather than from the one built here.
        var folders = await store.Folders.UpsertAsync([new MailFolder { Id = Guid.NewGuid(), LocalAccountId = account.Id, ProviderFolderId = "INBOX", Name = "Inbox" }]);
        return (account, folders[0]);
    }

    /// <summary>
    /// The snippet is derived from providerId, so tests can tell rows apart by it; all timestamps
    /// are the current time.
    /// </summary>
    public static MailMessage Message(MailFolder folder, string providerId, string subject = "Hello") => new()
    {
        Id = Guid.NewGuid(),
        LocalAccountId = folder.LocalAccountId,
        FolderId = folder.Id,
        ProviderMessageId = providerId,
        FromEmail = "sender@example.com",
        Subject = subject,
        Snippet = "snippet of " + providerId,
        ReceivedAt = DateTimeOffset.UtcNow,
        CreatedAt = DateTimeOffset.UtcNow,
        UpdatedAt = DateTimeOffset.UtcNow,
    };

    public void Dispose()
    {
        // The call is static and releases every LocalDatabase's connections, not only this
        // folder's.
        LocalDatabase.ReleaseAllConnections();
        Directory.Delete(Paths.Root, recursive: true);
    }
}
