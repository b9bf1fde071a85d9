/*
 * Maps each IBackendApi method onto one HTTP call through BackendHttpClient, choosing method,
 * path, body and headers. Health, config and password-reset calls go out unsigned. Every other
 * call first asks BackendSession for an access token, which may refresh it or throw when signed
 * out. Only reserve, record-usage and AI completion pass an idempotency key through.
 */
using Garnorix.MailAi.Domain.Contracts;

namespace Garnorix.MailAi.Application.Backend;

/// <summary>
/// <see cref="IBackendApi"/> over HTTP, rooted at /v1. Signed-in calls carry the session's bearer
/// token; reservation, usage and AI calls carry the caller's key as the Idempotency-Key header.
/// </summary>
public sealed class BackendApi : IBackendApi
{
    /// <summary>
    /// Shared HTTP path that serialises bodies and turns failures into DomainException.
    /// </summary>
    private readonly BackendHttpClient _http;
    /// <summary>
    /// Source of the bearer token for signed calls.
    /// </summary>
    private readonly BackendSession _session;

    public BackendApi(BackendHttpClient http, BackendSession session)
    {
        _http = http;
        _session = session;
    }

    /// <summary>
    /// The ready flag picks between the readiness endpoint and the plain liveness endpoint; neither
    /// call is signed.
    /// </summary>
    public Task<HealthResponse> GetHealthAsync(bool ready, CancellationToken cancellationToken = default)
        => _http.SendAsync<HealthResponse>(HttpMethod.Get, ready ? "v1/health/ready" : "v1/health", cancellationToken: cancellationToken);

    public Task<AppConfigResponse> GetAppConfigAsync(CancellationToken cancellationToken = default)
        => _http.SendAsync<AppConfigResponse>(HttpMethod.Get, "v1/config", cancellationToken: cancellationToken);

    /// <summary>
    /// Signed GET with no body and no idempotency key.
    /// </summary>
    public Task<PlansResponse> GetPlansAsync(CancellationToken cancellationToken = default)
        => SignedAsync<PlansResponse>(HttpMethod.Get, "v1/plans", null, null, cancellationToken);

    public Task<DeviceDto> RegisterDeviceAsync(RegisterDeviceRequest request, CancellationToken cancellationToken = default)
        => SignedAsync<DeviceDto>(HttpMethod.Post, "v1/devices", request, null, cancellationToken);

    /// <summary>
    /// The device id goes into the path, and the heartbeat body is sent alongside it.
    /// </summary>
    public Task<DeviceDto> HeartbeatAsync(Guid deviceId, HeartbeatRequest request, CancellationToken cancellationToken = default)
        => SignedAsync<DeviceDto>(HttpMethod.Post, $"v1/devices/{deviceId}/heartbeat", request, null, cancellationToken);

    public Task<EntitlementResponse> GetEntitlementsAsync(CancellationToken cancellationToken = default)
        => SignedAsync<EntitlementResponse>(HttpMethod.Get, "v1/entitlements", null, null, cancellationToken);

    /// <summary>
    /// The caller's key becomes the Idempotency-Key header, so a repeated reservation carries the
    /// same key as the first one.
    /// </summary>
    public Task<UsageEventResponse> ReserveUsageAsync(string idempotencyKey, ReserveUsageRequest request, CancellationToken cancellationToken = default)
        => SignedAsync<UsageEventResponse>(HttpMethod.Post, "v1/usage/reserve", request, idempotencyKey, cancellationToken);

    public Task<UsageEventResponse> RecordUsageAsync(string idempotencyKey, RecordUsageRequest request, CancellationToken cancellationToken = default)
        => SignedAsync<UsageEventResponse>(HttpMethod.Post, "v1/usage", request, idempotencyKey, cancellationToken);

    /// <summary>
    /// The plan code alone is wrapped in a CheckoutRequest body.
    /// </summary>
    public Task<UrlResponse> CreateCheckoutAsync(string planCode, CancellationToken cancellationToken = default)
        => SignedAsync<UrlResponse>(HttpMethod.Post, "v1/billing/checkout", new CheckoutRequest { PlanCode = planCode }, null, cancellationToken);

    /// <summary>
    /// POST with no body, carrying only the bearer token.
    /// </summary>
    public Task<UrlResponse> CreatePortalAsync(CancellationToken cancellationToken = default)
        => SignedAsync<UrlResponse>(HttpMethod.Post, "v1/billing/portal", null, null, cancellationToken);

    public Task<TicketResponse> CreateTicketAsync(CreateTicketRequest request, CancellationToken cancellationToken = default)
        => SignedAsync<TicketResponse>(HttpMethod.Post, "v1/tickets", request, null, cancellationToken);

    /// <summary>
    /// No bearer token is attached, so no session is needed to call it.
    /// </summary>
    public Task RequestPasswordResetAsync(string email, CancellationToken cancellationToken = default)
        => _http.SendAsync(HttpMethod.Post, "v1/auth/password-reset", new PasswordResetRequest { Email = email }, cancellationToken: cancellationToken);

    public Task ConfirmPasswordResetAsync(PasswordResetConfirmRequest request, CancellationToken cancellationToken = default)
        => _http.SendAsync(HttpMethod.Post, "v1/auth/password-reset/confirm", request, cancellationToken: cancellationToken);

    /// <summary>
    /// Uses the untyped SendAsync, whose returned body text is discarded here. The token is awaited
    /// first, so a signed-out caller gets UNAUTHORIZED before any request is made.
    /// </summary>
    public async Task RequestEmailVerificationAsync(CancellationToken cancellationToken = default)
        => await _http.SendAsync(HttpMethod.Post, "v1/auth/verify-email", null,
            await _session.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false), cancellationToken: cancellationToken).ConfigureAwait(false);

    public async Task ConfirmEmailVerificationAsync(string code, CancellationToken cancellationToken = default)
        => await _http.SendAsync(HttpMethod.Post, "v1/auth/verify-email/confirm", new VerifyEmailConfirmRequest { Code = code },
            await _session.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false), cancellationToken: cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// The completion call passes the idempotency key through, like the usage calls.
    /// </summary>
    public Task<AiCompletionResponse> CompleteAiAsync(string idempotencyKey, AiCompletionRequest request, CancellationToken cancellationToken = default)
        => SignedAsync<AiCompletionResponse>(HttpMethod.Post, "v1/ai/complete", request, idempotencyKey, cancellationToken);

    /// <summary>
    /// Awaits the token before building the request, so a needed refresh happens first and a
    /// missing session fails before anything is sent.
    /// </summary>
    private async Task<T> SignedAsync<T>(HttpMethod method, string path, object? body, string? idempotencyKey, CancellationToken cancellationToken)
        => await _http.SendAsync<T>(method, path, body, await _session.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false),
                                    idempotencyKey, cancellationToken).ConfigureAwait(false);
}
