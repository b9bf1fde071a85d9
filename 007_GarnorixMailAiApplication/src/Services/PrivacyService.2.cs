using Garnorix.MailAi.Domain.Security;
using Garnorix.MailAi.Diagnostics;
using Garnorix.MailAi.Domain.Settings;
using Garnorix.MailAi.Storage;

namespace Garnorix.MailAi.Application.Services;

/// <summary>
/// <para>
/// ENGLISH: Privacy settings, cache management and local-data deletion. "Delete
/// AI data" removes only <c>ai_artifacts</c> - mail, attachments, drafts and settings are
/// untouched - and resets the analysis status so the pipeline can rebuild the artifacts.
/// </para>
/// <para>
/// POLSKI: Ustawienia prywatności, zarządzanie cache'em i usuwanie danych lokalnych.
/// "Usuń dane AI" kasuje tylko <c>ai_artifacts</c> - poczta, załączniki, szkice i ustawienia zostają
/// nietknięte - i resetuje status analizy, żeby pipeline mógł je przebudować.
/// </para>
/// </summary>
public sealed class PrivacyService
{
    private readonly LocalStore _store;
    private readonly ISecretStore _secrets;
    private readonly TimeProvider _clock;
    private readonly IDiagnosticSink _diagnostics;

    public PrivacyService(
        LocalStore store,
        ISecretStore secrets,
        TimeProvider clock,
        IDiagnosticSink diagnostics)
    {
        _store = store;
        _secrets = secrets;
        _clock = clock;
        _diagnostics = diagnostics;
    }

    public Task<PrivacySettings> GetAsync(CancellationToken cancellationToken = default) =>
        _store.Settings.GetPrivacyAsync(cancellationToken);

    public async Task SaveAsync(PrivacySettings settings, CancellationToken cancellationToken = default)
    {
        // The previous settings are read before saving so the change checks below compare old and
        // new values.
        var previous = await _store.Settings.GetPrivacyAsync(cancellationToken).ConfigureAwait(false);
        await _store.Settings.SetPrivacyAsync(settings, cancellationToken).ConfigureAwait(false);

        // Only changes to AI or auto-analysis are logged, and the message carries just the two
        // flags.
        if (previous.AiEnabled != settings.AiEnabled || previous.AutoAnalysisEnabled != settings.AutoAnalysisEnabled)
        {
            await _diagnostics.InfoAsync(
                "app", "PRIVACY_CHANGED",
                $"aiEnabled={settings.AiEnabled} autoAnalysis={settings.AutoAnalysisEnabled}",
                _clock, cancellationToken).ConfigureAwait(false);
        }

        // Turning body caching off drops what is already on disk.
        if (!settings.CacheMessageBodies && previous.CacheMessageBodies)
        {
            await _store.Bodies.ClearAllAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// ENGLISH: Removes AI artifacts and resets the analysis status so the background pipeline
    /// can rebuild them.
    /// POLSKI: Usuwa artefakty AI i resetuje status analizy, żeby pipeline mógł je odbudować.
    /// </summary>
    public async Task<ClearResult> ClearAiCacheAsync(CancellationToken cancellationToken = default)
    {
        // The artifacts are deleted before the status reset, so reanalysis does not see stale
        // artifacts.
        var removed = await _store.Artifacts.ClearAllAsync(cancellationToken).ConfigureAwait(false);
        await _store.Messages.ResetAnalysisStatusAsync(_clock.GetUtcNow(), cancellationToken).ConfigureAwait(false);

        await _diagnostics.InfoAsync("ai", "AI_CACHE_CLEARED", $"removed={removed}", _clock, cancellationToken)
            .ConfigureAwait(false);
        return new ClearResult(removed);
    }

    public async Task<ClearResult> ClearBodyCacheAsync(CancellationToken cancellationToken = default)
    {
        var removed = await _store.Bodies.ClearAllAsync(cancellationToken).ConfigureAwait(false);

        await _diagnostics.InfoAsync("mail", "BODY_CACHE_CLEARED", $"removed={removed}", _clock, cancellationToken)
            .ConfigureAwait(false);
        return new ClearResult(removed);
    }

    /// <summary>
    /// ENGLISH: Deletes every account and its mail data, together with the stored account secrets.
    /// POLSKI: Kasuje wszystkie konta i ich dane pocztowe wraz z zapisanymi sekretami kont.
    /// </summary>
    public async Task<ClearResult> DeleteAllMailDataAsync(CancellationToken cancellationToken = default)
    {
        // Each account row is deleted before its secret, so a failure partway leaves secrets
        // behind for accounts already removed, but never a live account without its secret. An
        // account with no SecretRef has nothing to delete in the secret store.
        var accounts = await _store.Accounts.ListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var account in accounts)
        {
            await _store.Accounts.DeleteAsync(account.Id, cancellationToken).ConfigureAwait(false);
            if (account.SecretRef is not null)
            {
                await _secrets.DeleteAsync(account.SecretRef, cancellationToken).ConfigureAwait(false);
            }
        }

        await _diagnostics.InfoAsync("app", "MAIL_DATA_DELETED", $"accounts={accounts.Count}", _clock, cancellationToken)
            .ConfigureAwait(false);
        // The count returned is the number of accounts listed, not the number of rows removed.
        return new ClearResult(accounts.Count);
    }
}
