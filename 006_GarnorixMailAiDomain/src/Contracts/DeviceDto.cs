/*
 * Carries one device's id, name, status string, creation time and optional last-seen time.
 */
namespace Garnorix.MailAi.Domain.Contracts;

public sealed record DeviceDto
{
    public required Guid Id { get; init; }
    public required string DeviceName { get; init; }
    public required string Status { get; init; }
    public DateTimeOffset? LastSeenAt { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
}
