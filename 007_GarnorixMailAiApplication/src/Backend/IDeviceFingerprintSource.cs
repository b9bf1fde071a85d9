namespace Garnorix.MailAi.Application.Backend;

/// <summary>
/// Reads the per-machine identifier a device fingerprint is derived from.
/// </summary>
/// <remarks>
/// <para>An interface so the identifier can be supplied by a fake in tests.</para>
/// </remarks>
public interface IDeviceFingerprintSource
{
    /// <summary>
    /// The host's stable machine identifier, or <c>null</c> when it cannot be read.
    /// Raw - hashing happens in the application layer, as the backend's contract requires
    /// a hash and never the raw identifier off the machine.
    /// </summary>
    string? ReadMachineIdentifier();
}
