// Stand-in for the AI providers' HTTP APIs (OpenAI-compatible chat completions and Anthropic messages).
// Base URLs: <server>/openai (POST /openai/v1/chat/completions) and <server>/anthropic (POST /anthropic/v1/messages).
// It answers from the request: the reply is "<model>: <first line of the user prompt>", cut to the requested
// max tokens, and the usage counts are the prompts' and the reply's lengths in characters.
// The key chooses a failure: none gives 401, "status-NNN" gives HTTP NNN with a provider error body
// (429 with Retry-After: 7).
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Garnorix.MailAi.Stubs;

public static class AiProviderStub
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/openai/v1/chat/completions", async (HttpContext http) =>
        {
            var auth = http.Request.Headers.Authorization.ToString();
            if (Refusal(http, auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth[7..] : null) is { } refusal) return refusal;
            using var request = await JsonDocument.ParseAsync(http.Request.Body);
            var root = request.RootElement;
            var messages = root.GetProperty("messages").EnumerateArray().ToList();
            string Content(string role) => messages.LastOrDefault(m => m.GetProperty("role").GetString() == role) is { ValueKind: JsonValueKind.Object } m
                ? m.GetProperty("content").GetString() ?? "" : "";
            var (system, user) = (Content("system"), Content("user"));
            var limit = root.TryGetProperty("max_tokens", out var max) || root.TryGetProperty("max_completion_tokens", out max) ? max.GetInt32() : int.MaxValue;
            var answer = Answer(root.GetProperty("model").GetString(), user, limit);
            return Json(new JsonObject
            {
                ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N"),
                ["object"] = "chat.completion",
                ["model"] = root.GetProperty("model").GetString(),
                ["choices"] = new JsonArray(new JsonObject
                {
                    ["index"] = 0,
                    ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = answer },
                    ["finish_reason"] = "stop",
                }),
                ["usage"] = new JsonObject
                {
                    ["prompt_tokens"] = system.Length + user.Length,
                    ["completion_tokens"] = answer.Length,
                    ["total_tokens"] = system.Length + user.Length + answer.Length,
                },
            });
        });

        app.MapPost("/anthropic/v1/messages", async (HttpContext http) =>
        {
            if (Refusal(http, http.Request.Headers["x-api-key"].ToString()) is { } refusal) return refusal;
            if (string.IsNullOrEmpty(http.Request.Headers["anthropic-version"])) return Error(http, 400, "invalid_request_error");
            using var request = await JsonDocument.ParseAsync(http.Request.Body);
            var root = request.RootElement;
            var system = root.TryGetProperty("system", out var s) ? s.GetString() ?? "" : "";
            var user = root.GetProperty("messages").EnumerateArray().Last().GetProperty("content").GetString() ?? "";
            var answer = Answer(root.GetProperty("model").GetString(), user, root.GetProperty("max_tokens").GetInt32());
            return Json(new JsonObject
            {
                ["id"] = "msg_" + Guid.NewGuid().ToString("N"),
                ["type"] = "message",
                ["role"] = "assistant",
                ["model"] = root.GetProperty("model").GetString(),
                ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = answer }),
                ["stop_reason"] = "end_turn",
                ["usage"] = new JsonObject { ["input_tokens"] = system.Length + user.Length, ["output_tokens"] = answer.Length },
            });
        });
    }

    internal static string Answer(string? model, string user, int maxTokens)
    {
        var answer = $"{model}: {user.ReplaceLineEndings("\n").Split('\n')[0]}";
        return answer.Length > maxTokens ? answer[..maxTokens] : answer;
    }

    private static IResult? Refusal(HttpContext http, string? key)
    {
        if (string.IsNullOrEmpty(key)) return Error(http, 401, "authentication_error");
        return key.StartsWith("status-", StringComparison.Ordinal) && int.TryParse(key["status-".Length..], out var status)
            ? Error(http, status, status switch { 401 => "authentication_error", 403 => "permission_error", 429 => "rate_limit_error", _ => "api_error" })
            : null;
    }

    private static IResult Error(HttpContext http, int status, string type)
    {
        if (status == 429) http.Response.Headers.RetryAfter = "7";
        var body = new JsonObject { ["type"] = "error", ["error"] = new JsonObject { ["type"] = type, ["message"] = $"Stand-in error {status}." } };
        return Results.Text(body.ToJsonString(), "application/json", statusCode: status);
    }

    private static IResult Json(JsonObject body) => Results.Text(body.ToJsonString(), "application/json");
}
