namespace Garnorix.MailAi.Storage.Repositories;

using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Mail;
using Garnorix.MailAi.Domain.Serialization;

/// <summary>
/// SQLite persistence for <see cref="MailAccount"/> rows.
/// </summary>
public sealed class AccountRepository
{
    /// <summary>
    /// Source of connections; the repository holds no connection between calls, so each method
    /// stands alone.
    /// </summary>
    private readonly LocalDatabase _database;

    public AccountRepository(LocalDatabase database)
    {
        _database = database;
    }

    /// <summary>
    /// Column list shared by GetAsync and ListAsync so both read the same shape into Row; a column
    /// added here also needs a matching Row property.
    /// </summary>
    const string SelectColumns =
        "id, provider, display_name, email_address, auth_type, secret_ref, sync_enabled, provider_settings_json, created_at, updated_at";

    public async Task AddAsync(MailAccount account, CancellationToken cancellationToken = default)
    {
        // Validation runs before a connection is opened, so an invalid account fails without
        // touching the database.
        var valid = account.Validated();
        await using var connection = await _database.OpenAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await connection.ExecuteAsync(new CommandDefinition(
                @"INSERT INTO local_accounts (id, provider, display_name, email_address, auth_type, secret_ref, sync_enabled, provider_settings_json, created_at, updated_at)
VALUES (@Id, @Provider, @DisplayName, @EmailAddress, @AuthType, @SecretRef, @SyncEnabled, @SettingsJson, @CreatedAt, @UpdatedAt)",
                ToParameters(valid), cancellationToken: cancellationToken)).ConfigureAwait(false);
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
        {
            // Error code 19 is SQLite's constraint-violation code, so any constraint failure on
            // this insert, such as a duplicate key, surfaces as a CONFLICT DomainException with
            // the SqliteException kept as the inner exception.
            throw new DomainException(
                "CONFLICT", "This mailbox has already been added.", false, null, ex);
        }
    }

    /// <summary>
    /// Overwrites only the columns in the SET list for the row with this id; provider,
    /// email_address and created_at are left as first inserted, so changing them on the account has
    /// no effect here.
    /// </summary>
    public async Task UpdateAsync(MailAccount account, CancellationToken cancellationToken = default)
    {
        var valid = account.Validated();
        await using var connection = await _database.OpenAsync(cancellationToken).ConfigureAwait(false);
        var affected = await connection.ExecuteAsync(new CommandDefinition(
            @"UPDATE local_accounts
   SET display_name = @DisplayName, auth_type = @AuthType, secret_ref = @SecretRef, sync_enabled = @SyncEnabled,
       provider_settings_json = @SettingsJson, updated_at = @UpdatedAt
 WHERE id = @Id",
            ToParameters(valid), cancellationToken: cancellationToken)).ConfigureAwait(false);

        // Zero affected rows means no row has this id, so the call fails with NOT_FOUND instead of
        // silently doing nothing.
        if (affected == 0)
        {
            throw new DomainException("NOT_FOUND", "The mailbox does not exist.");
        }
    }

    public async Task<MailAccount?> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var connection = await _database.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Returns null when no row matches; QuerySingleOrDefault throws if more than one row
        // matches the id.
        var row = await connection.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(
            $"SELECT {SelectColumns} FROM local_accounts WHERE id = @Id", new { Id = SqliteMapping.Id(id) },
            cancellationToken: cancellationToken)).ConfigureAwait(false);
        return row?.ToDomain();
    }

    public async Task<IReadOnlyList<MailAccount>> ListAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await _database.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Rows come back ordered by the stored created_at value, as written by SqliteMapping.Time.
        var rows = await connection.QueryAsync<Row>(new CommandDefinition(
            $"SELECT {SelectColumns} FROM local_accounts ORDER BY created_at", cancellationToken: cancellationToken)).ConfigureAwait(false);
        return rows.Select(r => r.ToDomain()).ToList();
    }

    public async Task<int> CountAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await _database.OpenAsync(cancellationToken).ConfigureAwait(false);
        return await connection.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT COUNT(*) FROM local_accounts", cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    public async Task<bool> DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var connection = await _database.OpenAsync(cancellationToken).ConfigureAwait(false);
        var affected = await connection.ExecuteAsync(new CommandDefinition(
            "DELETE FROM local_accounts WHERE id = @Id", new { Id = SqliteMapping.Id(id) },
            cancellationToken: cancellationToken)).ConfigureAwait(false);
        // Returns false for an unknown id instead of throwing, unlike UpdateAsync.
        return affected > 0;
    }

    /// <summary>
    /// Builds the named parameters shared by AddAsync and UpdateAsync, so each property name must
    /// match an @ placeholder in their SQL. Enums become text codes, the bool becomes a number and
    /// times become text via SqliteMapping. A null Connection is stored as NULL rather than as
    /// serialized JSON.
    /// </summary>
    private static object ToParameters(MailAccount account) => new
    {
        Id = SqliteMapping.Id(account.Id),
        Provider = SqliteMapping.Code(account.Provider),
        account.DisplayName,
        account.EmailAddress,
        AuthType = SqliteMapping.Code(account.AuthType),
        account.SecretRef,
        SyncEnabled = SqliteMapping.Bool(account.SyncEnabled),
        SettingsJson = account.Connection is null
            ? null
            : JsonSerializer.Serialize(account.Connection, JsonDefaults.Options),
        CreatedAt = SqliteMapping.Time(account.CreatedAt),
        UpdatedAt = SqliteMapping.Time(account.UpdatedAt)
    };

    private sealed class Row
    {
        public string Id { get; set; } = string.Empty;
        public string Provider { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string EmailAddress { get; set; } = string.Empty;
        public string AuthType { get; set; } = string.Empty;
        public string? SecretRef { get; set; }
        public long SyncEnabled { get; set; }
        public string? ProviderSettingsJson { get; set; }
        public string CreatedAt { get; set; } = string.Empty;
        public string UpdatedAt { get; set; } = string.Empty;

        /// <summary>
        /// A NULL settings column yields a null Connection, matching how ToParameters writes it;
        /// any exception thrown by a parse or deserialize step propagates to GetAsync or ListAsync.
        /// </summary>
        public MailAccount ToDomain() => new()
        {
            Id = SqliteMapping.ParseId(Id),
            Provider = SqliteMapping.ParseCode<MailProviderKind>(Provider),
            DisplayName = DisplayName,
            EmailAddress = EmailAddress,
            AuthType = SqliteMapping.ParseCode<MailAuthType>(AuthType),
            SecretRef = SecretRef,
            SyncEnabled = SyncEnabled != 0,
            Connection = ProviderSettingsJson is null
                ? null
                : JsonSerializer.Deserialize<MailConnectionSettings>(ProviderSettingsJson, JsonDefaults.Options),
            CreatedAt = SqliteMapping.ParseTime(CreatedAt),
            UpdatedAt = SqliteMapping.ParseTime(UpdatedAt)
        };
    }
}
