/*
 * Manages the mailbox accounts kept in the local store and the passwords held for them in a
 * separate secret store, keeping the two consistent. For IMAP mailboxes the password is written
 * first and the connection tested before the account is saved, and failures roll the secret back.
 * Password updates follow the same pattern but restore the earlier secret instead of only deleting
 * it. A shared helper runs every add and update connection test and turns an authentication
 * failure on an OAuth-only host into a clearer error. Removal deletes the store record before the
 * secret, and the standalone connection check reports outcomes as a result rather than an
 * exception.
 */
using Garnorix.MailAi.Diagnostics;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Mail;
using Garnorix.MailAi.Domain.Security;
using Garnorix.MailAi.Domain.Validation;
using Garnorix.MailAi.Mail;
using Garnorix.MailAi.Storage;

namespace Garnorix.MailAi.Application.Services;

/// <summary>Adds, lists and removes mailboxes, and keeps their passwords in the protected secret store.</summary>
public sealed class AccountService
{
    /// <summary>
    /// Used by AddSandboxAccountAsync whenever the caller passes a null, empty or whitespace name
    /// or address.
    /// </summary>
    public const string SandboxDefaultName = "Skrzynka testowa";
    public const string SandboxDefaultAddress = "biuro@twoja-firma.example";

    private readonly LocalStore _store;
    private readonly IMailAdapterFactory _mail;
    private readonly ISecretStore _secrets;
    /// <summary>
    /// Supplies timestamps to MailAccount.Create, to record updates and to every diagnostic entry.
    /// </summary>
    private readonly TimeProvider _clock;
    private readonly IDiagnosticSink _diagnostics;

    public AccountService(LocalStore store, IMailAdapterFactory mail, ISecretStore secrets,
        TimeProvider clock, IDiagnosticSink diagnostics)
    {
        _store = store;
        _mail = mail;
        _secrets = secrets;
        _clock = clock;
        _diagnostics = diagnostics;
    }

    public Task<IReadOnlyList<MailAccount>> ListAsync(CancellationToken cancellationToken = default)
        => _store.Accounts.ListAsync(cancellationToken);

    public Task<MailAccount?> GetAsync(Guid id, CancellationToken cancellationToken = default)
        => _store.Accounts.GetAsync(id, cancellationToken);

    /// <summary>
    /// Adds the sandbox mailbox, using the default name and address when none are given.
    /// No connection test is made and no password is stored.
    /// </summary>
    public async Task<MailAccount> AddSandboxAccountAsync(
        string? displayName = null, string? emailAddress = null,
        CancellationToken cancellationToken = default)
    {
        // The sandbox account uses the mock provider with no authentication, so there is no secret
        // to store and nothing to undo.
        var account = MailAccount.Create(
            MailProviderKind.Mock,
            string.IsNullOrWhiteSpace(displayName) ? SandboxDefaultName : displayName,
            string.IsNullOrWhiteSpace(emailAddress) ? SandboxDefaultAddress : emailAddress,
            MailAuthType.None,
            _clock);

        await _store.Accounts.AddAsync(account, cancellationToken).ConfigureAwait(false);
        await _diagnostics.InfoAsync("mail", "ACCOUNT_ADDED", "A sandbox mailbox was added.", _clock, cancellationToken)
            .ConfigureAwait(false);
        return account;
    }

