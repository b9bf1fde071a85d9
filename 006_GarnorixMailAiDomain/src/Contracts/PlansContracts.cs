/*
 * Immutable response records that list subscription plans with their monthly AI operation and
 * device limits, and flag whether paid plans are enabled.
 */
namespace Garnorix.MailAi.Domain.Contracts;

public sealed record PlanInfo
{
    public required string Code { get; init; }
    public required string Name { get; init; }
    public required int MonthlyAiOperations { get; init; }
    public required int MaxDevices { get; init; }
}

public sealed record PlansResponse
{
    public required bool PaidPlansEnabled { get; init; }
    public IReadOnlyList<PlanInfo> Plans { get; init; } = [];
}
