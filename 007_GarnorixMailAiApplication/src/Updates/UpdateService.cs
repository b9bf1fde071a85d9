/*
 * Checks the backend for a newer client, downloads the offered installer and starts it only after
 * its SHA-256 digest matches the published one. CheckAsync turns the backend configuration into an
 * UpdateInfo whose digest and URL have already been screened by IsSha256 and IsAcceptableUrl.
 * DownloadAsync takes that UpdateInfo, streams the body into a ".partial" file while hashing it,
 * and renames it to its final name only when the digests match. LaunchInstaller hashes the file on
 * disk again before starting it, so it should be passed the path DownloadAsync returned.
 */
using System.Net.Http;
using System.Security.Cryptography;
using Garnorix.MailAi.Application.Backend;
using Garnorix.MailAi.Diagnostics;
using Garnorix.MailAi.Domain.Contracts;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Storage;

namespace Garnorix.MailAi.Application.Updates;

/// <summary>
/// Find, download and verify application updates.
///
/// The package is downloaded atomically, hashed while streaming, and the
/// resulting file is only kept when its SHA-256 digest matches the value
/// published by the backend. A changed package is deleted and reported —
/// the application never installs anything that failed verification.
///
/// No domain mutation happens from a check: the server decides minimum
/// client version and download URL, the desktop only compares versions.
/// </summary>
public sealed class UpdateService
{
    /// <summary>Hard cap for a downloaded package.</summary>
    public const long MaxPackageBytes = 400L * 1024 * 1024;

    private readonly HttpClient _http;
    private readonly IBackendApi _api;
    private readonly AppPaths _paths;
    private readonly TimeProvider _clock;
    private readonly IDiagnosticSink _diagnostics;
    private readonly AppVersion _currentVersion;

