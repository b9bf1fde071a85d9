using System.Diagnostics.CodeAnalysis;

namespace Garnorix.MailAi.Application.Updates;

/// <summary>A dotted version number ("1.4.2") that compares numerically, not as text.</summary>
public sealed class AppVersion : IComparable<AppVersion>
{
    private readonly Version _value;

    private AppVersion(Version value, string text)
    {
        _value = value;
        Text = text;
    }

    public string Text { get; }

    public static bool TryParse(string? text, [NotNullWhen(true)] out AppVersion? version)
    {
        version = Version.TryParse(text?.Trim(), out var value) ? new AppVersion(value, text!.Trim()) : null;
        return version is not null;
    }

    public static AppVersion Parse(string text) =>
        TryParse(text, out var version) ? version : throw new FormatException($"'{text}' is not a version number.");

    public int CompareTo(AppVersion? other) => other is null ? 1 : Normalize(_value).CompareTo(Normalize(other._value));

    public static bool operator <(AppVersion left, AppVersion right) => left.CompareTo(right) < 0;
    public static bool operator >(AppVersion left, AppVersion right) => left.CompareTo(right) > 0;
    public static bool operator <=(AppVersion left, AppVersion right) => left.CompareTo(right) <= 0;
    public static bool operator >=(AppVersion left, AppVersion right) => left.CompareTo(right) >= 0;

    public override string ToString() => Text;

    /// <summary>Missing parts count as 0, so "1.2" equals "1.2.0".</summary>
    private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
