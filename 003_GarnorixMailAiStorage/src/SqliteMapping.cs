using System.Globalization;
using Dapper;
using Garnorix.MailAi.Domain.Serialization;

namespace Garnorix.MailAi.Storage;

/// <summary>
/// Central conversions between the domain model and SQLite values. Every convention lives here:
/// ids are canonical GUID strings, times are round-trip "O" UTC strings, enums are stable codes,
/// and money round-trips exactly as decimal text with invariant separators.
/// </summary>
internal static class SqliteMapping
{
    private static int _configured;

    /// <summary>
    /// Interlocked exchange makes the global Dapper setting run once even when several databases
    /// are constructed concurrently.
    /// </summary>
    public static void EnsureConfigured()
    {
        if (Interlocked.Exchange(ref _configured, 1) == 1)
            return;

        // Lets Dapper map snake_case columns such as created_at onto CreatedAt properties
        // process-wide.
        Dapper.DefaultTypeMap.MatchNamesWithUnderscores = true;
    }

    public static string Id(Guid value) => value.ToString("D", CultureInfo.InvariantCulture);

    public static string? Id(Guid? value) => value is null ? null : Id(value.Value);

    public static Guid ParseId(string value) => Guid.Parse(value);

    /// <summary>
    /// Empty strings read back as null as well as SQL NULL.
    /// </summary>
    public static Guid? ParseNullableId(string? value) => string.IsNullOrEmpty(value) ? null : Guid.Parse(value);

    /// <summary>
    /// Offsets are normalised to UTC first, so 10:00+02:00 is stored as 08:00 with a Z suffix.
    /// </summary>
    public static string Time(DateTimeOffset value) => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    public static string? Time(DateTimeOffset? value) => value is null ? null : Time(value.Value);

    public static DateTimeOffset ParseTime(string value) =>
        DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime();

    public static DateTimeOffset? ParseNullableTime(string? value) => string.IsNullOrEmpty(value) ? null : ParseTime(value);

    /// <summary>
    /// Invariant culture keeps the dot separator, and decimal keeps trailing zeros, so 12.50 is
    /// stored as "12.50".
    /// </summary>
    public static string Money(decimal value) => value.ToString(CultureInfo.InvariantCulture);

    public static string? Money(decimal? value) => value is null ? null : Money(value.Value);

    public static decimal ParseMoney(string value) => decimal.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);

    public static decimal? ParseNullableMoney(string? value) => string.IsNullOrEmpty(value) ? null : ParseMoney(value);

    public static int Bool(bool value) => value ? 1 : 0;

    public static string Code<TEnum>(TEnum value) where TEnum : struct, Enum => EnumCodes.ToCode(value);

    public static TEnum ParseCode<TEnum>(string value) where TEnum : struct, Enum => EnumCodes.Parse<TEnum>(value);

    /// <summary>Escapes LIKE metacharacters in user-supplied search text (callers use ESCAPE '\\').</summary>
    public static string EscapeLike(string value)
        => value.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("%", "\\%", StringComparison.Ordinal)
            .Replace("_", "\\_", StringComparison.Ordinal);
}
