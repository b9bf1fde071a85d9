/*
 * Opens and migrates the local database, then exposes one repository per kind of stored data, all
 * sharing the same LocalDatabase instance. OpenAsync is the path that creates the directories and
 * runs MigrateAsync before any repository exists; the constructor alone does neither. The message,
 * body, AI artifact and draft repositories receive the content protector, and the folder-state and
 * settings repositories receive the clock.
 */
using Garnorix.MailAi.Storage.Repositories;
using Garnorix.MailAi.Storage.Security;

namespace Garnorix.MailAi.Storage;

/// <summary>Convenience container for the repositories over the local database.</summary>
public sealed class LocalStore
{
    public LocalStore(LocalDatabase database, IContentProtector protector, TimeProvider? clock = null)
    {
        Database = database;
        Accounts = new AccountRepository(database);
        Folders = new FolderRepository(database);
        FolderStates = new FolderStateRepository(database, clock);
        Messages = new MessageRepository(database, protector);
        Bodies = new BodyRepository(database, protector);
        Artifacts = new AiArtifactRepository(database, protector);
        Drafts = new DraftRepository(database, protector);
        Operations = new AiOperationRepository(database);
        Settings = new SettingsRepository(database, clock);
        Events = new DiagnosticEventRepository(database, 2000);
    }

    public LocalDatabase Database { get; }

    public AccountRepository Accounts { get; }

    public FolderRepository Folders { get; }

    public FolderStateRepository FolderStates { get; }

    public MessageRepository Messages { get; }

    public BodyRepository Bodies { get; }

    public AiArtifactRepository Artifacts { get; }

    public DraftRepository Drafts { get; }

    public AiOperationRepository Operations { get; }

    public SettingsRepository Settings { get; }

    public DiagnosticEventRepository Events { get; }

    public static async Task<LocalStore> OpenAsync(AppPaths paths, IContentProtector protector, TimeProvider? clock = null, CancellationToken cancellationToken = default)
    {
        paths.EnsureCreated();
        // EnsureCreated has already run, so the folders under the root exist before the database
        // is opened and migrated. The options are built from those same paths.
        var database = new LocalDatabase(LocalDatabaseOptions.From(paths), clock: clock);
        await database.MigrateAsync(cancellationToken).ConfigureAwait(false);
        return new LocalStore(database, protector, clock);
    }
}
