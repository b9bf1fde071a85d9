namespace Garnorix.MailAi.Domain.Security;

/// <summary>Holds secrets (mailbox passwords, keys) outside the database; Get gives null for an unknown key.</summary>
public interface ISecretStore
{
    Task SetAsync(string key, string secret, CancellationToken cancellationToken = default);
    Task<string?> GetAsync(string key, CancellationToken cancellationToken = default);
    Task DeleteAsync(string key, CancellationToken cancellationToken = default);
}
