using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Garnorix.MailAi.Domain.Validation;

namespace Garnorix.MailAi.Domain.Contracts;

/// <summary>
/// Request to exchange a refresh token for a fresh access token.
/// </summary>
/// <param name="RefreshToken">The raw refresh token issued at login or a previous refresh. Never logged, exposed in URLs, or used as a storage key.</param>
public sealed record RefreshRequest
{
    /// <summary>
    /// Gets the raw refresh token to redeem for a fresh access token.
    /// </summary>
    public required string RefreshToken { get; init; }

    /// <summary>
    /// Validates refresh request fields and returns this instance.
    /// </summary>
    /// <returns>The validated refresh request.</returns>
    public RefreshRequest Validated()
    {
        // Only the check matters here: its result is discarded, so the token is kept exactly as
        // sent. Tokens that are blank or longer than 512 characters are not accepted.
        _ = Guard.NotBlank(RefreshToken, "refreshToken", 512);
        // Unlike the other requests, this returns the same instance rather than a normalised copy.
        return this;
    }
}

/// <summary>
/// Issued session. The access token is short-lived; the refresh token redeems for a new pair.
/// </summary>
/// <param name="AccessToken">The short-lived bearer token for authenticating API requests, returned in response bodies only.</param>
/// <param name="AccessTokenExpiresAt">The moment the access token stops being valid.</param>
/// <param name="RefreshToken">The single-use refresh token, returned raw only at issuance or rotation.</param>
/// <param name="RefreshTokenExpiresAt">The 30-day sliding expiration of the current refresh token.</param>
/// <param name="UserId">The resolved authenticated user's identifier.</param>
/// <param name="Email">The resolved authenticated user's email.</param>
public sealed record AuthTokensResponse
{
    /// <summary>
    /// Gets the short-lived bearer token for authenticating API requests, returned in response bodies only.
    /// </summary>
    public required string AccessToken { get; init; }

    /// <summary>
    /// Gets the moment the access token stops being valid.
    /// </summary>
    public required DateTimeOffset AccessTokenExpiresAt { get; init; }

    /// <summary>
    /// Gets the single-use refresh token, returned raw only at issuance or rotation.
    /// </summary>
    public required string RefreshToken { get; init; }

    /// <summary>
    /// Gets the 30-day sliding expiration of the current refresh token.
    /// </summary>
    public required DateTimeOffset RefreshTokenExpiresAt { get; init; }

    /// <summary>
    /// Gets the resolved authenticated user's identifier.
    /// </summary>
    public required Guid UserId { get; init; }

    /// <summary>
    /// Gets the resolved authenticated user's email.
    /// </summary>
    public required string Email { get; init; }
}


/// <summary>
/// Desktop instance registration payload.
/// </summary>
/// <param name="DeviceName">The device's OS machine name (e.g. <c>WORKSTATION-01</c>), used by the desktop Settings device list.</param>
/// <param name="DeviceFingerprintHash">SHA-256 hash (64-character hex string) of a desktop-minted random identifier persisted in the OS keychain.</param>
/// <param name="AppVersion">The desktop app version, for operator visibility in logs and future fleet statistics.</param>
/// <param name="OsVersion">The operating system version, for operator visibility.</param>
public sealed partial record RegisterDeviceRequest
{
    /// <summary>
    /// Gets the device's OS machine name (e.g. <c>WORKSTATION-01</c>), used by the desktop Settings device list.
    /// </summary>
    public required string DeviceName { get; init; }

    /// <summary>
    /// Gets the SHA-256 hash (64-character hex string) of a desktop-minted random identifier persisted in the OS keychain.
    /// </summary>
    public required string DeviceFingerprintHash { get; init; }

    /// <summary>
    /// Gets the desktop app version, for operator visibility in logs and future fleet statistics.
    /// </summary>
    public string? AppVersion { get; init; }

    /// <summary>
    /// Gets the operating system version, for operator visibility.
    /// </summary>
    public string? OsVersion { get; init; }

    /// <summary>
    /// Anchored at both ends, so only exactly 64 hex digits match, in either letter case. The 250
    /// ms timeout bounds matching time on long inputs.
    /// </summary>
    [GeneratedRegex("^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 250)]
    private static partial Regex HashPattern();

    /// <summary>
    /// Validates registration fields and returns a normalized copy.
    /// </summary>
    /// <returns>The validated registration request.</returns>
    public RegisterDeviceRequest Validated()
    {
        // The hash is checked against the pattern before the copy is built, so only a 64-digit hex
        // string reaches the lowercasing below. Lowercasing makes hashes that differ only in
        // letter case equal, e.g. "AB12…" and "ab12…" are both stored as "ab12…".
        string hash = Guard.Matches(DeviceFingerprintHash, "deviceFingerprintHash", HashPattern(), "a 64-character hexadecimal SHA-256 hash");

        // The `with` expression builds a copy, leaving this instance as received. Each field takes
        // the value returned by its Guard call, so callers must use the returned record to get the
        // normalised fields. Name is limited to 120 characters, app version to 50 and OS version
        // to 100.
        return this with
        {
            DeviceName = Guard.NotBlank(DeviceName, "deviceName", 120),
            DeviceFingerprintHash = hash.ToLowerInvariant(),
            AppVersion = Guard.OptionalText(AppVersion, "appVersion", 50),
            OsVersion = Guard.OptionalText(OsVersion, "osVersion", 100)
        };
    }
}

/// <summary>
/// Desktop heartbeat body; updates last-seen and the reported app version.
/// </summary>
/// <param name="AppVersion">The desktop app version, refreshed on each heartbeat for operator visibility.</param>
public sealed record HeartbeatRequest
{
    /// <summary>
    /// Gets the desktop app version, refreshed on each heartbeat for operator visibility.
    /// </summary>
    public string? AppVersion { get; init; }

    /// <summary>
    /// Validates heartbeat fields and returns a normalized copy.
    /// </summary>
    /// <returns>The validated heartbeat request.</returns>
    public HeartbeatRequest Validated()
        => this with { AppVersion = Guard.OptionalText(AppVersion, "appVersion", 50) };
}
