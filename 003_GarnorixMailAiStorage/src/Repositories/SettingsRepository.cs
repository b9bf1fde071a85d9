/*
 * Keeps JSON-serialized setting values under string keys in a settings table, opening a new
 * connection from LocalDatabase for each call. GetAsync reads the stored text and deserializes it,
 * reporting malformed JSON as STORAGE_FAILURE, while SetAsync checks the key and upserts the value
 * with a timestamp. The privacy and mailbox helpers pass values through Validated() on both read
 * and write, and privacy falls back to a default instance when nothing is stored.
 */
using Dapper;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Serialization;
using Garnorix.MailAi.Domain.Settings;
using System.Text.Json;

namespace Garnorix.MailAi.Storage.Repositories;

public sealed class SettingsRepository(LocalDatabase database, TimeProvider? clock = null)
{
    /// <summary>
    /// Supplies the updated_at timestamps written by SetAsync.
    /// </summary>
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;

    public async Task<T?> GetAsync<T>(
        string key,
        CancellationToken cancellationToken = default)
    {
        var raw = await GetRawAsync(key, cancellationToken).ConfigureAwait(false);
        // A missing key gives default(T), which for a value type such as int is 0 and cannot be
        // told apart from a stored 0; stored JSON "null" gives the same result.
        if (raw is null)
        {
            return default;
        }

        try
        {
            // The same options SetAsync serializes with, so a stored value reads back in the same
            // shape.
            return JsonSerializer.Deserialize<T>(raw, JsonDefaults.Options);
        }
        catch (JsonException exception)
        {
            throw new DomainException(
                "STORAGE_FAILURE",
                $"The stored setting '{key}' is corrupted.",
                cause: exception);
        }
    }

    public async Task SetAsync<T>(
        string key,
        T value,
        CancellationToken cancellationToken = default)
    {
        // Keys must be non-blank and at most 100 characters, so a 101-character key throws;
        // GetAsync and DeleteAsync do not check, and an invalid key there simply matches no row.
        if (string.IsNullOrWhiteSpace(key) || key.Length > 100)
        {
            throw DomainException.Validation(nameof(key), "The setting key is invalid.");
        }

        var json = JsonSerializer.Serialize(value, JsonDefaults.Options);
        await using var connection = await database.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Upsert keyed on key: a new key inserts a row, an existing one has value and updated_at
        // replaced; ON CONFLICT(key) needs a unique constraint on that column.
        await connection.ExecuteAsync(new CommandDefinition("""
            INSERT INTO settings (key, value, updated_at) VALUES (@Key, @Value, @At)
            ON CONFLICT(key) DO UPDATE SET value = excluded.value, updated_at = excluded.updated_at
            """,
            new { Key = key, Value = json, At = SqliteMapping.Time(_clock.GetUtcNow()) },
            cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    public async Task DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        await using var connection = await database.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Deleting a key with no row affects nothing and raises no error.
        await connection.ExecuteAsync(new CommandDefinition(
            "DELETE FROM settings WHERE key = @Key",
            new { Key = key },
            cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    public async Task<PrivacySettings> GetPrivacyAsync(CancellationToken cancellationToken = default)
    {
        var value = await GetAsync<PrivacySettings>("privacy", cancellationToken).ConfigureAwait(false);
        // With nothing stored, a default PrivacySettings is validated and returned, so callers
        // never get null.
        return (value ?? new PrivacySettings()).Validated();
    }

    public Task SetPrivacyAsync(
        PrivacySettings settings,
        CancellationToken cancellationToken = default)
        => SetAsync("privacy", settings.Validated(), cancellationToken);

    public async Task<MailboxSettings?> GetMailboxAsync(CancellationToken cancellationToken = default)
    {
        var value = await GetAsync<MailboxSettings>("mailbox", cancellationToken).ConfigureAwait(false);
        // Unlike privacy, a missing mailbox stays null.
        return value?.Validated();
    }

    public Task SetMailboxAsync(
        MailboxSettings settings,
        CancellationToken cancellationToken = default)
        => SetAsync("mailbox", settings.Validated(), cancellationToken);

    private async Task<string?> GetRawAsync(string key, CancellationToken cancellationToken)
    {
        await using var connection = await database.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Null when no row matches the key, which GetAsync turns into default(T).
        return await connection.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value FROM settings WHERE key = @Key",
            new { Key = key },
            cancellationToken: cancellationToken)).ConfigureAwait(false);
    }
}
