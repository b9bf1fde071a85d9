using System.Threading;
using Garnorix.MailAi.Application.Services;
using Garnorix.MailAi.Diagnostics;
using Garnorix.MailAi.Storage;

namespace Garnorix.MailAi.Application.Backend;

/// <summary>What the account window shows as one overview.</summary>
public sealed record AccountOverview
{
    /// <summary>Null in sandbox or while signed out.</summary>
    public BackendIdentity? Identity { get; init; }

    /// <summary>The last known entitlement, or null when there is none.</summary>
    public Domain.Limits.EntitlementSnapshot? Entitlement { get; init; }

    /// <summary>Plan availability from the server's configuration (can change any time).</summary>
    public bool PaidPlansEnabled { get; init; }

    /// <summary>
    /// Connectivity as seen at the time of the overview call, whether or not it refreshed.
    /// </summary>
    public bool Online { get; init; }

    /// <summary>Metering reports that are still waiting to be uploaded.</summary>
    public int PendingMeteringReports { get; init; }

    /// <summary>
    /// Whether this backend serves the Backend-AI mailbox endpoints.
    /// Reflects the server's current configuration; false when unreachable.
    /// </summary>
    public bool EmailFlowsEnabled { get; init; }
}

/// <summary>
/// The desktop's account surface: registration, sign-in and sign-out, the
/// password self-service flow, plan overview, checkout and portal links, and
/// support requests. The same calls back the UI and the visible commands.
///
/// <para>
/// <b>Sign-out removes session and identifier only</b> — the site key, the
/// update channel, and UI preferences stay.
/// </para>
/// </summary>
public sealed class BackendAccountService
{
    private readonly BackendSession _session;
    private readonly IBackendApi _api;
    private readonly Services.IEntitlementProvider _entitlements;
    private readonly DeviceRegistrar _devices;
    private readonly MeteringSyncService _metering;
    private readonly Services.ConnectivityService _connectivity;
    private readonly LocalStore _store;
    /// <summary>
    /// Invoked only when the user consents to attaching diagnostics.
    /// </summary>
    private readonly Func<CancellationToken, Task<byte[]>> _buildDiagnosticPackage;
    private readonly TimeProvider _clock;

    public BackendAccountService(BackendSession session, IBackendApi api,
                                 Services.IEntitlementProvider entitlements,
                                 DeviceRegistrar devices, MeteringSyncService metering,
                                 Services.ConnectivityService connectivity, LocalStore store,
                                 Func<CancellationToken, Task<byte[]>> buildDiagnosticPackage,
                                 TimeProvider clock)
    {
        _session = session;
        _api = api;
        _entitlements = entitlements;
        _devices = devices;
        _metering = metering;
        _connectivity = connectivity;
        _store = store;
        _buildDiagnosticPackage = buildDiagnosticPackage;
        _clock = clock;
    }

    /// <summary>Registers, then a device check, an entitlement refresh and a first sync.</summary>
    public async Task<BackendIdentity> RegisterAsync(string email, string password,
                                                     CancellationToken cancellationToken = default)
    {
        var identity = await _session.RegisterAsync(email, password, cancellationToken).ConfigureAwait(false);
        // The identity is returned even when the follow-up steps fail, except for a device-limit
        // error, which AfterSignInAsync rethrows.
        await AfterSignInAsync(cancellationToken).ConfigureAwait(false);
        return identity;
    }

