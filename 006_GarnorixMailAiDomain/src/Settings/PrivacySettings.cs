namespace Garnorix.MailAi.Domain.Settings;

/// <summary>The user's privacy choices; AI stays off until the user turns it on.</summary>
public sealed record PrivacySettings
{
    public bool AiEnabled { get; init; }
    public bool AutoAnalysisEnabled { get; init; }
    public bool RedactPersonalData { get; init; } = true;
    public bool CacheMessageBodies { get; init; } = true;
    public int MaxContextChars { get; init; } = 6000;

    /// <summary>Automatic analysis runs only while AI itself is on.</summary>
    public bool EffectiveAutoAnalysis => AiEnabled && AutoAnalysisEnabled;

    /// <summary>Keeps the context budget in the range the settings screen offers (500 to 20,000).</summary>
    public PrivacySettings Validated() => this with { MaxContextChars = Math.Clamp(MaxContextChars, 500, 20000) };
}
