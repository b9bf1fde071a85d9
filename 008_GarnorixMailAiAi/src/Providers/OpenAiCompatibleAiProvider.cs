/*
 * Adapts the shared HTTP transport to the OpenAI Chat Completions protocol for any server that
 * speaks it. The key is sent as a bearer token, and the system prompt becomes the first message,
 * ahead of the user prompt. The name of the output-token field comes from configuration rather
 * than being fixed. Only the first choice's message content is read as the answer, and usage falls
 * back to an estimate when prompt and completion counts are absent.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Garnorix.MailAi.Ai.Providers;

/// <summary>
/// Adapter for any server exposing the OpenAI Chat Completions protocol.
/// </summary>
public sealed class OpenAiCompatibleAiProvider(HttpClient http, AiProviderOptions options, Func<CancellationToken, Task<string?>> apiKey)
    : HttpAiProviderBase(http, options, apiKey)
{
    public override string ProviderName => "openai_compatible";

    protected override Uri BuildUri(Uri baseUri)
    {
        // Both "https://host" and "https://host/v1" are accepted configurations.
        var trimmed = baseUri.ToString().TrimEnd('/');
        return new Uri(trimmed.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)
            ? trimmed + "/chat/completions"
            : trimmed + "/v1/chat/completions");
    }

    protected override void ApplyHeaders(HttpRequestMessage message, string apiKey)
    {
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
    }

    protected override string BuildBody(AiProviderRequest request)
    {
        // The output-cap field name is taken from Options.MaxTokensParameter, and its value is the
        // smaller of the request's and the configured limit, as in the Anthropic adapter.
        var body = new Dictionary<string, object?>
        {
            ["model"] = Options.Model,
            [Options.MaxTokensParameter] = System.Math.Min(request.MaxOutputTokens, Options.MaxOutputTokens),
            ["messages"] = new object[]
            {
                new { role = "system", content = request.SystemPrompt },
                new { role = "user", content = request.UserPrompt },
            },
        };

        if (Options.Temperature is { } temperature)
        {
            body["temperature"] = temperature;
        }

        return JsonSerializer.Serialize(body);
    }

    protected override AiProviderResponse ParseResponse(JsonElement root, AiProviderRequest request)
    {
        string? text = null;
        // When choices is missing, not an array or empty, or the first choice has no message, text
        // stays null. The answer then trims to empty and the base class rejects it.
        if (root.TryGetProperty("choices", out var choices)
            && choices.ValueKind == JsonValueKind.Array
            && choices.GetArrayLength() > 0
            && choices[0].TryGetProperty("message", out var message))
        {
            // A content value that is not a string also leaves text null, with the same
            // empty-answer outcome.
            text = ReadString(message, "content");
        }

        // A missing usage leaves a default element, for which ReadLong yields 0. The answer's
        // usage is then estimated from the prompts and answer text.
        root.TryGetProperty("usage", out var usage);
        var answer = (text ?? string.Empty).Trim();
        return new AiProviderResponse
        {
            Text = answer,
            Usage = UsageOrEstimate(ReadLong(usage, "prompt_tokens"), ReadLong(usage, "completion_tokens"), request, answer),
            ProviderRequestId = ReadString(root, "id"),
        };
    }
}
