/*
 * Reports a usage limit, the amount used and the amount remaining for one period, given by its
 * start and end.
 */
namespace Garnorix.MailAi.Domain.Contracts;

public sealed record UsageDto
{
    public required int Limit { get; init; }
    public required int Used { get; init; }
    public required int Remaining { get; init; }
    public required DateTimeOffset PeriodStart { get; init; }
    public required DateTimeOffset PeriodEnd { get; init; }
}
