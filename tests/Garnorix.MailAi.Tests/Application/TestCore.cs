using Garnorix.MailAi.Application;
using Garnorix.MailAi.Application.Service;
using Garnorix.MailAi.Application.Services;
using Garnorix.MailAi.Domain.Mail;
using Garnorix.MailAi.Mail;
using Garnorix.MailAi.Storage;
using Garnorix.MailAi.Storage.Repositories;
using Garnorix.MailAi.Stubs;

namespace Garnorix.MailAi.Tests.Application;

/// <summary>
/// A CoreServices on an empty temporary data folder, with the stand-in secret store and protector.
/// The core sees only the given environment variables (none by default: sandbox mode); options may
/// change the loaded AppOptions. Dispose releases the database and deletes the folder.
/// </summary>
public sealed class TestCore : IDisposable
{
    private TestCore(CoreServices core) => Core = core;

    public CoreServices Core { get; }

    public AppPaths Paths => Core.Paths;

    /// <summary>The stand-in secret store's file.</summary>
    public string SecretsFile => Path.Combine(Paths.Root, "secrets", "secrets.json");

    public static async Task<TestCore> CreateAsync(
        IReadOnlyDictionary<string, string>? environment = null,
        Func<AppOptions, AppOptions>? options = null,
        IBackgroundServiceController? service = null,
        TimeProvider? clock = null)
    {
        var paths = new AppPaths(Path.Combine(Path.GetTempPath(), "garnorix-app-" + Guid.NewGuid().ToString("N")));
        Func<string, string?> env = name => environment?.GetValueOrDefault(name);
        var core = await CoreServices.CreateAsync(new CoreServicesOptions
        {
            Paths = paths,
            App = options?.Invoke(AppConfigLoader.Load(paths, env))!,
            Environment = env,
            Secrets = new FileSecretStore(Path.Combine(paths.Root, "secrets")),
            Protector = new AesContentProtector(Path.Combine(paths.Root, "content.key")),
            Service = service,
            Clock = clock,
        });
        return new TestCore(core);
    }

    /// <summary>Turns AI on (as onboarding does), adds the sandbox mailbox and syncs it.</summary>
    public async Task<MailAccount> AddSandboxMailboxAsync(bool enableAi = true)
    {
        await Core.Onboarding.CompleteAsync(new OnboardingChoices { EnableAi = enableAi });
        var account = await Core.Accounts.AddSandboxAccountAsync();
        await Core.Sync.SyncAccountAsync(account.Id);
        return account;
    }

    /// <summary>The account's Inbox with its message count.</summary>
    public async Task<FolderWithCount> InboxAsync(Guid accountId) =>
        (await Core.Mailbox.ListFoldersAsync(accountId)).First(f => f.Folder.Kind == FolderKind.Inbox);

    /// <summary>A message of the account's Inbox by a part of its subject.</summary>
    public async Task<MailMessage> InboxMessageAsync(Guid accountId, string subjectPart)
    {
        var inbox = (await InboxAsync(accountId)).Folder;
        return (await Core.Mailbox.ListMessagesAsync(inbox.Id)).First(m => m.Subject.Contains(subjectPart, StringComparison.Ordinal));
    }

    /// <summary>The work engine as the background service builds it.</summary>
    public BackgroundWorkEngine WorkEngine() =>
        new(Core.Sync, Core.Ai, Core.MeteringSync!, Core.Connectivity, Core.Store, Core.Clock, Core.Store.Events);

    /// <summary>What the mock mailbox of the account has sent.</summary>
    public IReadOnlyList<OutgoingMessage> MockOutbox(Guid accountId) => ((MailAdapterFactory)Core.MailAdapters).GetMockOutbox(accountId);

    public void Dispose()
    {
        Core.Store.Database.ReleaseConnections();
        Directory.Delete(Paths.Root, recursive: true);
    }
}
