using Garnorix.MailAi.Application.Backend;
using Garnorix.MailAi.Application.Services;
using Garnorix.MailAi.Diagnostics;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Settings;
using Garnorix.MailAi.Storage;

namespace Garnorix.MailAi.Application.Service;

/// <summary>
/// One full background cycle: sync every account, deliver pending usage
/// reports when there is connectivity, and — only when the privacy switch
/// allows it — analyse up to a bounded batch of messages that have never
/// been analysed.
/// </summary>
public sealed class BackgroundWorkEngine
{
    /// <summary>Maximum number of messages read per Inbox and analysed per cycle.</summary>
    public const int CandidateWindow = 40;

    private readonly SyncService _sync;
    private readonly AiWorkflowService _ai;
    private readonly MeteringSyncService _metering;
    private readonly ConnectivityService _connectivity;
    private readonly LocalStore _store;
    private readonly TimeProvider _clock;
    private readonly IDiagnosticSink _diagnostics;

    public BackgroundWorkEngine(
        SyncService sync,
        AiWorkflowService ai,
        MeteringSyncService metering,
        ConnectivityService connectivity,
        LocalStore store,
        TimeProvider clock,
        IDiagnosticSink diagnostics)
    {
        _sync = sync;
        _ai = ai;
        _metering = metering;
        _connectivity = connectivity;
        _store = store;
        _clock = clock;
        _diagnostics = diagnostics;
    }

    public async Task<CycleResult> RunCycleAsync(CancellationToken cancellationToken)
    {
        try
        {
            var results = await _sync.SyncAllAsync(cancellationToken).ConfigureAwait(false);
            // A null result marks an account whose sync failed; it counts as failed and adds no
            // new messages.
            var synced = results.Values.Count(r => r is not null);
            var failed = results.Count - synced;
            var inserted = results.Values.Where(r => r is not null).Sum(r => r!.MessagesInserted);

            var delivered = 0;
            // Usage reports are only sent when online; a DomainException during delivery leaves
            // delivered at 0 and does not end the cycle.
            if (_metering is not null && _connectivity.IsOnline)
            {
                try
                {
                    // At most 100 reports are delivered per cycle; the rest wait for later cycles.
                    var report = await _metering.SyncAsync(100, cancellationToken).ConfigureAwait(false);
                    delivered = report.Delivered;
                }
                catch (DomainException)
                {
                    // The next cycle retries.
                }
            }

            // Analysis runs after sync so messages inserted in this cycle can become candidates.
            var automation = await RunAutomationAsync(cancellationToken).ConfigureAwait(false);
            return new CycleResult
            {
                AccountsSynced = synced,
                AccountsFailed = failed,
                NewMessages = inserted,
                AutoAnalysisOperations = automation.OperationsRun,
                AnalysisStoppedBecause = automation.StoppedBecause,
                MeteringReportsDelivered = delivered,
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller instead of being turned into an error result.
            throw;
        }
        catch (DomainException ex)
        {
            // A domain failure in sync or automation ends the cycle with an error code rather than
            // an exception; the next cycle starts fresh.
            await _diagnostics.WarningAsync("service", "CYCLE_FAILED", ex.Code, _clock, CancellationToken.None)
                .ConfigureAwait(false);
            return new CycleResult { Error = ex.Code };
        }
    }

    /// <summary>
    /// Analyse already-loaded, unanalysed Inbox messages while the privacy rules allow it.
    /// Nothing is fetched from the mail server here.
    /// </summary>
    private async Task<AutomationReport> RunAutomationAsync(CancellationToken cancellationToken)
    {
        var privacy = await _store.Settings.GetPrivacyAsync(cancellationToken).ConfigureAwait(false);
        // When the effective privacy setting forbids auto analysis, no store reads happen and an
        // empty report is returned.
        if (!privacy.EffectiveAutoAnalysis)
        {
            return new AutomationReport();
        }

        var candidates = new List<Guid>();
        var accounts = await _store.Accounts.ListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var account in accounts)
        {
            var folders = await _store.Folders.ListAsync(account.Id, cancellationToken).ConfigureAwait(false);
            foreach (var folder in folders.Where(f => f.Kind == Domain.Mail.FolderKind.Inbox))
            {
                // Only the first CandidateWindow messages of each Inbox are read, then filtered to
                // NotAnalyzed, so older unanalysed messages beyond the window are not picked up
                // here.
                var messages = await _store.Messages
                    .ListByFolderAsync(folder.Id, skip: 0, take: CandidateWindow, cancellationToken).ConfigureAwait(false);
                candidates.AddRange(messages
                    .Where(m => m.AnalysisStatus == Domain.Mail.AnalysisStatus.NotAnalyzed)
                    .Select(m => m.Id));
            }
        }

        // With several accounts the candidates can exceed the window; for example two Inboxes
        // giving 30 each send only the first 40.
        return candidates.Count == 0
            ? new AutomationReport()
            : await _ai.RunAutomationAsync(candidates.Take(CandidateWindow).ToList(), cancellationToken)
                .ConfigureAwait(false);
    }
}

/// <summary>What one cycle did; Error holds the code when the cycle failed.</summary>
public sealed record CycleResult
{
    public int AccountsSynced { get; init; }
    public int AccountsFailed { get; init; }
    public int NewMessages { get; init; }
    public int AutoAnalysisOperations { get; init; }
    public string? AnalysisStoppedBecause { get; init; }
    public int MeteringReportsDelivered { get; init; }
    public string? Error { get; init; }
}

/// <summary>
/// Commands the background service accepts.
/// </summary>
public static class ServiceCommands
{
    /// <summary>Ask the engine for its current status line.</summary>
    public const string Status = "status";

    /// <summary>Pause the engine. Reversed by <see cref="Resume"/>.</summary>
    public const string Pause = "pause";

    /// <summary>Resume a paused engine.</summary>
    public const string Resume = "resume";

    /// <summary>Run a sync cycle now, outside the normal interval.</summary>
    public const string SyncNow = "sync_now";

    /// <summary>Request a clean stop.</summary>
    public const string Stop = "stop";

    /// <summary>
    /// Matching is exact and case-sensitive; any other text, including "Stop", is rejected.
    /// </summary>
    public static bool IsValid(string command) =>
        command is Status or Pause or Resume or SyncNow or Stop;
}
