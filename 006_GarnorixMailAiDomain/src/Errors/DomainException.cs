/*
 * Represents domain failures as an exception carrying a code, a retry flag and a details map, and
 * turns them into a JSON error record with fixed lower-camel property names. ToError passes the
 * exception's code, message and details to DomainError.Create along with an optional trace id, and
 * Validation builds the common single-field case.
 */
namespace Garnorix.MailAi.Domain.Errors;

using System.Text.Json.Serialization;

public sealed record DomainError
{
    [JsonPropertyName("code")]
    public required string Code { get; init; }

    [JsonPropertyName("message")]
    public required string Message { get; init; }

    [JsonPropertyName("traceId")]
    public string? TraceId { get; init; }

    [JsonPropertyName("details")]
    public IReadOnlyDictionary<string, object?> Details { get; init; } = new Dictionary<string, object?>();

    public static DomainError Create(
        string code,
        string message,
        string? traceId = null,
        IReadOnlyDictionary<string, object?>? details = null)
    {
        return new DomainError
        {
            Code = code,
            Message = message,
            TraceId = traceId,
            Details = details ?? new Dictionary<string, object?>()
        };
    }
}

public class DomainException : Exception
{
    public DomainException(
        string code,
        string message,
        bool retryable = false,
        IReadOnlyDictionary<string, object?>? details = null,
        Exception? cause = null) : base(message, cause)
    {
        Code = code;
        IsTransient = retryable;
        Details = details ?? new Dictionary<string, object?>();
    }

    public string Code { get; }
    public bool IsTransient { get; }
    public IReadOnlyDictionary<string, object?> Details { get; }

    public DomainError ToError(string? traceId = null) =>
        DomainError.Create(Code, Message, traceId, Details);

    /// <summary>
    /// Stores the failing field name under the "field" key of the details, with code
    /// VALIDATION_FAILED and retryable left false.
    /// </summary>
    public static DomainException Validation(string field, string message) =>
        new(
            "VALIDATION_FAILED",
            message,
            details: new Dictionary<string, object?> { ["field"] = field });
}
