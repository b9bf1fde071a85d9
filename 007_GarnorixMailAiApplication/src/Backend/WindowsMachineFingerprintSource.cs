using System.Security;

using Microsoft.Win32;

namespace Garnorix.MailAi.Application.Backend;

/// <summary>
/// Windows <c>MachineGuid</c> - the one place allowed to touch the registry for this.
///
/// <para>
/// A class behind <see cref="IDeviceFingerprintSource"/> so the fingerprint can be faked in
/// a test without patching the machine.
/// </para>
/// </summary>
public sealed class WindowsMachineFingerprintSource : IDeviceFingerprintSource
{
    public string? ReadMachineIdentifier()
    {
        // Off Windows there is no registry value to read; null makes the caller fall back to a
        // random installation id.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", writable: false);

            // The value is returned raw; a missing key or a non-string value yields null rather
            // than an error.
            return key?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            // Only access and I/O failures are swallowed; any other exception still propagates.
            return null;
        }
    }
}