    /// <summary>
    /// Stores the password, tests the connection and only then registers the mailbox. On any failure
    /// the secret is deleted again, so a rejected login never leaves a credential behind.
    /// </summary>
    public async Task<MailAccount> AddImapAccountAsync(ImapAccountInput input,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        // A null, empty or longer-than-1000-character password is rejected here, before any secret
        // or account is created.
        if (string.IsNullOrEmpty(input.Password) || input.Password.Length > 1000)
        {
            throw DomainException.Validation(nameof(input.Password), "The password is required.");
        }

        var email = Guard.Email(input.EmailAddress, nameof(input.EmailAddress));
        var settings = new MailConnectionSettings
        {
            ImapHost = input.ImapHost?.Trim() ?? string.Empty,
            ImapPort = input.ImapPort,
            ImapSecurity = input.ImapSecurity,
            Username = string.IsNullOrWhiteSpace(input.Username) ? email : input.Username.Trim(),
            SmtpHost = string.IsNullOrWhiteSpace(input.SmtpHost) ? null : input.SmtpHost.Trim(),
            SmtpPort = input.SmtpPort,
            SmtpSecurity = input.SmtpSecurity
        };

        var account = MailAccount.Create(
            MailProviderKind.Imap, input.DisplayName, email, MailAuthType.ImapPassword, _clock, settings);

        // The secret is stored before the test, and the catch below deletes it when the test or
        // the store insert throws. On failure the account is never added.
        await _secrets.SetAsync(account.SecretRef!, input.Password, cancellationToken).ConfigureAwait(false);
        try
        {
            await TestConnectionExplainingOAuthAsync(account, settings.ImapHost, cancellationToken).ConfigureAwait(false);
            await _store.Accounts.AddAsync(account, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // CancellationToken.None lets the cleanup run even when the caller's token is what
            // caused the failure.
            await _secrets.DeleteAsync(account.SecretRef!, CancellationToken.None).ConfigureAwait(false);
            throw;
        }

        await _diagnostics.InfoAsync("mail", "ACCOUNT_ADDED", "An IMAP mailbox was added.", _clock, cancellationToken)
            .ConfigureAwait(false);
        return account;
    }

    /// <summary>
    /// A provider that only offers OAuth rejects the plain password login. When the login fails for
    /// such a host, the error is re-thrown as one that says so.
    /// </summary>
    private async Task TestConnectionExplainingOAuthAsync(MailAccount account, string? imapHost,
        CancellationToken cancellationToken)
    {
        // Only a DomainException with code PROVIDER_AUTH_FAILED on a host that MailProviderHints
        // flags is translated. Every other exception passes through unchanged.
        try
        {
            await _mail.CreateProvider(account).TestConnectionAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (DomainException failure)
              when (failure.Code == "PROVIDER_AUTH_FAILED" && MailProviderHints.RequiresOAuth(imapHost))
        {
            // The original exception is kept as the cause, so the provider's own error stays
            // available.
            throw new DomainException(
                "OAUTH_REQUIRED",
                "This mail provider accepts OAuth sign-in only, which the application does not support yet.",
                cause: failure);
        }
    }

    /// <summary>
    /// Replaces the password of an existing mailbox, keeping the old one if the new login is refused.
    /// </summary>
    public async Task UpdatePasswordAsync(Guid accountId, string password, CancellationToken cancellationToken = default)
    {
        var account = await _store.Accounts.GetAsync(accountId, cancellationToken).ConfigureAwait(false)
                      ?? throw new DomainException("NOT_FOUND", "The mailbox does not exist.");
        // This check runs before password validation, so a mailbox without a secret reference
        // reports that problem even when the password is also empty.
        if (account.SecretRef is null)
        {
            throw DomainException.Validation(nameof(accountId), "This mailbox does not use a password.");
        }

        if (string.IsNullOrEmpty(password) || password.Length > 1000)
        {
            throw DomainException.Validation(nameof(password), "The password is required.");
        }

        // The old secret is read before being overwritten so the catch block can put it back.
        var previous = await _secrets.GetAsync(account.SecretRef, cancellationToken).ConfigureAwait(false);
        await _secrets.SetAsync(account.SecretRef, password, cancellationToken).ConfigureAwait(false);
        try
        {
            // Only the secret changes here. The account record is not updated, whatever the test
            // result.
            await TestConnectionExplainingOAuthAsync(account, account.Connection?.ImapHost, cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // With no earlier secret, the rollback deletes the new one rather than leaving an
            // untested password in place. Otherwise the earlier value is rewritten.
            if (previous is null)
            {
                await _secrets.DeleteAsync(account.SecretRef, CancellationToken.None).ConfigureAwait(false);
            }
            else
            {
                await _secrets.SetAsync(account.SecretRef, previous, CancellationToken.None).ConfigureAwait(false);
            }

            throw;
        }
    }

    public async Task SetSyncEnabledAsync(Guid accountId, bool enabled, CancellationToken cancellationToken = default)
    {
        var account = await _store.Accounts.GetAsync(accountId, cancellationToken).ConfigureAwait(false)
                      ?? throw new DomainException("NOT_FOUND", "The mailbox does not exist.");
        // The with-expression copies the stored record, changing only the sync flag and the update
        // time before writing it back.
        await _store.Accounts.UpdateAsync(account with { SyncEnabled = enabled, UpdatedAt = _clock.GetUtcNow() }, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Removes the mailbox together with its secret.</summary>
    public async Task RemoveAsync(Guid accountId, CancellationToken cancellationToken = default)
    {
        var account = await _store.Accounts.GetAsync(accountId, cancellationToken).ConfigureAwait(false);
        // Removing an unknown id is a silent no-op, so repeated calls do not throw.
        if (account is null)
        {
            return;
        }

        // The store record is deleted before the secret, so an exception from the secret store
        // surfaces after the mailbox is already gone.
        await _store.Accounts.DeleteAsync(accountId, cancellationToken).ConfigureAwait(false);
        if (account.SecretRef is not null)
        {
            await _secrets.DeleteAsync(account.SecretRef, cancellationToken).ConfigureAwait(false);
        }

        await _diagnostics.InfoAsync("mail", "ACCOUNT_REMOVED", "A mailbox and its local data were removed.", _clock, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<CheckResult> TestConnectionAsync(Guid accountId, CancellationToken cancellationToken = default)
    {
        var account = await _store.Accounts.GetAsync(accountId, cancellationToken).ConfigureAwait(false)
                      ?? throw new DomainException("NOT_FOUND", "The mailbox does not exist.");

        // The elapsed time includes creating the provider as well as the connection test, and it
        // is reported for both success and failure.
        var watch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            await _mail.CreateProvider(account).TestConnectionAsync(cancellationToken).ConfigureAwait(false);
            // The check name is built from the provider kind, for example "mail:Imap" for an IMAP
            // account.
            return CheckResult.Ok($"mail:{account.Provider}", "connected", watch.ElapsedMilliseconds);
        }
        catch (DomainException failure)
        {
            return CheckResult.Failed($"mail:{account.Provider}", failure.Code, watch.ElapsedMilliseconds);
        }
    }
}