    public UpdateService(
        IBackendApi api,
        AppPaths paths,
        TimeProvider clock,
        IDiagnosticSink diagnostics,
        string currentVersion,
        HttpClient? downloader = null)
    {
        _api = api;
        _paths = paths;
        _clock = clock;
        _diagnostics = diagnostics;
        // A version string that cannot be parsed becomes 0.0.0, so any parseable published
        // minimum, such as 1.0.0, makes the state Required.
        _currentVersion = AppVersion.TryParse(currentVersion, out var parsedCurrent) ? parsedCurrent : AppVersion.Parse("0.0.0");
        // Redirects are not followed, so a 3xx answer fails the success check in DownloadAsync and
        // is reported as ProviderUnavailable.
        _http = downloader ?? new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(15),
        })
        {
            Timeout = TimeSpan.FromMinutes(20),
        };
    }

    /// <summary>Check the backend for a newer version and build an <see cref="UpdateInfo"/>.</summary>
    public async Task<UpdateInfo> CheckAsync(CancellationToken cancellationToken = default)
    {
        var current = _currentVersion;
        var config = await _api.GetAppConfigAsync(cancellationToken).ConfigureAwait(false);

        // A minimum or latest version that cannot be parsed becomes null, which skips its branch
        // below.
        var min = AppVersion.TryParse(config.MinimumClientVersion, out var parsedMin) ? parsedMin : null;
        var latest = AppVersion.TryParse(config.LatestClientVersion, out var parsedLatest) ? parsedLatest : null;

        UpdateState state;
        // Required wins over available: below the minimum the state is Required even when no
        // newer latest version is known.
        if (min is not null && current < min)
        {
            state = UpdateState.Required;
        }
        else if (latest is not null && latest > current)
        {
            state = UpdateState.Available;
        }
        else
        {
            state = UpdateState.UpToDate;
        }

        // Only exactly 64 hex characters are kept; they are lowercased so they compare equal to
        // the lowercase digest built during the download.
        var sha = IsSha256(config.UpdateSha256) ? config.UpdateSha256!.ToLowerInvariant() : null;
        // A URL that fails the scheme, loopback or user-info rules is published as null rather
        // than raising an error.
        var url = IsAcceptableUrl(config.UpdateUrl) ? config.UpdateUrl : null;

        // The raw latest string is logged, even when it could not be parsed.
        await _diagnostics.InfoAsync("update", "UPDATE_CHECKED", $"current={current} latest={config.LatestClientVersion} state={state}", _clock, cancellationToken)
            .ConfigureAwait(false);

        return new UpdateInfo
        {
            State = state,
            CurrentVersion = current.Text,
            LatestVersion = latest?.Text,
            DownloadUrl = url,
            Sha256 = sha,
        };
    }

    /// <summary>
    /// Download an offered update atomically and verify its SHA-256 digest. Returns the
    /// verified file path. A download whose digest does not match is deleted and the
    /// user is told — the application never installs anything that failed verification.
    /// </summary>
    public async Task<string> DownloadAsync(
        UpdateInfo update,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(update);
        if (!update.CanDownload || update.LatestVersion is null)
        {
            throw new DomainException(AppErrorCode.NotFound, "No update package has been published.");
        }

        // Checked again here because the UpdateInfo may not come from CheckAsync; with 1.2.0 both
        // installed and published, the download is refused.
        if (!AppVersion.TryParse(update.LatestVersion, out var latest)
            || latest <= _currentVersion)
        {
            throw new DomainException(AppErrorCode.UpdateVerificationFailed, "The published version is not newer than the installed one.");
        }

        Directory.CreateDirectory(_paths.UpdatesDirectory);
        // Characters other than ASCII letters, digits, '-' and '.' become '_', so "1.4.0+rc/2"
        // gives "GarnorixMailAi-Setup-1.4.0_rc_2.exe".
        var safeName = "GarnorixMailAi-Setup-" + SafeFileComponent(latest.Text) + ".exe";
        var finalPath = Path.Combine(_paths.UpdatesDirectory, safeName);
        // Bytes go to this temporary file first; the finally block removes it whenever it still
        // exists, which is after any failure, since a successful move takes it away.
        var partial = finalPath + ".partial";

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, update.DownloadUrl);
            string observedHash;
            long total = 0;
            // ResponseHeadersRead lets the body be streamed to disk in chunks instead of being
            // buffered in memory first.
            using (var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    throw new DomainException(AppErrorCode.ProviderUnavailable, $"The update server answered with status {(int)response.StatusCode}.", retryable: true);
                }

                var declaredLength = response.Content.Headers.ContentLength;
                // A missing Content-Length passes and is then bounded only by the running total
                // below; a declared length of zero is rejected.
                if (declaredLength is > MaxPackageBytes or 0)
                {
                    throw new DomainException(AppErrorCode.UpdateVerificationFailed, "The update package has an unexpected size.");
                }

                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                await using var target = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    total += read;
                    // Checked before hashing and writing, so the partial file never holds more
                    // than MaxPackageBytes (419,430,400 bytes).
                    if (total > MaxPackageBytes)
                    {
                        throw new DomainException(AppErrorCode.UpdateVerificationFailed, "The update package is larger than allowed.");
                    }

                    hash.AppendData(buffer, 0, read);
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    if (declaredLength is { } known)
                    {
                        // Progress is a fraction, for example 40,960 of 81,920 bytes reports 0.5,
                        // and is only reported when the server declared a length.
                        progress?.Report((double)total / known);
                    }
                }

                observedHash = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            }

            // FixedTimeEquals compares the two ASCII hex strings and returns false when their
            // lengths differ.
            if (!CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.ASCII.GetBytes(observedHash),
                    System.Text.Encoding.ASCII.GetBytes(update.Sha256!)))
            {
                // CancellationToken.None keeps the mismatch logged even when the caller's token
                // has already been cancelled.
                await _diagnostics.ErrorAsync("update", "UPDATE_CHECKSUM_MISMATCH", "The downloaded update did not match the published checksum and was deleted.", _clock, CancellationToken.None)
                    .ConfigureAwait(false);
                throw new DomainException(AppErrorCode.UpdateVerificationFailed, "The downloaded update does not match the published checksum.");
            }

            // The rename happens only after verification; overwrite replaces an earlier download
            // of the same version.
            File.Move(partial, finalPath, overwrite: true);
            await _diagnostics.InfoAsync("update", "UPDATE_DOWNLOADED", $"version={latest.Text} bytes={total}", _clock, CancellationToken.None)
                .ConfigureAwait(false);
            return finalPath;
        }
        catch (HttpRequestException ex)
        {
            // Only transport failures are mapped to Offline; DomainException, cancellation and IO
            // errors propagate unchanged after the finally block runs.
            throw new DomainException(AppErrorCode.Offline, "The update server could not be reached.", retryable: true, cause: ex);
        }
        finally
        {
            if (File.Exists(partial))
            {
                File.Delete(partial);
            }
        }
    }

    /// <summary>
    /// Re-verify the installer's SHA-256 digest and launch it silently, passing
    /// <paramref name="installDirectory"/> to it.
    /// </summary>
    public static void LaunchInstaller(string installerPath, string installDirectory, string expectedSha256)
    {
        // The checksum's format is validated before the installer file is even opened.
        if (!IsSha256(expectedSha256))
        {
            throw new DomainException(AppErrorCode.UpdateVerificationFailed, "There is no published checksum to verify the installer against.");
        }

        using var source = new FileStream(installerPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The whole file is hashed again from disk, so a change made after DownloadAsync verified
        // it is caught before launch.
        var observed = Convert.ToHexString(SHA256.HashData(source)).ToLowerInvariant();
        if (!CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.ASCII.GetBytes(observed),
                System.Text.Encoding.ASCII.GetBytes(expectedSha256.ToLowerInvariant())))
        {
            throw new DomainException(AppErrorCode.UpdateVerificationFailed, "The installer no longer matches the published checksum and was not started.");
        }

        // UseShellExecute must be false for the environment variable set below to reach the child
        // process.
        var startInfo = new System.Diagnostics.ProcessStartInfo(installerPath, "/Q")
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(installerPath)!,
        };
        startInfo.Environment["GARNORIX_INSTALL_DIR"] = installDirectory;
        // The installer is started without waiting; disposing the Process object only releases the
        // handle and leaves the installer running.
        using var process = System.Diagnostics.Process.Start(startInfo);
    }

    /// <summary>
    /// The property pattern also rejects null, so no separate null check is needed.
    /// </summary>
    private static bool IsSha256(string? value) => value is { Length: 64 } && value.All(char.IsAsciiHexDigit);

    private static bool IsAcceptableUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && string.IsNullOrEmpty(uri.UserInfo)
        && (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback));

    private static string SafeFileComponent(string value) =>
        new(value.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' ? c : '_').ToArray());
}
