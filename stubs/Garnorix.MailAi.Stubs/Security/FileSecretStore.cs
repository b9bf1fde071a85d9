// Stand-in for the Windows Credential Manager (WindowsCredentialSecretStore), which exists only on Windows.
// Keeps secrets for real, as JSON in <directory>/secrets.json (plain text: for test runs only).
using System.Text.Json;
using Garnorix.MailAi.Domain.Security;

namespace Garnorix.MailAi.Stubs;

public sealed class FileSecretStore(string directory) : ISecretStore
{
    private readonly string _path = Path.Combine(directory, "secrets.json");
    private readonly object _gate = new();

    public Task SetAsync(string key, string secret, CancellationToken cancellationToken = default)
    {
        SecretKeys.Validate(key);
        ArgumentNullException.ThrowIfNull(secret);
        Update(secrets => secrets[key] = secret);
        return Task.CompletedTask;
    }

    public Task<string?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        SecretKeys.Validate(key);
        lock (_gate)
            return Task.FromResult(Read().GetValueOrDefault(key));
    }

    public Task DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        SecretKeys.Validate(key);
        Update(secrets => secrets.Remove(key));
        return Task.CompletedTask;
    }

    private Dictionary<string, string> Read() =>
        File.Exists(_path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path))! : [];

    private void Update(Action<Dictionary<string, string>> change)
    {
        lock (_gate)
        {
            var secrets = Read();
            change(secrets);
            Directory.CreateDirectory(directory);
            File.WriteAllText(_path, JsonSerializer.Serialize(secrets));
        }
    }
}
