using Garnorix.MailAi.Domain.Contracts;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Security;
using Garnorix.MailAi.Storage.Repositories;
using Garnorix.MailAi.Storage.Settings;

namespace Garnorix.MailAi.Application.Backend;

/// <summary>The signed-in account.</summary>
public sealed record BackendIdentity(Guid UserId, string Email);

/// <summary>Non-secret session state kept in settings; the tokens themselves live in the secret store.</summary>
internal sealed record BackendSessionState(Guid UserId, string Email, DateTimeOffset AccessTokenExpiresAt, DateTimeOffset RefreshTokenExpiresAt);

/// <summary>
/// The desktop's sign-in to the backend: register, sign in, refresh and sign out, and the
/// bearer token for every signed-in call.
/// </summary>
public sealed class BackendSession
{
    private const string AccessTokenKey = "garnorix/backend/access-token";
    private const string RefreshTokenKey = "garnorix/backend/refresh-token";

    private readonly BackendHttpClient _http;
    private readonly ISecretStore _secrets;
    private readonly SettingsRepository _settings;
    private readonly TimeProvider _clock;

    /// <summary>
    /// The refresh token is single-use, so two callers refreshing at once would make the server
    /// refuse the second; refreshes are serialised.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public BackendSession(BackendHttpClient http, ISecretStore secrets, SettingsRepository settings, TimeProvider clock)
    {
        _http = http;
        _secrets = secrets;
        _settings = settings;
        _clock = clock;
    }

    /// <summary>Creates the account and leaves it signed in.</summary>
    public Task<BackendIdentity> RegisterAsync(string email, string password, CancellationToken cancellationToken = default)
        => StartAsync("v1/auth/register", new RegisterRequest { Email = email, Password = password }, cancellationToken);

    public Task<BackendIdentity> SignInAsync(string email, string password, CancellationToken cancellationToken = default)
        => StartAsync("v1/auth/login", new LoginRequest { Email = email, Password = password }, cancellationToken);

    /// <summary>Ends the session on the server when it can be reached, and here in any case.</summary>
    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        var refresh = await _secrets.GetAsync(RefreshTokenKey, cancellationToken).ConfigureAwait(false);
        if (refresh is not null)
        {
            try
            {
                await _http.SendAsync(HttpMethod.Post, "v1/auth/logout", new RefreshRequest { RefreshToken = refresh },
                                      cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            catch (DomainException)
            {
                // Offline or refused: signing out locally must still work.
            }
        }

        await ClearAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Null while signed out or once the refresh token has expired.</summary>
    public async Task<BackendIdentity?> GetIdentityAsync(CancellationToken cancellationToken = default)
    {
        var state = await _settings.GetAsync<BackendSessionState>(SettingKeys.BackendSession, cancellationToken).ConfigureAwait(false);
        return state is null || state.RefreshTokenExpiresAt <= _clock.GetUtcNow() ? null : new BackendIdentity(state.UserId, state.Email);
    }

    /// <summary>The bearer token for a signed-in call, refreshed first when it is about to expire.</summary>
    public async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = await _settings.GetAsync<BackendSessionState>(SettingKeys.BackendSession, cancellationToken).ConfigureAwait(false);
            var access = await _secrets.GetAsync(AccessTokenKey, cancellationToken).ConfigureAwait(false);
            var refresh = await _secrets.GetAsync(RefreshTokenKey, cancellationToken).ConfigureAwait(false);
            if (state is null || refresh is null)
            {
                throw new DomainException("UNAUTHORIZED", "Sign in to your account to continue.");
            }

            if (access is not null && state.AccessTokenExpiresAt > _clock.GetUtcNow().AddSeconds(30))
            {
                return access;
            }

            try
            {
                var tokens = await _http.SendAsync<AuthTokensResponse>(HttpMethod.Post, "v1/auth/refresh",
                    new RefreshRequest { RefreshToken = refresh }, cancellationToken: cancellationToken).ConfigureAwait(false);
                await SaveAsync(tokens, cancellationToken).ConfigureAwait(false);
                return tokens.AccessToken;
            }
            catch (DomainException ex) when (ex.Code == "INVALID_REFRESH_TOKEN")
            {
                // A refused refresh token ends the session; the user signs in again.
                await ClearAsync(CancellationToken.None).ConfigureAwait(false);
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<BackendIdentity> StartAsync(string path, object request, CancellationToken cancellationToken)
    {
        var tokens = await _http.SendAsync<AuthTokensResponse>(HttpMethod.Post, path, request, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        await SaveAsync(tokens, cancellationToken).ConfigureAwait(false);
        return new BackendIdentity(tokens.UserId, tokens.Email);
    }

    private async Task SaveAsync(AuthTokensResponse tokens, CancellationToken cancellationToken)
    {
        await _secrets.SetAsync(AccessTokenKey, tokens.AccessToken, cancellationToken).ConfigureAwait(false);
        await _secrets.SetAsync(RefreshTokenKey, tokens.RefreshToken, cancellationToken).ConfigureAwait(false);
        await _settings.SetAsync(SettingKeys.BackendSession,
            new BackendSessionState(tokens.UserId, tokens.Email, tokens.AccessTokenExpiresAt, tokens.RefreshTokenExpiresAt),
            cancellationToken).ConfigureAwait(false);
    }

    private async Task ClearAsync(CancellationToken cancellationToken)
    {
        await _settings.DeleteAsync(SettingKeys.BackendSession, cancellationToken).ConfigureAwait(false);
        await _secrets.DeleteAsync(AccessTokenKey, cancellationToken).ConfigureAwait(false);
        await _secrets.DeleteAsync(RefreshTokenKey, cancellationToken).ConfigureAwait(false);
    }
}
