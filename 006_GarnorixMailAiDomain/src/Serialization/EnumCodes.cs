using System.Text.Json;
using Garnorix.MailAi.Domain.Errors;

namespace Garnorix.MailAi.Domain.Serialization;

/// <summary>
/// Stable text codes for enums: the member name in snake_case (NotAnalyzed -> "not_analyzed"), so
/// stored values do not depend on member order.
/// </summary>
public static class EnumCodes
{
    public static string ToCode<TEnum>(this TEnum value) where TEnum : struct, Enum =>
        JsonNamingPolicy.SnakeCaseLower.ConvertName(value.ToString());

    public static TEnum Parse<TEnum>(string value) where TEnum : struct, Enum
    {
        foreach (TEnum member in Enum.GetValues<TEnum>())
        {
            if (string.Equals(member.ToCode(), value, StringComparison.OrdinalIgnoreCase))
                return member;
        }

        throw DomainException.Validation(typeof(TEnum).Name, $"Unknown {typeof(TEnum).Name} code '{value}'.");
    }
}
