/*
 * Runs a user-triggered readiness check and builds a local diagnostic package. RunChecksAsync
 * probes the database, the secret store, the injected backend check, each stored mailbox, the AI
 * options and the background service, and collects one CheckResult per item. BuildSnapshotAsync
 * gathers version, settings, entitlement, account and event data into a DiagnosticSnapshot.
 * BuildPackageAsync turns that snapshot into bytes, and ExportPackageAsync writes those bytes to a
 * timestamped .zip file. Check results reach a package only when the caller passes
 * RunChecksAsync's output into the build or export methods; otherwise the package carries an empty
 * check list.
 */
using System.Diagnostics;
using Garnorix.MailAi.Diagnostics;
using Garnorix.MailAi.Domain.Diagnostics;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Limits;
using Garnorix.MailAi.Domain.Mail;
using Garnorix.MailAi.Domain.Security;
using Garnorix.MailAi.Domain.Settings;
using Garnorix.MailAi.Mail;
using Garnorix.MailAi.Storage;
using Garnorix.MailAi.Storage.Migrations;

namespace Garnorix.MailAi.Application.Services;

/// <summary>
/// Local self-diagnostics. The diagnostic package is only written to disk; the explicit
/// connectivity check below does open connections.
/// </summary>
public sealed class DiagnosticsService
{
    private readonly LocalStore m_store;
    private readonly IMailAdapterFactory m_mail;
    private readonly ISecretStore m_secrets;
    private readonly AppOptions m_options;
    private readonly AppPaths m_paths;
    private readonly IEntitlementProvider m_entitlements;
    private readonly IBackgroundServiceController m_service;
    /// <summary>
    /// Supplied by the caller, and its result is added unchanged; any exception it throws
    /// propagates out of RunChecksAsync.
    /// </summary>
    private readonly Func<CancellationToken, Task<CheckResult>> m_backendCheck;
    /// <summary>
    /// Returns the locally stored AI key; a null or empty value produces a warning rather than a
    /// failure.
    /// </summary>
    private readonly Func<CancellationToken, Task<string>> m_aiKey;
    private readonly TimeProvider m_clock;

    public DiagnosticsService(
        LocalStore store,
        IMailAdapterFactory mail,
        ISecretStore secrets,
        AppOptions options,
        AppPaths paths,
        IEntitlementProvider entitlements,
        IBackgroundServiceController service,
        Func<CancellationToken, Task<CheckResult>> backendCheck,
        Func<CancellationToken, Task<string>> aiKey,
        TimeProvider clock)
    {
        m_store = store;
        m_mail = mail;
        m_secrets = secrets;
        m_options = options;
        m_paths = paths;
        m_entitlements = entitlements;
        m_service = service;
        m_backendCheck = backendCheck;
        m_aiKey = aiKey;
        m_clock = clock;
    }

    public AppInfo Info => AppInfo.Current;

    /// <summary>
    /// The explicit, user-initiated readiness check: the database, the secret store, the
    /// backend, a connection test per configured mailbox, the AI configuration and the
    /// background service. Each failure surfaces as a stable code; nothing is repaired automatically.
    /// </summary>
    public async Task<IReadOnlyList<CheckResult>> RunChecksAsync(CancellationToken cancellationToken = default)
    {
        // Results are returned in a fixed order: database, secret-store, backend, one entry per
        // mailbox (or a single skipped entry), ai-config, background-service.
        var results = new List<CheckResult>();

        results.Add(await CheckDatabaseAsync(cancellationToken).ConfigureAwait(false));
        results.Add(await CheckSecretStoreAsync(cancellationToken).ConfigureAwait(false));
        results.Add(await m_backendCheck(cancellationToken).ConfigureAwait(false));

        // Counts accounts as they are tested: it gives each a 1-based label, and if it is still
        // zero after the loop, no mailbox was configured.
        int index = 0;
        foreach (MailAccount account in await m_store.Accounts.ListAsync(cancellationToken).ConfigureAwait(false))
        {
            index++;
            // A fresh stopwatch per account, so the reported milliseconds cover only that
            // account's connection test.
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                // Only DomainException is turned into a failed entry; any other exception ends the
                // whole run.
                await m_mail.CreateProvider(account).TestConnectionAsync(cancellationToken).ConfigureAwait(false);
                // The label comes from position and provider, so the second account with provider
                // Imap is reported as "mail #2 (imap)".
                results.Add(CheckResult.Ok($"mail #{index} ({account.Provider.ToString().ToLowerInvariant()})",
                    "connection ok", watch.ElapsedMilliseconds));
            }
            catch (DomainException ex)
            {
                results.Add(CheckResult.Failed($"mail #{index} ({account.Provider.ToString().ToLowerInvariant()})",
                    ex.Code, watch.ElapsedMilliseconds));
            }
        }

