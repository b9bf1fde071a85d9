/*
 * Reads and writes the privacy settings and clears local data: AI artifacts, cached message
 * bodies, or every account together with its stored secret. SaveAsync compares the new settings
 * with the stored ones; it logs a diagnostic entry when the AI or auto-analysis switches change
 * and empties the body cache when caching is turned off. Each clear operation records a diagnostic
 * entry with its count and returns that count in a ClearResult.
 */
using Garnorix.MailAi.Diagnostics;
using Garnorix.MailAi.Domain.Mail;
using Garnorix.MailAi.Domain.Security;
using Garnorix.MailAi.Storage;

namespace Garnorix.MailAi.Application.Services;

/// <summary>Result of a destructive local-data operation.</summary>
public sealed record ClearResult(int Removed);

/// <summary>
/// Privacy settings and local-data maintenance. Everything here works without a
/// network connection.
/// </summary>
public sealed class PrivacyService
{
    private readonly LocalStore store;
    private readonly ISecretStore secrets;
    private readonly TimeProvider clock;
    private readonly IDiagnosticSink diagnostics;

    public PrivacyService(LocalStore store, ISecretStore secrets, TimeProvider clock, IDiagnosticSink diagnostics)
    {
        this.store = store;
        this.secrets = secrets;
        this.clock = clock;
        this.diagnostics = diagnostics;
    }

    public Task<Domain.Settings.PrivacySettings> GetAsync(CancellationToken cancellationToken = default) =>
        store.Settings.GetPrivacyAsync(cancellationToken);

    public async Task SaveAsync(Domain.Settings.PrivacySettings settings, CancellationToken cancellationToken = default)
    {
        // The previous settings must be read before they are overwritten, because both of the
        // checks below compare against them.
        Domain.Settings.PrivacySettings previous = await store.Settings.GetPrivacyAsync(cancellationToken).ConfigureAwait(false);
        await store.Settings.SetPrivacyAsync(settings, cancellationToken).ConfigureAwait(false);
        if (previous.AiEnabled != settings.AiEnabled || previous.AutoAnalysisEnabled != settings.AutoAnalysisEnabled)
        {
            await diagnostics.InfoAsync(
                "app",
                "PRIVACY_CHANGED",
                $"aiEnabled={settings.AiEnabled} autoAnalysis={settings.AutoAnalysisEnabled}",
                clock,
                cancellationToken).ConfigureAwait(false);
        }

        // The cache is cleared only when caching goes from on to off. Saving with caching already
        // off does not clear it again.
        if (!settings.CacheMessageBodies && previous.CacheMessageBodies)
        {
            await store.Bodies.ClearAllAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Removes all stored AI analyses so they are generated again.</summary>
    public async Task<ClearResult> ClearAiCacheAsync(CancellationToken cancellationToken = default)
    {
        int removed = await store.Artifacts.ClearAllAsync(cancellationToken).ConfigureAwait(false);
        // After the artifacts are removed, the messages' analysis status is reset, with the
        // current time passed to the store.
        await store.Messages.ResetAnalysisStatusAsync(clock.GetUtcNow(), cancellationToken).ConfigureAwait(false);
        await diagnostics.InfoAsync("ai", "AI_CACHE_CLEARED", $"removed={removed}", clock, cancellationToken)
            .ConfigureAwait(false);
        // Removed counts the deleted artifacts, not the messages whose status was reset.
        return new ClearResult(removed);
    }

    public async Task<ClearResult> ClearBodyCacheAsync(CancellationToken cancellationToken = default)
    {
        int removed = await store.Bodies.ClearAllAsync(cancellationToken).ConfigureAwait(false);
        await diagnostics.InfoAsync("mail", "BODY_CACHE_CLEARED", $"removed={removed}", clock, cancellationToken)
            .ConfigureAwait(false);
        return new ClearResult(removed);
    }

    /// <summary>Deletes every account, its messages and their stored secrets.</summary>
    public async Task<ClearResult> DeleteAllMailDataAsync(CancellationToken cancellationToken = default)
    {
        // The account list is taken before anything is deleted; its count is the number logged and
        // returned.
        IReadOnlyList<MailAccount> accounts = await store.Accounts.ListAsync(cancellationToken).ConfigureAwait(false);
        foreach (MailAccount account in accounts)
        {
            // Each account is deleted before its secret, and a secret is deleted only when
            // SecretRef is set. If a delete throws, the loop stops, and accounts handled earlier
            // stay deleted.
            await store.Accounts.DeleteAsync(account.Id, cancellationToken).ConfigureAwait(false);
            if (account.SecretRef is not null)
            {
                await secrets.DeleteAsync(account.SecretRef, cancellationToken).ConfigureAwait(false);
            }
        }

        // What was deleted must not survive in automatically created files.
        // A failure here (locked file, low disk space) must not fail
        // the whole operation, because the tables are already clean — but it
        // must not be silent either.
        store.Database.DeleteMigrationBackups();
        // Only compaction is inside the try, and only a SqliteException is caught; other
        // exceptions reach the caller.
        try
        {
            await store.Database.CompactAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Microsoft.Data.Sqlite.SqliteException ex)
        {
            // CancellationToken.None keeps the caller's token from cancelling the write of this
            // warning.
            await diagnostics.WarningAsync(
                    "app",
                    "MAIL_DATA_COMPACT_FAILED",
                    $"sqlite={ex.SqliteErrorCode}",
                    clock,
                    CancellationToken.None)
                .ConfigureAwait(false);
        }

        await diagnostics.InfoAsync("app", "MAIL_DATA_DELETED", $"accounts={accounts.Count}", clock, cancellationToken)
            .ConfigureAwait(false);
        // The result counts accounts, not the messages or secrets removed with them.
        return new ClearResult(accounts.Count);
    }
}
