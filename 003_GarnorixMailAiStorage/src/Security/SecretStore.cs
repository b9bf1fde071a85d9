/*
 * Stores, reads and deletes string secrets as generic Windows credentials through advapi32
 * P/Invoke. Each key is validated and prefixed with the target prefix before it reaches
 * CredWriteW, CredReadW or CredDeleteW, so stores with different scopes address separate
 * credential names. Secrets travel as UTF-8 bytes, are checked against the blob cap, and are
 * cleared from managed arrays after use. ScopeFor derives the scope from an AppPaths root, and
 * CreateDefault builds the store on Windows only.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Security;

namespace Garnorix.MailAi.Storage.Security;

/// <summary>
/// Windows Credential Manager backed <see cref="ISecretStore"/> (generic credentials, user scope,
/// persisted at LOCAL_MACHINE). Individual secrets keep plaintext out of the logs and database.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsCredentialSecretStore : ISecretStore
{
    private const uint CredTypeGeneric = 0x1;
    private const uint CredPersistLocalMachine = 0x2;
    private const int ErrorNotFound = 1168; // ERROR_NOT_FOUND

    // Windows caps generic credential blobs at 2560 bytes.
    private const int MaxBlobBytes = 2560;

    private const string BasePrefix = "GarnorixMailAi:";

    /// <summary>
    /// This is either "GarnorixMailAi:" or "GarnorixMailAi:&lt;scope&gt;:". With scope "abc", the
    /// key "token" becomes the target "GarnorixMailAi:abc:token".
    /// </summary>
    private readonly string _targetPrefix;

    public WindowsCredentialSecretStore(string? scope = null)
    {
        // Per-install scope (e.g. the data-root hash for custom roots) avoids cross-install key collisions.
        _targetPrefix = string.IsNullOrEmpty(scope) ? BasePrefix : $"{BasePrefix}{scope}:";
    }

    public Task SetAsync(string key, string secret, CancellationToken cancellationToken = default)
    {
        SecretKeys.Validate(key);
        ArgumentNullException.ThrowIfNull(secret);

        var blob = Encoding.UTF8.GetBytes(secret);
        // The limit is on UTF-8 bytes, not characters: 1,000 characters of three bytes each make
        // 3,000 bytes and are rejected.
        if (blob.Length > MaxBlobBytes)
            throw DomainException.Validation("secret", $"The secret exceeds the {MaxBlobBytes}-byte Credential Manager limit.");

        // Pinning keeps the array at a fixed address while CredWrite reads it through the raw
        // pointer. The handle is freed in finally so the array never stays pinned.
        var pinned = GCHandle.Alloc(blob, GCHandleType.Pinned);
        try
        {
            var credential = new NativeCredential
            {
                Type = CredTypeGeneric,
                TargetName = _targetPrefix + key,
                CredentialBlobSize = (uint)blob.Length,
                CredentialBlob = pinned.AddrOfPinnedObject(),
                Persist = CredPersistLocalMachine,
                UserName = "GarnorixMailAi",
            };

            // SetLastError on the import makes the Win32 code available to GetLastWin32Error right
            // after the call. Writing an existing target and type replaces that credential.
            if (!CredWrite(ref credential, 0))
                throw new DomainException("STORAGE_FAILURE", "The secret could not be saved to Windows Credential Manager.", cause: new Win32Exception(Marshal.GetLastWin32Error()));
        }
        finally
        {
            pinned.Free();
            // Wipes the UTF-8 copy of the secret once the native call is done with it, on success
            // and failure alike.
            Array.Clear(blob);
        }

        return Task.CompletedTask;
    }

    public Task<string?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        SecretKeys.Validate(key);

        if (!CredRead(_targetPrefix + key, CredTypeGeneric, 0, out var pointer))
        {
            var error = Marshal.GetLastWin32Error();
            // A missing credential is a normal outcome and yields null; any other error becomes
            // STORAGE_FAILURE.
            if (error == ErrorNotFound)
                return Task.FromResult<string?>(null);

            throw new DomainException("STORAGE_FAILURE", "The secret could not be read from Windows Credential Manager.", cause: new Win32Exception(error));
        }

        try
        {
            // The structure is copied out of memory owned by Windows. That memory is released by
            // CredFree in the outer finally on every path after a successful read.
            var credential = Marshal.PtrToStructure<NativeCredential>(pointer);
            // A stored empty secret comes back as an empty string, distinct from null for a
            // missing credential.
            if (credential.CredentialBlobSize == 0 || credential.CredentialBlob == IntPtr.Zero)
                return Task.FromResult<string?>(string.Empty);

            // The native blob is copied into a managed array for decoding, and that copy is
            // cleared afterwards.
            var blob = new byte[(int)credential.CredentialBlobSize];
            Marshal.Copy(credential.CredentialBlob, blob, 0, blob.Length);
            try
            {
                return Task.FromResult<string?>(Encoding.UTF8.GetString(blob));
            }
            finally
            {
                Array.Clear(blob);
            }
        }
        finally
        {
            CredFree(pointer);
        }
    }

    public Task DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        SecretKeys.Validate(key);

        if (!CredDelete(_targetPrefix + key, CredTypeGeneric, 0))
        {
            var error = Marshal.GetLastWin32Error();
            // Deleting a key that doesn't exist succeeds quietly, so DeleteAsync can be repeated.
            if (error != ErrorNotFound)
                throw new DomainException("STORAGE_FAILURE", "The secret could not be deleted from Windows Credential Manager.", cause: new Win32Exception(error));
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Field order and types mirror the Win32 CREDENTIALW layout; moving or dropping a field would
    /// misalign every later field exchanged with the API.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NativeCredential
    {
        public uint Flags;
        public uint Type;
        public string? TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern bool CredWrite(ref NativeCredential credential, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern bool CredRead(string target, uint type, uint reservedFlag, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredFree")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern void CredFree(IntPtr buffer);
}

public static class SecretStore
{
    /// <summary>
    /// Default secret store for the current platform. The credential scope is derived from the data
    /// root and null for the installed default; custom roots get their own scope so they can never
    /// read or overwrite the installed app's secrets.
    /// </summary>
    public static ISecretStore CreateDefault(string? scope = null)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("The default secret store requires Windows Credential Manager.");

        return new WindowsCredentialSecretStore(scope);
    }

    public static string? ScopeFor(AppPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // The installed default root gets no scope and so keeps the bare prefix.
        var defaultRoot = AppPaths.InstalledDefault().Root;
        if (string.Equals(paths.Root, defaultRoot, StringComparison.OrdinalIgnoreCase))
            return null;

        // Hashes the upper-cased full root with SHA-256 and keeps the first 12 hex characters (48
        // bits), lower-cased. The same root in any letter case gives the same scope, matching the
        // case-insensitive comparison above.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(paths.Root.ToUpperInvariant())))[..12].ToLowerInvariant();
    }
}
