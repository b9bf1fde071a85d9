// Stand-in for DPAPI (DpapiContentProtector), which exists only on Windows.
// Encrypts for real with AES-256-GCM; the key is made on first use and kept in the file it is given.
using System.Security.Cryptography;
using System.Text;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Storage.Security;

namespace Garnorix.MailAi.Stubs;

public sealed class AesContentProtector : IContentProtector
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private readonly byte[] _key;

    public AesContentProtector(string keyFile)
    {
        if (!File.Exists(keyFile))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(keyFile))!);
            File.WriteAllBytes(keyFile, RandomNumberGenerator.GetBytes(32));
        }

        _key = File.ReadAllBytes(keyFile);
    }

    /// <summary>Layout: nonce, tag, ciphertext.</summary>
    public byte[] Protect(string plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        var plain = Encoding.UTF8.GetBytes(plaintext);
        var blob = new byte[NonceSize + TagSize + plain.Length];
        RandomNumberGenerator.Fill(blob.AsSpan(0, NonceSize));
        using var aes = new AesGcm(_key, TagSize);
        aes.Encrypt(blob.AsSpan(0, NonceSize), plain, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize));
        return blob;
    }

    public string Unprotect(byte[] protectedData)
    {
        ArgumentNullException.ThrowIfNull(protectedData);
        if (protectedData.Length < NonceSize + TagSize)
            throw new DomainException("PROTECTED_CONTENT", "Stored content has an unknown format.");

        var plain = new byte[protectedData.Length - NonceSize - TagSize];
        try
        {
            using var aes = new AesGcm(_key, TagSize);
            aes.Decrypt(protectedData.AsSpan(0, NonceSize), protectedData.AsSpan(NonceSize + TagSize), protectedData.AsSpan(NonceSize, TagSize), plain);
        }
        catch (CryptographicException ex)
        {
            throw new DomainException("PROTECTED_CONTENT", "Stored content could not be decrypted with this key.", cause: ex);
        }

        return Encoding.UTF8.GetString(plain);
    }
}
