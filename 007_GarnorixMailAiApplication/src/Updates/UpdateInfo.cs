namespace Garnorix.MailAi.Application.Updates;

/// <summary>The result of one update check.</summary>
public sealed record UpdateInfo
{
    public required UpdateState State { get; init; }
    public required string CurrentVersion { get; init; }
    public string? LatestVersion { get; init; }

    /// <summary>Null when the server offered no acceptable URL.</summary>
    public string? DownloadUrl { get; init; }

    /// <summary>Lowercase hex digest, or null when none was published.</summary>
    public string? Sha256 { get; init; }

    /// <summary>A newer package can be fetched only with both a URL and a digest to verify it against.</summary>
    public bool CanDownload => State != UpdateState.UpToDate && DownloadUrl is not null && Sha256 is not null;
}
