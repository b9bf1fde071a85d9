using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Serialization;

namespace Garnorix.MailAi.Application.Backend;

/// <summary>
/// The one HTTP path to the backend: base URL and timeout from <see cref="AppOptions"/>, JSON
/// both ways, and every failure as a <see cref="DomainException"/> — the server's own error
/// code when it sent one, OFFLINE when it could not be reached, TIMEOUT when it did not answer.
/// </summary>
public sealed class BackendHttpClient
{
    private readonly HttpClient _http;
    private readonly TimeSpan _timeout;
    private readonly TimeProvider _clock;

    public BackendHttpClient(HttpClient http, AppOptions options, TimeProvider clock)
    {
        _http = http;
        _clock = clock;
        _timeout = TimeSpan.FromSeconds(options.BackendTimeoutSeconds);
        // The trailing slash keeps a path prefix of the base URL when the relative paths are joined to it.
        BaseAddress = new Uri(options.BackendBaseUrl.TrimEnd('/') + "/", UriKind.Absolute);
    }

    public Uri BaseAddress { get; }

    public async Task<T> SendAsync<T>(HttpMethod method, string path, object? body = null, string? accessToken = null,
                                      string? idempotencyKey = null, CancellationToken cancellationToken = default)
    {
        var text = await SendAsync(method, path, body, accessToken, idempotencyKey, cancellationToken).ConfigureAwait(false);
        try
        {
            return JsonSerializer.Deserialize<T>(text, JsonDefaults.Options)
                ?? throw new JsonException("The response body is empty.");
        }
        catch (JsonException ex)
        {
            throw new DomainException("PROVIDER_MALFORMED_RESPONSE", "The server response could not be read.", cause: ex);
        }
    }

    /// <summary>Sends one request and returns the body of a 2xx answer.</summary>
    public async Task<string> SendAsync(HttpMethod method, string path, object? body = null, string? accessToken = null,
                                        string? idempotencyKey = null, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(method, new Uri(BaseAddress, path));
        if (accessToken is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        if (idempotencyKey is not null)
        {
            request.Headers.Add("Idempotency-Key", idempotencyKey);
        }

        if (body is not null)
        {
            request.Content = JsonContent.Create(body, body.GetType(), options: JsonDefaults.Options);
        }

        using var timeout = new CancellationTokenSource(_timeout, _clock);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        try
        {
            using var response = await _http.SendAsync(request, linked.Token).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(linked.Token).ConfigureAwait(false);
            return response.IsSuccessStatusCode ? text : throw ToException(response.StatusCode, text);
        }
        catch (HttpRequestException ex)
        {
            throw new DomainException("OFFLINE", "The server could not be reached.", retryable: true, cause: ex);
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            throw new DomainException("TIMEOUT", "The server did not answer in time.", retryable: true, cause: ex);
        }
    }

    /// <summary>The error body is a <see cref="DomainError"/>; its code is what callers act on.</summary>
    private static DomainException ToException(HttpStatusCode status, string body)
    {
        var retryable = (int)status >= 500 || status == HttpStatusCode.TooManyRequests;
        DomainError? error = null;
        try
        {
            error = JsonSerializer.Deserialize<DomainError>(body, JsonDefaults.Options);
        }
        catch (JsonException)
        {
        }

        return error is null
            ? new DomainException((int)status >= 500 ? "SERVICE_UNAVAILABLE" : "PROVIDER_MALFORMED_RESPONSE",
                                  $"The server answered with status {(int)status}.", retryable)
            // A string detail, such as the rejected "field", is handed on as the string it is.
            : new DomainException(error.Code, error.Message, retryable, error.Details.ToDictionary(
                d => d.Key, d => d.Value is JsonElement { ValueKind: JsonValueKind.String } text ? text.GetString() : d.Value));
    }
}
