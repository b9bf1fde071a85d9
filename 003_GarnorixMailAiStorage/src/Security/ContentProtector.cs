/*
 * Encrypts text for local storage with Windows DPAPI under the current user and turns it back into
 * text. Protect encodes the string as UTF-8, encrypts it with a fixed entropy value and prefixes
 * one version byte. Unprotect checks that byte, then decrypts the rest with the same entropy and
 * decodes UTF-8. CreateDefault throws PlatformNotSupportedException on any system other than
 * Windows.
 */
using System.Security.Cryptography;
using System.Text;
using Garnorix.MailAi.Domain.Errors;

namespace Garnorix.MailAi.Storage.Security;

/// <summary>
/// Windows DPAPI (current-user scope) protection for local content such as message bodies and
/// AI/draft snippets. Blobs carry a one-byte format version so tools can recognise them.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class DpapiContentProtector : IContentProtector
{
    private const byte FormatVersion = 1;

    /// <summary>
    /// Unprotect must pass the same bytes, so changing this value makes every earlier blob fail
    /// with PROTECTED_CONTENT.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Garnorix.MailAi.Content.v1");

    public byte[] Protect(string plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        var bytes = Encoding.UTF8.GetBytes(plaintext);
        try
        {
            var encrypted = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
            // The layout is [version byte][DPAPI output], so a 40-byte DPAPI result becomes a
            // 41-byte blob.
            var blob = new byte[encrypted.Length + 1];
            blob[0] = FormatVersion;
            Buffer.BlockCopy(encrypted, 0, blob, 1, encrypted.Length);
            return blob;
        }
        catch (CryptographicException ex)
        {
            throw new DomainException("STORAGE_FAILURE", "Content could not be encrypted for local storage.", cause: ex);
        }
        finally
        {
            // The UTF-8 copy of the plaintext is wiped whether encryption succeeded or failed.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    public string Unprotect(byte[] protectedData)
    {
        ArgumentNullException.ThrowIfNull(protectedData);
        // At least two bytes are needed: the version byte plus some ciphertext. A wrong first byte
        // is rejected before DPAPI is called.
        if (protectedData.Length < 2 || protectedData[0] != FormatVersion)
            throw new DomainException("PROTECTED_CONTENT", "Stored content has an unknown format.");

        try
        {
            // Strips the version byte, and the decrypted bytes are wiped after decoding.
            var decrypted = ProtectedData.Unprotect(protectedData.AsSpan(1).ToArray(), Entropy, DataProtectionScope.CurrentUser);
            try
            {
                return Encoding.UTF8.GetString(decrypted);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(decrypted);
            }
        }
        catch (CryptographicException ex)
        {
            throw new DomainException("PROTECTED_CONTENT", "Stored content could not be decrypted for this Windows user.", cause: ex);
        }
    }
}

public static class ContentProtector
{
    /// <summary>Default local protector for the current platform (DPAPI on Windows).</summary>
    public static IContentProtector CreateDefault()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Local content protection requires Windows (DPAPI).");

        return new DpapiContentProtector();
    }
}
