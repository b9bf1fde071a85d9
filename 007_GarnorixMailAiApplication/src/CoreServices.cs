using Garnorix.MailAi.Ai;
using Garnorix.MailAi.Ai.Help;
using Garnorix.MailAi.Ai.Providers;
using Garnorix.MailAi.Application.Backend;
using Garnorix.MailAi.Application.Services;
using Garnorix.MailAi.Application.Updates;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Resilience;
using Garnorix.MailAi.Domain.Security;
using Garnorix.MailAi.Mail;
using Garnorix.MailAi.Diagnostics;
using Garnorix.MailAi.Storage;
using Garnorix.MailAi.Storage.Repositories;
using Garnorix.MailAi.Storage.Security;
using Garnorix.MailAi.Storage.Settings;

namespace Garnorix.MailAi.Application;

/// <summary>
/// The assembled core services. Builds the one graph both the CLI and
/// the Avalonia UI use — change the architecture here and both clients change together, which is
/// what keeps every interface on the same behavior.
/// </summary>
public sealed class CoreServices
{
    /// <summary>
    /// The constructor is private, so instances come only from CreateAsync, which fills every
    /// required member.
    /// </summary>
    private CoreServices()
    {
    }

    public required AppOptions Options { get; init; }

    /// <summary>The local data layout; file paths are presentation-only and live here, nowhere above.</summary>
    public required AppPaths Paths { get; init; }

    /// <summary>Injected clock for every timestamp.</summary>
    public required TimeProvider Clock { get; init; }

    /// <summary>The local database: settings, usage, the reply queue, the diagnostic log.</summary>
    public required LocalStore Store { get; init; }

    public required ISecretStore Secrets { get; init; }

    public required IMailAdapterFactory MailAdapters { get; init; }

    public required ConnectivityService Connectivity { get; init; }

    public required IEntitlementProvider Entitlements { get; init; }

    public required IAiUsageGate UsageGate { get; init; }

    public required AiTaskRunner AiRunner { get; init; }

    public required HelpLibrary HelpLibrary { get; init; }

    public required IBackgroundServiceController ServiceController { get; init; }

    /// <summary>The backend path (accounts, billing, updates); absent in sandbox mode.</summary>
    public BackendAccountService? BackendAccount { get; init; }

    /// <summary>The usage flush, for callers that drain the local queue right away (claims, the diagnostic package).</summary>
    public MeteringSyncService? MeteringSync { get; init; }

    /// <summary>Token and device management — signs a device out, re-registers it.</summary>
    public BackendSession? BackendSession { get; init; }

    /// <summary>"Check for updates" (bounded staged rollout) and the single restart.</summary>
    public UpdateService? Updates { get; init; }

    public required AccountService Accounts { get; init; }

    public required SyncService Sync { get; init; }

    public required MailboxService Mailbox { get; init; }

    public required AiWorkflowService Ai { get; init; }

    public required DraftService Drafts { get; init; }

    public required UsageService Usage { get; init; }

    public required PrivacyService Privacy { get; init; }

    public required DiagnosticsService Diagnostics { get; init; }

    public required OnboardingService Onboarding { get; init; }

    public required HelpService Help { get; init; }

