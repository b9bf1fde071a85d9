using System.Globalization;
using System.Text.Json;
using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Domain.Serialization;

namespace Garnorix.MailAi.Ai;

/// <summary>
/// Reads the JSON answers PromptBuilder asks for. Text around the object (a code fence, a sentence)
/// is ignored; anything else unreadable is an <see cref="AiResultException"/>.
/// </summary>
public static class ResultParser
{
    public static ClassificationResult ParseClassification(string text) => Read(text, root => new ClassificationResult
    {
        Category = EnumCodes.Parse<MessageCategory>(Code(root, "category")),
        Priority = EnumCodes.Parse<MessagePriority>(Code(root, "priority")),
        Confidence = Number(root, "confidence"),
        Rationale = Text(root, "reason"),
    }.Validated());

    /// <summary>Actions without a label are skipped; a date that is not yyyy-MM-dd is left out.</summary>
    public static IReadOnlyList<DetectedTask> ParseTasks(string text) => Read(text, root => (IReadOnlyList<DetectedTask>)root
        .GetProperty("actions").EnumerateArray()
        .Where(a => !string.IsNullOrWhiteSpace(Text(a, "label")))
        .Select(a => new DetectedTask
        {
            Title = Text(a, "label")!.Trim(),
            DueDate = DateOnly.TryParseExact(Text(a, "date"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var due) ? due : null,
            Confidence = Number(a, "confidence"),
        }.Validated())
        .ToList());

    public static ToneIntentResult ParseToneIntent(string text) => Read(text, root => new ToneIntentResult
    {
        Tone = Code(root, "tone"),
        Intent = Code(root, "intent"),
    });

    private static T Read<T>(string text, Func<JsonElement, T> read)
    {
        var start = text.IndexOf('{');
        var end = text.LastIndexOf('}');
        try
        {
            if (start < 0 || end < start) throw new JsonException("No JSON object in the answer.");
            using var document = JsonDocument.Parse(text[start..(end + 1)]);
            return read(document.RootElement);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new AiResultException("PROVIDER_MALFORMED_RESPONSE", "The AI answer could not be read for this operation.");
        }
    }

    /// <summary>A required, non-blank string, trimmed and lower-cased.</summary>
    private static string Code(JsonElement parent, string name)
    {
        var value = parent.GetProperty(name).GetString();
        return string.IsNullOrWhiteSpace(value) ? throw new JsonException($"'{name}' is empty.") : value.Trim().ToLowerInvariant();
    }

    private static string? Text(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static double Number(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : 0;
}
