/*
 * Adapts the shared HTTP provider base to chat-completions endpoints. It builds the endpoint URL
 * from the configured base and sets bearer and JSON-accept headers. It serializes the model, a
 * capped output budget, the system and user messages and an optional temperature. It then reads
 * the first choice's content, token usage and request id from the reply.
 */
using System.Net.Http.Headers;
using System.Text.Json;

using Garnorix.MailAi.Domain.Errors;

namespace Garnorix.MailAi.Ai.Providers;

/// <summary>
/// Provider that speaks the OpenAI chat-completions dialect, used by Ollama, LM Studio, vLLM,
/// LocalAI, llama.cpp's server, OpenAI itself and Azure OpenAI.
/// </summary>
public sealed class OpenAiCompatibleAiProvider : HttpAiProviderBase
{
    public OpenAiCompatibleAiProvider(
        HttpClient http, AiProviderOptions options, Func<CancellationToken, Task<string?>> apiKey)
        : base(http, options, apiKey) { }

    public override string ProviderName => "openai_compatible";

    protected override Uri BuildUri(Uri baseUri)
    {
        // Accept either "https://host" or "https://host/v1" as the base.
        string trimmed = baseUri.ToString().TrimEnd('/');
        string url = trimmed.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)
            ? trimmed + "/chat/completions"
            : trimmed + "/v1/chat/completions";
        return new Uri(url);
    }

    protected override void ApplyHeaders(HttpRequestMessage message, string? apiKey)
    {
        // The key comes from the configured lookup, which the factory defaults to one that yields
        // null.
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
    }

    /// <summary>
    /// The output budget is the smaller of request and configured limits, e.g. a request for 4000
    /// with a limit of 1024 sends 1024.
    /// </summary>
    protected override string BuildBody(AiProviderRequest request)
    {
        // chat-completions vendors disagree on the output budget parameter, so its name
        // is per-deployment configuration.
        var body = new Dictionary<string, object?>
        {
            ["model"] = Options.Model,
            [Options.MaxTokensParameter] = Math.Min(request.MaxOutputTokens, Options.MaxOutputTokens),
            ["messages"] = new object[]
            {
                new { role = "system", content = request.SystemPrompt },
                new { role = "user", content = request.UserPrompt },
            },
        };
        // Without a configured temperature the key is left out of the body entirely.
        if (Options.Temperature is { } t) body["temperature"] = t;
        return JsonSerializer.Serialize(body);
    }

    protected override AiProviderResponse ParseResponse(JsonElement root, AiProviderRequest request)
    {
        string? text = null;
        // Only the first choice is read; a missing, non-array or empty choices list leaves the
        // text null.
        if (root.TryGetProperty("choices", out JsonElement choices)
            && choices.ValueKind == JsonValueKind.Array
            && choices.GetArrayLength() > 0
            && choices[0].TryGetProperty("message", out JsonElement message))
        {
            text = ReadString(message, "content");
        }

        // The result is ignored, so a missing usage object leaves a default element that is still
        // passed to ReadLong.
        root.TryGetProperty("usage", out JsonElement usage);
        // Null content becomes an empty string, and this trimmed value is both returned and given
        // to the usage calculation.
        string value = (text ?? string.Empty).Trim();
        return new AiProviderResponse
        {
            Text = value,
            Usage = UsageOrEstimate(
                ReadLong(usage, "prompt_tokens"),
                ReadLong(usage, "completion_tokens"),
                request,
                value),
            ProviderRequestId = ReadString(root, "id"),
        };
    }
}