    /// <summary>
    /// Assembles the services. Both hosts call this with their own <paramref name="overrides"/> —
    /// the CLI with paths/environment derived from its arguments, the UI with a fake for screenshots.
    /// </summary>
    public static async Task<CoreServices> CreateAsync(CoreServicesOptions? overrides = null, CancellationToken cancellationToken = default)
    {
        overrides ??= new CoreServicesOptions();
        // The paths are created before config loading, the secret scope and the store open, since
        // all of these read from this layout.
        var paths = (overrides.Paths ?? AppPaths.Default()).EnsureCreated();
        // The Environment override is passed both here and to the key resolver below, so config
        // values and key lookup see the same environment.
        var options = overrides.App ?? AppConfigLoader.Load(paths, overrides.Environment);

        // "Sandbox costs nothing" holds only when the AI path is the mock — so as long as the config
        // built from disk/env asked for a real provider, sandbox mode forces mock back.
        if (options.Mode == AppMode.Sandbox && !options.Ai.IsMock)
        {
            // The record is copied with only the Ai section replaced, which keeps Mode and every
            // other setting as loaded.
            options = options with { Ai = AiProviderOptions.MockDefaults };
        }

        var clock = overrides.Clock ?? TimeProvider.System;

        // Tests keep the real protector — the clients always build theirs through here, so this is
        // what makes encryption-at-rest the standard rather than an opt-in.
        var protector = overrides.Protector ?? ContentProtector.CreateDefault();

        // BYOK keys live in the OS secret store, keyed by where this data lives.
        var secrets = overrides.Secrets ?? SecretStore.CreateDefault(SecretStore.ScopeFor(paths));

        // The store opens with the protector, so content written through it goes through that
        // protector. The protector has to exist before this call.
        var store = await LocalStore.OpenAsync(paths, protector, clock, cancellationToken).ConfigureAwait(false);
        var mailAdapters = overrides.Mail ?? new MailAdapterFactory(secrets);
        var aiKey = AppConfigLoader.CreateAiKeyResolver(paths, secrets, overrides.Environment);

        // An adapter built up front stays fixed across a switch — enough for the tests.
        var aiProvider = overrides.AiProvider;
        var operationLog = new LocalOperationLog(store.Operations);

        ConnectivityService connectivity;
        IEntitlementProvider entitlements;
        IAiUsageGate usageGate;
        BackendSession? backendSession = null;
        MeteringSyncService? meteringSync = null;
        BackendAccountService? backendAccount = null;
        UpdateService? updates = null;
        // In sandbox mode the backend check returns a Skipped result instead of failing; only the
        // backend branch replaces it with a real diagnostic run.
        Func<CancellationToken, Task<CheckResult>> diagnoseBackend = _ => Task.FromResult(CheckResult.Skipped("backend", "sandbox mode: no backend is used"));

        // The claims check reads the device-claims endpoint and answers with the FIXED
        // preview-package bytes — it is not itself allowed to initiate a preview read. A late
        // binding (the service does not exist until assembly completes) so the delegate can hold it.
        Func<CancellationToken, Task<byte[]>> buildPackage = _ => Task.FromResult(Array.Empty<byte>());

        if (options.Mode == AppMode.Sandbox)
        {
            connectivity = new ConnectivityService(new AlwaysOnlineProbe());
            // Sandbox mode uses an always-online probe and local entitlement and usage gates, so
            // nothing in this branch touches the network.
            entitlements = new SandboxEntitlementProvider(store, options, clock);          // no backend, sandbox only
            usageGate = new SandboxUsageGate(operationLog, clock, options.SandboxMonthlyAiLimit);
            // Options were already forced to mock above, so this builds the mock adapter unless a
            // test supplied its own provider.
            aiProvider ??= CreateAiProvider(options.Ai, aiKey);
        }
        else
        {
            var handler   = overrides.BackendHandler ?? CreateBackendHandler();
            // The HttpClient disposes the handler only when this method created it; a handler
            // passed in through overrides stays owned by the caller and is never disposed here.
            var http      = new BackendHttpClient(new HttpClient(handler, disposeHandler: overrides.BackendHandler is null), options, clock);
            backendSession = new BackendSession(http, secrets, store.Settings, clock);
            var api        = new BackendApi(http, backendSession);
            connectivity   = new ConnectivityService(new BackendConnectivityProbe(api));

            var registrar  = new DeviceRegistrar(api, backendSession, store.Settings, overrides.DeviceFingerprint ?? new WindowsMachineFingerprintSource(), AppInfo.Current.Version);

            entitlements = new BackendEntitlementProvider(api, backendSession, new EntitlementCache(store.Settings), connectivity, clock);
            usageGate    = new BackendUsageGate(api, backendSession, registrar, connectivity, store.Events, clock);
            // The backend proxy path builds its adapter directly, so it never reaches the
            // try/catch fallback. Only direct providers can become an UnavailableAiProvider.
            aiProvider ??= options.Ai.IsBackendProxy ? new BackendAiProvider(api, backendSession, registrar, connectivity, options.Ai) : CreateAiProvider(options.Ai, aiKey);

            meteringSync   = new MeteringSyncService(store, api, backendSession, registrar, connectivity);
            // Copies the session into a non-null local so the diagnostics lambda captures a value
            // that cannot be reassigned later in this method.
            var session    = backendSession;
            diagnoseBackend = ct => BackendDiagnostics.RunAsync(api, http, session, ct);
            // The package delegate wraps buildPackage instead of passing it directly, so each call
            // reads the variable at call time and picks up the diagnostics builder assigned at the
            // end of assembly. Passing buildPackage itself would freeze the empty-bytes
            // placeholder.
            backendAccount = new BackendAccountService(backendSession, api, entitlements, registrar, meteringSync, connectivity, store, ct => buildPackage(ct), clock);
            updates        = new UpdateService(api, paths, clock, store.Events, AppInfo.Current.Version);
        }

        // aiProvider is non-null here because both branches assign it with ??= when no override
        // was given. BaseDelay is fixed at 800 ms, while attempts and the per-attempt timeout come
        // from config; TimeoutSeconds = 30, for example, gives each attempt 30 seconds.
        var aiRunner = new AiTaskRunner(aiProvider!, new AiPolicy(), usageGate, operationLog, clock, new AiRunnerOptions
        {
            Retry = new RetryOptions
            {
                MaxAttempts = options.Ai.MaxAttempts,
                AttemptTimeout = TimeSpan.FromSeconds(options.Ai.TimeoutSeconds),
                BaseDelay = TimeSpan.FromMilliseconds(800),
            },
        });

        var diagnosticLog = store.Events;                              // bounded, redacted log
        // When no controller is supplied, a null implementation stands in, so the Service property
        // is never null.
        var serviceController = overrides.Service ?? new NullBackgroundServiceController();
        var helpLibrary = HelpLibrary.LoadEmbedded();
        var accounts  = new AccountService(store, mailAdapters, secrets, clock, diagnosticLog);
        var mailbox   = new MailboxService(store, mailAdapters, clock);
        var aiService = new AiWorkflowService(store, mailbox, aiRunner, entitlements, options, clock, diagnosticLog);

        // The diagnostic package can draw in the preview package right away, but a "check connectivity"
        // done before assembly completes — the late binding — answers with empty bytes rather than throwing.
        var diagnostics = new DiagnosticsService(store, mailAdapters, secrets, options, paths, entitlements, serviceController, diagnoseBackend, async ct => await aiKey(ct).ConfigureAwait(false), clock);
        // This must run after diagnostics exists. Any call to the package delegate before this
        // line gets an empty byte array from the placeholder.
        buildPackage = ct => diagnostics.BuildPackageAsync(null, ct);

        return new CoreServices
        {
            Options = options,
            Paths = paths,
            Clock = clock,
            Store = store,
            Secrets = secrets,
            MailAdapters = mailAdapters,
            Connectivity = connectivity,
            Entitlements = entitlements,
            UsageGate = usageGate,
            AiRunner = aiRunner,
            HelpLibrary = helpLibrary,
            ServiceController = serviceController,
            BackendAccount = backendAccount,
            MeteringSync = meteringSync,
            BackendSession = backendSession,
            Updates = updates,
            Accounts = accounts,
            Sync = new SyncService(store, mailAdapters, options, clock, diagnosticLog),
            Mailbox = mailbox,
            Ai = aiService,
            Drafts = new DraftService(store, mailAdapters, clock, diagnosticLog),
            Usage = new UsageService(store, entitlements, options, clock, connectivity),
            Privacy = new PrivacyService(store, secrets, clock, diagnosticLog),
            Diagnostics = diagnostics,
            Onboarding = new OnboardingService(store),
            Help = new HelpService(helpLibrary, aiService),
        };
    }

    private static SocketsHttpHandler CreateBackendHandler() => new SocketsHttpHandler
    {
        // Auto-follow would hide the bare 307 /v1/→/v1 the spec warns about, and would send the
        // Authorization header to any Location the server sends — so it stays off.
        AllowAutoRedirect = false,
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        ConnectTimeout = TimeSpan.FromSeconds(10),
        AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
    };

    private static IAiProviderAdapter CreateAiProvider(AiProviderOptions options, Func<CancellationToken, Task<string>> apiKey)
    {
        try
        {
            // Only a DomainException is turned into an unavailable adapter. Any other exception
            // still escapes and fails assembly.
            return AiProviderFactory.Create(options, apiKey: apiKey);
        }
        catch (DomainException ex)
        {
            // A missing key (or an unreachable proxy URL) is a user-visible state — diagnosis and the
            // AI screen say so — not a reason to refuse to start.
            return new UnavailableAiProvider(options, ex);
        }
    }
}