        // A single skipped entry replaces the per-mailbox entries, so the mail section is never
        // silently absent.
        if (index == 0)
        {
            results.Add(CheckResult.Skipped("mail", "no mailbox configured"));
        }

        results.Add(await CheckAiConfigurationAsync(cancellationToken).ConfigureAwait(false));
        results.Add(await CheckServiceAsync(cancellationToken).ConfigureAwait(false));
        return results;
    }

    public async Task<DiagnosticSnapshot> BuildSnapshotAsync(
        IReadOnlyList<CheckResult>? checks = null, CancellationToken cancellationToken = default)
    {
        // These reads run one after another. A snapshot can be built without running any checks.
        DatabaseStatus database = await m_store.Database.GetStatusAsync(cancellationToken).ConfigureAwait(false);
        PrivacySettings privacy = await m_store.Settings.GetPrivacyAsync(cancellationToken).ConfigureAwait(false);
        EntitlementSnapshot? entitlement = await m_entitlements.GetCachedAsync(cancellationToken).ConfigureAwait(false);
        ServiceStatus service = await m_service.GetStatusAsync(cancellationToken).ConfigureAwait(false);
        IReadOnlyList<MailAccount> accounts = await m_store.Accounts.ListAsync(cancellationToken).ConfigureAwait(false);
        // Passes 200 as the limit, so the package carries at most that many recent events.
        IReadOnlyList<DiagnosticEvent> events = await m_store.Events.ListRecentAsync(200, cancellationToken).ConfigureAwait(false);

        UsageSummary? usage = null;
        // Usage is reported only when a cached entitlement exists, because the metering window
        // comes from that entitlement's period start and end.
        if (entitlement is not null)
        {
            // Only succeeded operations count toward OperationsThisPeriod, while the cost comes
            // from the same aggregate.
            Storage.Repositories.AiUsageAggregate meter = await m_store.Operations.SummarizeAsync(
                entitlement.Usage.PeriodStart, entitlement.Usage.PeriodEnd, cancellationToken)
                .ConfigureAwait(false);
            usage = new UsageSummary
            {
                OperationsThisPeriod = meter.Succeeded,
                PlanLimit = entitlement.Usage.Limit,
                EstimatedCostUsdThisPeriod = meter.CostUsd
            };
        }

        // Host only.
        string? backendHost = null;
        // In sandbox mode, or when the URL is not absolute, BackendHost stays null. Authority
        // keeps a non-default port, giving host:port, but drops the scheme and path.
        if (!m_options.IsSandbox && Uri.TryCreate(m_options.BackendBaseUrl, UriKind.Absolute, out Uri? backendUri))
        {
            backendHost = backendUri.Authority;
        }

        return new DiagnosticSnapshot
        {
            AppVersion = AppInfo.Current.Version,
            OsDescription = AppInfo.Current.OsDescription,
            RuntimeVersion = AppInfo.Current.RuntimeDescription,
            Mode = m_options.Mode.ToString().ToLowerInvariant(),
            DatabaseSchemaVersion = database.CurrentVersion,
            LatestKnownSchemaVersion = database.LatestKnownVersion,
            BackendHost = backendHost,
            PlanCode = entitlement?.PlanCode,
            SubscriptionStatus = entitlement?.Status.ToString().ToLowerInvariant(),
            BackgroundServiceState = service.State.ToString().ToLowerInvariant(),
            AiEnabled = privacy.AiEnabled,
            AutoAnalysisEnabled = privacy.AutoAnalysisEnabled,
            Accounts = accounts.Select(a => new AccountSummary
            {
                Provider = a.Provider.ToString().ToLowerInvariant(),
                AuthType = a.AuthType.ToString().ToLowerInvariant(),
                SyncEnabled = a.SyncEnabled,
                // The domain only — a diagnostic summary has no need to name the mailbox owner.
                EmailDomain = a.EmailAddress[(a.EmailAddress.IndexOf('@', StringComparison.Ordinal) + 1)..]
            }).ToList(),
            Usage = usage,
            Checks = checks ?? Array.Empty<CheckResult>(),
            Events = events
        };
    }

    public async Task<byte[]> BuildPackageAsync(
        IReadOnlyList<CheckResult>? checks = null, CancellationToken cancellationToken = default)
    {
        // Every call rebuilds the snapshot from current state, so repeated packages reflect
        // whatever changed in between.
        DiagnosticSnapshot snapshot = await BuildSnapshotAsync(checks, cancellationToken).ConfigureAwait(false);
        return DiagnosticPackage.Build(snapshot, m_clock);
    }

    /// <summary>
    /// Writes the package into the data directory (or <paramref name="targetDirectory"/>) and
    /// returns its path — nothing is uploaded anywhere.
    /// </summary>
    public async Task<string> ExportPackageAsync(
        IReadOnlyList<CheckResult>? checks = null, string? targetDirectory = null,
        CancellationToken cancellationToken = default)
    {
        byte[] package = await BuildPackageAsync(checks, cancellationToken).ConfigureAwait(false);
        // An explicit targetDirectory overrides the configured diagnostics directory.
        // CreateDirectory does nothing if the directory already exists.
        string directory = targetDirectory ?? m_paths.DiagnosticsDirectory;
        Directory.CreateDirectory(directory);
        // The file name carries the UTC time to the second, for example 20240102-030405 for
        // 03:04:05 UTC.
        string path = Path.Combine(directory, $"garnorix-diagnostics-{m_clock.GetUtcNow():yyyyMMdd-HHmmss}.zip");
        await File.WriteAllBytesAsync(path, package, cancellationToken).ConfigureAwait(false);
        // The event is logged only after the write succeeds, because a failed write throws before
        // reaching this step.
        await m_store.Events.InfoAsync("app", "DIAGNOSTICS_EXPORTED",
            "A diagnostic package was exported.", m_clock, cancellationToken).ConfigureAwait(false);
        return path;
    }

    private async Task<CheckResult> CheckDatabaseAsync(CancellationToken ct)
    {
        try
        {
            DatabaseStatus status = await m_store.Database.GetStatusAsync(ct).ConfigureAwait(false);
            // Size is shown in whole kilobytes by integer division: 1,500,000 bytes shows as 1464
            // KB. A schema that is behind the latest known version fails and names both versions.
            return status.IsUpToDate
                ? CheckResult.Ok("database", $"schema v{status.CurrentVersion}, {status.SizeBytes / 1024} KB")
                : CheckResult.Failed("database", $"schema v{status.CurrentVersion}, expected v{status.LatestKnownVersion}");
        }
        catch (DomainException ex)
        {
            return CheckResult.Failed("database", ex.Code);
        }
    }

    private async Task<CheckResult> CheckSecretStoreAsync(CancellationToken ct)
    {
        // A random suffix keeps concurrent probes apart and avoids overwriting an existing secret.
        string key = "garnorix/diagnostics/probe-" + Guid.NewGuid().ToString("N");
        Stopwatch watch = Stopwatch.StartNew();
        try
        {
            await m_secrets.SetAsync(key, "probe", ct).ConfigureAwait(false);
            string read = await m_secrets.GetAsync(key, ct).ConfigureAwait(false);
            // A mismatch is reported without elapsed time, while the success and exception paths
            // include it.
            return read == "probe"
                ? CheckResult.Ok("secret-store", "write/read ok", watch.ElapsedMilliseconds)
                : CheckResult.Failed("secret-store", "read-back mismatch");
        }
        catch (DomainException ex)
        {
            return CheckResult.Failed("secret-store", ex.Code, watch.ElapsedMilliseconds);
        }
        finally
        {
            // Cleanup uses CancellationToken.None so the probe is still deleted after
            // cancellation. A delete error is swallowed so it cannot replace the check's actual
            // result.
            try { await m_secrets.DeleteAsync(key, CancellationToken.None).ConfigureAwait(false); }
            catch (DomainException) { }
        }
    }

    private async Task<CheckResult> CheckAiConfigurationAsync(CancellationToken ct)
    {
        try
        {
            // Validation comes first, so an invalid configuration fails even when the mock or
            // proxy mode would otherwise pass.
            m_options.Ai.Validate();
        }
        catch (DomainException ex)
        {
            return CheckResult.Failed("ai-config", ex.Code + ": " + ex.Message);
        }

        if (m_options.Ai.IsMock)
        {
            return CheckResult.Ok("ai-config", "mock provider (deterministic, no cost)");
        }

        if (m_options.Ai.IsBackendProxy)
        {
            // No key lives on this computer at all — the server holds the provider's, so say
            // so instead of reporting a missing key.
            return CheckResult.Ok("ai-config",
                "backend_proxy: the server makes the AI calls with its own key (no key is needed on this computer)");
        }

        // This step is reached only for a direct provider. It only reads the key and sends no
        // request to the provider.
        string key = await m_aiKey(ct).ConfigureAwait(false);
        return string.IsNullOrEmpty(key)
            ? CheckResult.Warning("ai-config", $"{m_options.Ai.Kind}/{m_options.Ai.Model}: API key is not set")
            : CheckResult.Ok("ai-config", $"{m_options.Ai.Kind}/{m_options.Ai.Model}: configured (no request was sent)");
    }

    private async Task<CheckResult> CheckServiceAsync(CancellationToken ct)
    {
        ServiceStatus status = await m_service.GetStatusAsync(ct).ConfigureAwait(false);
        // Only the Error state produces a warning, with "unknown" when no error text exists. Every
        // other state reports Ok with the state name in lower case.
        return status.State == ServiceState.Error
            ? CheckResult.Warning("background-service", "error: " + (status.LastError ?? "unknown"))
            : CheckResult.Ok("background-service", status.State.ToString().ToLowerInvariant());
    }
}
