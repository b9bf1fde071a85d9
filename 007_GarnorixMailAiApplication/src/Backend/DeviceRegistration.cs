namespace Garnorix.MailAi.Application.Backend;

/// <summary>This install's device id, the account it was registered under, and its kept fingerprint.</summary>
public sealed record DeviceRegistration(Guid DeviceId, Guid UserId, string Fingerprint);
