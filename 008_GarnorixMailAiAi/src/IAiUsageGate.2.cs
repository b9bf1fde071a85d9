using Garnorix.MailAi.Domain;

namespace Garnorix.MailAi.Ai;

/// <summary>
/// Reserves AI usage before a provider call and records the completion afterwards.
/// </summary>
public interface IAiUsageGate
{
    /// <summary>
    /// Call before contacting the provider, since the reservation returned here must be passed back
    /// to CompleteAsync.
    /// </summary>
    Task<AiReservation> ReserveAsync(AiReservationRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Records actual usage against an earlier reservation.
    /// </summary>
    Task<bool> CompleteAsync(AiReservation reservation, AiCompletion completion, CancellationToken cancellationToken = default);
}