    public async Task<BackendIdentity> SignInAsync(string email, string password,
                                                   CancellationToken cancellationToken = default)
    {
        var identity = await _session.SignInAsync(email, password, cancellationToken).ConfigureAwait(false);
        await AfterSignInAsync(cancellationToken).ConfigureAwait(false);
        return identity;
    }

    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        // The session ends before the event is written, so a failure while logging still leaves
        // the user signed out.
        await _session.SignOutAsync(cancellationToken).ConfigureAwait(false);
        await _store.Events.InfoAsync("backend", "SIGNED_OUT", "The user signed out.", _clock, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// What the account window shows: identity, the last known entitlement, and
    /// the pending upload backlog. Safe while signed out (<see cref="AccountOverview.Identity"/> is null).
    /// </summary>
    public async Task<AccountOverview> GetOverviewAsync(bool refresh, CancellationToken cancellationToken = default)
    {
        var identity = await _session.GetIdentityAsync(cancellationToken).ConfigureAwait(false);
        Domain.Limits.EntitlementSnapshot? entitlement = null;
        // Both flags stay false unless this call refreshes and the config request succeeds. A
        // cached overview never shows paid plans or e-mail flows.
        var paidPlans = false;
        var emailFlows = false;
        // Signed out means no entitlement lookup, so Entitlement stays null.
        if (identity is not null)
        {
            try
            {
                entitlement = refresh
                    ? await _entitlements.RefreshAsync(cancellationToken).ConfigureAwait(false)
                    : await _entitlements.GetCachedAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Domain.Errors.DomainException)
            {
                // A failed refresh still shows the last known figures.
                entitlement = await _entitlements.GetCachedAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        if (refresh)
        {
            try
            {
                var config = await _api.GetAppConfigAsync(cancellationToken).ConfigureAwait(false);
                paidPlans = config.PaidPlansEnabled;
                emailFlows = config.EmailFlowsEnabled;
            }
            catch (Domain.Errors.DomainException)
            {
                // unknown — the paid plans stay hidden for now
            }
        }

        // The 1000 passed here bounds the listing, so a larger backlog shows as 1000. It is
        // counted whether or not anyone is signed in.
        var pending = await _store.Operations.ListUnmeteredAsync(1000, cancellationToken).ConfigureAwait(false);
        return new AccountOverview
        {
            Identity = identity,
            Entitlement = entitlement,
            PaidPlansEnabled = paidPlans,
            EmailFlowsEnabled = emailFlows,
            Online = _connectivity.IsOnline,
            PendingMeteringReports = pending.Count
        };
    }

    /// <summary>
    /// Whether the backend serves the Backend-AI mailbox endpoints,
    /// from the server's current configuration flag — window gating reads this.
    /// </summary>
    public async Task<bool> EmailFlowsAvailableAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var config = await _api.GetAppConfigAsync(cancellationToken).ConfigureAwait(false);
            return config.EmailFlowsEnabled;
        }
        catch (Domain.Errors.DomainException)
        {
            // An unreachable or failing backend reads as disabled, so the gated windows stay
            // closed.
            return false;
        }
    }

    public Task RequestPasswordResetAsync(string email, CancellationToken cancellationToken = default)
        => _api.RequestPasswordResetAsync(email, cancellationToken);

    public async Task ConfirmPasswordResetAsync(string email, string code, string newPassword,
                                                CancellationToken cancellationToken = default)
    {
        await _api.ConfirmPasswordResetAsync(new Domain.Contracts.PasswordResetConfirmRequest
        {
            Email = email,
            Code = code,
            NewPassword = newPassword
        }, cancellationToken).ConfigureAwait(false);
        // Written only after the server accepts the code. A rejected code throws first, and
        // nothing is logged.
        await _store.Events.InfoAsync("backend", "PASSWORD_RESET", "The password of the account was reset with an e-mail code.",
                                      _clock, cancellationToken).ConfigureAwait(false);
    }

    public Task RequestEmailVerificationAsync(CancellationToken cancellationToken = default)
        => _api.RequestEmailVerificationAsync(cancellationToken);

    public async Task ConfirmEmailVerificationAsync(string code, CancellationToken cancellationToken = default)
    {
        await _api.ConfirmEmailVerificationAsync(code, cancellationToken).ConfigureAwait(false);
        // Refreshed at once so that the cached entitlement is not from before the verification. It
        // is not caught, so a failure here reaches the caller even though the verification itself
        // went through.
        await _entitlements.RefreshAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task<Domain.Contracts.PlansResponse> GetPlansAsync(CancellationToken cancellationToken = default)
        => _api.GetPlansAsync(cancellationToken);

    /// <summary>
    /// The returned link passes through RequireHttps before it reaches the caller.
    /// </summary>
    public async Task<Uri> GetCheckoutUrlAsync(string planCode, CancellationToken cancellationToken = default)
        => RequireHttps((await _api.CreateCheckoutAsync(planCode, cancellationToken).ConfigureAwait(false)).Url);

    public async Task<Uri> GetPortalUrlAsync(CancellationToken cancellationToken = default)
        => RequireHttps((await _api.CreatePortalAsync(cancellationToken).ConfigureAwait(false)).Url);

    /// <summary>
    /// Sends a support request. A recent diagnostic package is attached only
    /// with the explicit consent the caller passes.
    /// </summary>
    public async Task<Domain.Contracts.TicketResponse> SubmitSupportTicketAsync(
        string subject, string description, bool attachDiagnostics,
        CancellationToken cancellationToken = default)
    {
        string? package = null;
        if (attachDiagnostics)
        {
            // Built only with consent, and Base64-encoded to travel as a string field of the
            // request.
            var bytes = await _buildDiagnosticPackage(cancellationToken).ConfigureAwait(false);
            package = Convert.ToBase64String(bytes);
        }

        var ticket = await _api.CreateTicketAsync(new Domain.Contracts.CreateTicketRequest
        {
            Subject = subject,
            Description = description,
            DiagnosticPackageConsent = attachDiagnostics,
            DiagnosticPackageBase64 = package
        }, cancellationToken).ConfigureAwait(false);
        // The event records only whether diagnostics went along, never the subject or description.
        await _store.Events.InfoAsync("support", "TICKET_CREATED",
            $"A support request was sent (diagnostic package attached: {attachDiagnostics}).", _clock, cancellationToken)
            .ConfigureAwait(false);
        return ticket;
    }

    private async Task AfterSignInAsync(CancellationToken cancellationToken)
    {
        // Logged before the follow-up steps so that the sign-in is recorded even when they fail.
        await _store.Events.InfoAsync("backend", "SIGNED_IN", "The user signed in.", _clock, cancellationToken)
            .ConfigureAwait(false);
        try
        {
            // Device check first, then entitlement, then a metering sync with 100 passed as its
            // bound. The first failure skips the steps after it.
            await _devices.EnsureAsync(cancellationToken).ConfigureAwait(false);
            await _entitlements.RefreshAsync(cancellationToken).ConfigureAwait(false);
            await _metering.SyncAsync(100, cancellationToken).ConfigureAwait(false);
        }
        catch (Domain.Errors.DomainException ex) when (ex.Code == "DEVICE_LIMIT_EXCEEDED")
        {
            // A device-limit error reaches the caller of sign-in or registration. Nothing here
            // signs the session back out.
            throw;
        }
        catch (Domain.Errors.DomainException)
        {
            // sign-in succeeded; the rest retries at the next refresh
        }
    }

    /// <summary>Handed-out links must be absolute HTTPS URLs.</summary>
    private static Uri RequireHttps(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo))
        {
            throw new Domain.Errors.DomainException("PROVIDER_MALFORMED_RESPONSE",
                "The server returned a link that cannot be opened safely.");
        }
        return uri;
    }
}
