namespace Garnorix.MailAi.Storage.Security;

/// <summary>
/// Encrypts/decrypts locally persisted protected content (redacted email previews). The
/// production implementation is OS-backed: Windows DPAPI (<c>CurrentUser</c> scope), so
/// the encrypted blob is only readable by the same Windows user profile.
/// </summary>
/// <remarks>
/// Undecryptable content (different Windows user, corrupted protector state) surfaces as
/// <see cref="Garnorix.MailAi.Domain.Errors.DomainException"/> with code
/// <c>PROTECTED_CONTENT</c> — content is then treated as unavailable (its hash-based
/// identity still lets repositories match rows) rather than crashing the app.
/// </remarks>
public interface IContentProtector
{
    /// <summary>
    /// The returned blob is what gets persisted; it can be read back only through Unprotect.
    /// </summary>
    byte[] Protect(string plaintext);

    /// <summary>
    /// Undecryptable input surfaces as DomainException with code PROTECTED_CONTENT, and callers
    /// treat the content as unavailable.
    /// </summary>
    string Unprotect(byte[] protectedData);
}
