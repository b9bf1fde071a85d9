using Garnorix.MailAi.Domain.Contracts;

namespace Garnorix.MailAi.Application.Backend;

/// <summary>
/// The backend's application API, expressed in the application's own language.
///
/// <para>
/// Deliberately shaped like the endpoints rather than like a generic HTTP client: the
/// orchestration layer wants "record one usage event", never a path string. There is
/// intentionally no method here that moves mail through the backend.
/// </para>
///
/// <para>
/// AI is the ONE exception: the backend performs the provider CALL on the user's behalf and
/// returns the completion for one message.
/// </para>
/// </summary>
public interface IBackendApi
{
    /// <summary>Liveness by default; readiness when <paramref name="ready"/> is true.</summary>
    Task<HealthResponse> GetHealthAsync(bool ready, CancellationToken cancellationToken = default);

    /// <summary>
    /// Application configuration served by the backend.
    /// </summary>
    Task<AppConfigResponse> GetAppConfigAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Plans available to the account.
    /// </summary>
    Task<PlansResponse> GetPlansAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Registers this installation. <paramref name="request"/> carries a SHA-256 HASH of the
    /// machine identifier - the raw value never leaves the machine - and a display name.
    /// </summary>
    Task<DeviceDto> RegisterDeviceAsync(RegisterDeviceRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Periodic check-in for an already registered device id.
    /// </summary>
    Task<DeviceDto> HeartbeatAsync(Guid deviceId, HeartbeatRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// The account's current entitlements, unlike IEntitlementProvider which can also answer from a
    /// cache.
    /// </summary>
    Task<EntitlementResponse> GetEntitlementsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The key given here must be reused by RecordUsageAsync for the same work, so the server can
    /// match the report to the reservation.
    /// </summary>
    Task<UsageEventResponse> ReserveUsageAsync(string idempotencyKey, ReserveUsageRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Replays with the same key must not be counted twice; BackendUsageGate depends on that to
    /// retry freely.
    /// </summary>
    Task<UsageEventResponse> RecordUsageAsync(string idempotencyKey, RecordUsageRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a URL to open for buying the given plan.
    /// </summary>
    Task<UrlResponse> CreateCheckoutAsync(string planCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a URL to the account's billing portal.
    /// </summary>
    Task<UrlResponse> CreatePortalAsync(CancellationToken cancellationToken = default);

    Task<TicketResponse> CreateTicketAsync(CreateTicketRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes an email address rather than the signed-in account, so it can be used while signed
    /// out.
    /// </summary>
    Task RequestPasswordResetAsync(string email, CancellationToken cancellationToken = default);

    Task ConfirmPasswordResetAsync(PasswordResetConfirmRequest request, CancellationToken cancellationToken = default);

    /// <summary>Sends the 6-digit code to the signed-in account's own address.</summary>
    Task RequestEmailVerificationAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the code sent by RequestEmailVerificationAsync.
    /// </summary>
    Task ConfirmEmailVerificationAsync(string code, CancellationToken cancellationToken = default);

    /// <summary>
    /// Asks the backend to perform one AI call on the user's behalf and return the completion.
    /// </summary>
    Task<AiCompletionResponse> CompleteAiAsync(string idempotencyKey, AiCompletionRequest request, CancellationToken cancellationToken = default);
}
