/*
 * Runs one completion request on behalf of subclasses that supply only the protocol details.
 * CompleteAsync fetches the API key, asks the subclass for the URI, headers and body, and sends
 * the POST. It then reads the body under a size cap, maps non-success statuses to DomainException
 * codes, and passes the parsed JSON root back to the subclass's ParseResponse. Network, timeout,
 * status and parse failures surface as a DomainException with a code and a retryable flag. The
 * static helpers read JSON fields tolerantly and estimate usage when the provider reports none.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Garnorix.MailAi.Domain.Errors;

namespace Garnorix.MailAi.Ai.Providers;

/// <summary>
/// Shared HTTP transport for <see cref="IAiProviderAdapter"/> implementations.
/// </summary>
public abstract class HttpAiProviderBase : IAiProviderAdapter
{
    /// <summary>
    /// Upper bound, in bytes, on a buffered response body; ReadBoundedAsync throws once the running
    /// total would pass it.
    /// </summary>
    private const int MaxResponseBytes = 1_000_000;
    private readonly HttpClient _http;
    private readonly Func<CancellationToken, Task<string?>> _apiKey;

    /// <summary>
    /// Options are validated here as well as in the factory, so a subclass constructed directly
    /// still rejects invalid or mock options.
    /// </summary>
    protected HttpAiProviderBase(HttpClient http, AiProviderOptions options, Func<CancellationToken, Task<string?>> apiKey)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(apiKey);

        options.Validate();
        if (options.IsMock)
        {
            throw new ArgumentException("An HTTP provider cannot use the mock kind.", nameof(options));
        }

        _http = http;
        _apiKey = apiKey;
        Options = options;
    }

    public abstract string ProviderName { get; }

    protected AiProviderOptions Options { get; }

    public string Model => Options.Model;

    public bool IsMock => false;

    public ModelPricing Pricing => Options.Pricing;

    public int MaxOutputTokens => Options.MaxOutputTokens;

    public async Task<AiProviderResponse> CompleteAsync(AiProviderRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The key is fetched on every call, so a rotated key applies to the next request. A null,
        // empty or whitespace key fails with a non-retryable error before any network traffic.
        var apiKey = await _apiKey(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new DomainException(
                "PROVIDER_NOT_CONFIGURED",
                "The AI provider API key is not configured.",
                retryable: false);
        }

        // A relative or malformed BaseUrl makes the Uri constructor throw here, before anything is
        // sent.
        using var message = new HttpRequestMessage(HttpMethod.Post, BuildUri(new Uri(Options.BaseUrl, UriKind.Absolute)));
        ApplyHeaders(message, apiKey);
        message.Content = new StringContent(BuildBody(request), Encoding.UTF8, "application/json");

        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns once the headers arrive, leaving the body to be streamed
            // through ReadBoundedAsync with its size cap rather than buffered whole by HttpClient.
            response = await _http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException exception)
        {
            throw new DomainException(
                "PROVIDER_UNAVAILABLE",
                "The AI provider could not be reached.",
                retryable: true,
                cause: exception);
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            // A cancellation the caller did not request is reported as a retryable TIMEOUT, as
            // when HttpClient.Timeout elapses. Cancellation by the caller's token is not caught
            // and propagates unchanged.
            throw new DomainException("TIMEOUT", "The AI provider timed out.", retryable: true, cause: exception);
        }

        // The body is read even for error statuses, so that MapStatus can pull out the provider's
        // error type.
        using (response)
        {
            var body = await ReadBoundedAsync(response, cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                throw MapStatus(response, body);
            }

            try
            {
                // MaxDepth 32 limits nesting, and deeper JSON throws a JsonException that becomes
                // PROVIDER_MALFORMED_RESPONSE. The empty-answer DomainException below is not a
                // JsonException, so it passes through the catch unchanged.
                using var document = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 32 });
                var parsed = ParseResponse(document.RootElement, request);
                if (string.IsNullOrWhiteSpace(parsed.Text))
                {
                    throw new DomainException("PROVIDER_MALFORMED_RESPONSE", "The AI provider returned an empty answer.", retryable: false);
                }

                return parsed;
            }
            catch (JsonException exception)
            {
                throw new DomainException("PROVIDER_MALFORMED_RESPONSE", "The AI provider response could not be read.", retryable: false, cause: exception);
            }
        }
    }

    protected abstract Uri BuildUri(Uri baseUri);

    protected abstract void ApplyHeaders(HttpRequestMessage message, string apiKey);

    protected abstract string BuildBody(AiProviderRequest request);

    protected abstract AiProviderResponse ParseResponse(JsonElement root, AiProviderRequest request);

    /// <summary>
    /// Reads in 16 KiB chunks and checks before each write. With 990,000 bytes buffered, a further
    /// 16,384-byte read totals 1,006,384 and throws, so the buffer never holds more than
    /// MaxResponseBytes.
    /// </summary>
    private static async Task<string> ReadBoundedAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using (stream.ConfigureAwait(false))
        {
            using var buffer = new MemoryStream();
            var chunk = new byte[16 * 1024];
            while (true)
            {
                var read = await stream.ReadAsync(chunk, ct).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }

                if (buffer.Length + read > MaxResponseBytes)
                {
                    throw new DomainException("PROVIDER_MALFORMED_RESPONSE", "The AI provider response is too large.", retryable: false);
                }

                buffer.Write(chunk, 0, read);
            }

            // GetBuffer returns the whole underlying array, which can be larger than the data, so
            // only the first buffer.Length bytes are decoded.
            return Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
        }
    }

    /// <summary>
    /// 401 and 403 give a non-retryable PROVIDER_AUTH_FAILED. 429 gives a retryable
    /// PROVIDER_UNAVAILABLE, and 408, 409, 425 and any status of 500 or above are also retryable.
    /// Every other status is a non-retryable PROVIDER_REJECTED. The context always carries the
    /// numeric status, plus the provider error type when one is extracted.
    /// </summary>
    private static DomainException MapStatus(HttpResponseMessage response, string body)
    {
        var status = (int)response.StatusCode;
        var type = ExtractErrorType(body);
        var context = new Dictionary<string, object?> { ["status"] = status };
        if (type is not null)
        {
            context["providerErrorType"] = type;
        }

        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        {
            return new DomainException("PROVIDER_AUTH_FAILED", "The AI provider rejected the API key.", retryable: false, context);
        }

        if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
        {
            if (response.Headers.RetryAfter?.Delta is { } delta)
            {
                // Only the delta form of Retry-After is used, and a date form adds nothing.
                // Rounding up turns 1.2 seconds into 2, so a caller waiting that long does not
                // retry early.
                context["retryAfterSeconds"] = (int)System.Math.Ceiling(delta.TotalSeconds);
            }

            return new DomainException("PROVIDER_UNAVAILABLE", "The AI provider is rate limiting requests.", retryable: true, context);
        }

        if (status is 408 or 409 or 425 || status >= 500)
        {
            return new DomainException("PROVIDER_UNAVAILABLE", $"The AI provider is temporarily unavailable (HTTP {status}).", retryable: true, context);
        }

        return new DomainException("PROVIDER_REJECTED", $"The AI provider rejected the request (HTTP {status}).", retryable: false, context);
    }

    /// <summary>
    /// Returns error.type only when it is a string of at most 60 letters, digits, '-' or '_':
    /// "rate_limit_error" passes, while "bad type!" gives null. A body that is empty or not JSON
    /// throws a JsonException inside the try, which is caught, so the result is null.
    /// </summary>
    private static string? ExtractErrorType(string body)
    {
        // Error *types* identify a failure class; error messages can echo request
        // content, so messages are never copied into exceptions or logs.
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("error", out var error)
                && error.ValueKind == JsonValueKind.Object
                && error.TryGetProperty("type", out var type)
                && type.ValueKind == JsonValueKind.String)
            {
                var value = type.GetString();
                return value is { Length: <= 60 } && value.All(c => char.IsLetterOrDigit(c) || c is '-' or '_') ? value : null;
            }
        }
        catch (JsonException)
        {
            // Non-JSON error bodies (HTML gateway pages) are treated as unknown.
        }

        return null;
    }

    /// <summary>
    /// Returns 0 when the parent is not an object, the property is missing or not a number, or the
    /// value does not fit in a long. ParseResponse relies on this to pass a default usage element
    /// safely.
    /// </summary>
    protected static long ReadLong(JsonElement parent, string name)
        => parent.ValueKind == JsonValueKind.Object
           && parent.TryGetProperty(name, out var value)
           && value.ValueKind == JsonValueKind.Number
           && value.TryGetInt64(out var number)
            ? number
            : 0;

    /// <summary>
    /// Returns null in the same cases where ReadLong returns 0, and also when the property is not a
    /// string, such as a JSON null.
    /// </summary>
    protected static string? ReadString(JsonElement parent, string name)
        => parent.ValueKind == JsonValueKind.Object
           && parent.TryGetProperty(name, out var value)
           && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// The estimate is used only when both counts are zero or less. Reported input 120 with output
    /// 0 is kept as (120, 0). The estimated input is the sum of the system and user prompt
    /// estimates, and the estimated output comes from the trimmed answer.
    /// </summary>
    protected static AiUsage UsageOrEstimate(long input, long output, AiProviderRequest request, string text)
        => input <= 0 && output <= 0
            ? new AiUsage(TokenEstimator.Estimate(request.SystemPrompt) + TokenEstimator.Estimate(request.UserPrompt), TokenEstimator.Estimate(text))
            : new AiUsage(input, output);
}
