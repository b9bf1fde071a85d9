/*
 * Declares a two-step contract: ReserveAsync turns a request into an AiReservation, which is later
 * handed back with an AiCompletion to CompleteAsync.
 */
namespace Garnorix.MailAi.Ai;

/// <summary>
/// Admission control for AI operations.
/// </summary>
public interface IAiUsageGate
{
    Task<AiReservation> ReserveAsync(AiReservationRequest request, CancellationToken cancellationToken = default);

    Task<bool> CompleteAsync(
        AiReservation reservation,
        AiCompletion completion,
        CancellationToken cancellationToken = default);
}
