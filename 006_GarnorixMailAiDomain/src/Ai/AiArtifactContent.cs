using System.Text.Json;
using Garnorix.MailAi.Domain.Serialization;

namespace Garnorix.MailAi.Domain.Ai;

/// <summary>
/// The JSON stored as the content of structured artifacts (classification, tasks, tone). Unreadable
/// content reads as nothing rather than failing the view.
/// </summary>
public static class AiArtifactContent
{
    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, JsonDefaults.Options);

    public static ClassificationResult? ParseClassification(string content) => Parse<ClassificationResult>(content);

    public static ToneIntentResult? ParseToneIntent(string content) => Parse<ToneIntentResult>(content);

    public static IReadOnlyList<DetectedTask> ParseTasks(string content) => Parse<List<DetectedTask>>(content) ?? [];

    private static T? Parse<T>(string content) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(content, JsonDefaults.Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
