/*
 * Adapts the shared HTTP transport to the Anthropic Messages protocol. The base class calls
 * BuildUri, ApplyHeaders and BuildBody to form the POST, then hands the parsed JSON root to
 * ParseResponse. The key goes in an x-api-key header rather than a bearer token, and the system
 * prompt is sent as a top-level field rather than as a message. The answer is built from the
 * response's text-typed content blocks, and token usage falls back to an estimate when the
 * response reports none.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Garnorix.MailAi.Ai.Providers;

/// <summary>
/// Anthropic Messages API adapter (<c>POST /v1/messages</c>).
/// </summary>
public sealed class AnthropicAiProvider(HttpClient http, AiProviderOptions options, Func<CancellationToken, Task<string?>> apiKey)
    : HttpAiProviderBase(http, options, apiKey)
{
    /// <summary>Anthropic API version header value.</summary>
    public const string ApiVersion = "2023-06-01";

    public override string ProviderName => "anthropic";

    protected override Uri BuildUri(Uri baseUri)
        => new(baseUri.ToString().TrimEnd('/') + "/v1/messages");

    protected override void ApplyHeaders(HttpRequestMessage message, string apiKey)
    {
        message.Headers.Add("x-api-key", apiKey);
        message.Headers.Add("anthropic-version", ApiVersion);
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
    }

    protected override string BuildBody(AiProviderRequest request)
    {
        // The output cap is the smaller of the request's and the configured limit: a request
        // asking for 4000 with 1024 configured sends 1024.
        var body = new Dictionary<string, object?>
        {
            ["model"] = Options.Model,
            ["max_tokens"] = System.Math.Min(request.MaxOutputTokens, Options.MaxOutputTokens),
            ["system"] = request.SystemPrompt,
            ["messages"] = new[] { new { role = "user", content = request.UserPrompt } },
        };

        // Temperature is added only when configured, so otherwise the field is left out of the
        // JSON.
        if (Options.Temperature is { } temperature)
        {
            body["temperature"] = temperature;
        }

        return JsonSerializer.Serialize(body);
    }

    protected override AiProviderResponse ParseResponse(JsonElement root, AiProviderRequest request)
    {
        var text = new StringBuilder();
        // Blocks whose type is not "text" are skipped, and text blocks are joined in order with no
        // separator. If content is missing or not an array, the answer stays empty and the base
        // class rejects it as an empty answer.
        if (root.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array)
        {
            foreach (var block in content.EnumerateArray())
            {
                if (ReadString(block, "type") == "text")
                {
                    text.Append(ReadString(block, "text"));
                }
            }
        }

        // When usage is absent, the out value is a default element; ReadLong returns 0 for it, so
        // both counts are 0 and UsageOrEstimate falls back to estimating.
        root.TryGetProperty("usage", out var usage);
        var answer = text.ToString().Trim();
        return new AiProviderResponse
        {
            Text = answer,
            Usage = UsageOrEstimate(ReadLong(usage, "input_tokens"), ReadLong(usage, "output_tokens"), request, answer),
            ProviderRequestId = ReadString(root, "id"),
        };
    }
}
