namespace Garnorix.MailAi.Domain.Mail;

public enum AnalysisStatus
{
    NotAnalyzed,
    Queued,
    Completed,
    Failed,
}

/// <summary>Auto keeps the body on disk when the privacy settings allow it; Never does not.</summary>
public enum BodyCachePolicy
{
    Auto,
    Never,
}

/// <summary>Tls: implicit TLS (993/465); StartTls: upgrade after connecting.</summary>
public enum ConnectionSecurity
{
    Tls,
    StartTls,
}
