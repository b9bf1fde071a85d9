/*
 * Adapts IAiProviderAdapter to the backend's AI endpoint. CompleteAsync makes sure the device is
 * registered, posts the prompts with an idempotency key, and maps the reply into
 * AiProviderResponse. Around the call it tells ConnectivityService whether the backend was
 * reached: offline on a connectivity failure and online after a reply. Name, model, pricing and
 * output cap come straight from AiProviderOptions.
 */
using Garnorix.MailAi.Ai;
using Garnorix.MailAi.Ai.Providers;
using Garnorix.MailAi.Application.Services;
using Garnorix.MailAi.Domain.Contracts;
using Garnorix.MailAi.Domain.Errors;

namespace Garnorix.MailAi.Application.Backend;

/// <summary>
/// The backend_proxy provider: the backend holds the provider key, makes the call and counts the
/// usage itself, so the runner sends no separate usage report.
/// </summary>
public sealed class BackendAiProvider : IAiProviderAdapter
{
    private readonly IBackendApi api;
    private readonly DeviceRegistrar devices;
    private readonly ConnectivityService connectivity;
    private readonly AiProviderOptions options;

    public BackendAiProvider(IBackendApi api, BackendSession session, DeviceRegistrar devices,
                             ConnectivityService connectivity, AiProviderOptions options)
    {
        // The session is reached through the registrar, which refuses a signed-out caller.
        this.api = api;
        this.devices = devices;
        this.connectivity = connectivity;
        this.options = options;
    }

    public string ProviderName => options.Kind;
    public string Model => options.Model;
    public bool IsMock => false;
    public ModelPricing Pricing => options.Pricing;
    public int MaxOutputTokens => options.MaxOutputTokens;
    public bool MetersUsageItself => true;

    public async Task<AiProviderResponse> CompleteAsync(AiProviderRequest request, CancellationToken cancellationToken = default)
    {
        AiCompletionResponse response;
        try
        {
            // Device registration sits inside the try, so a connectivity failure while registering
            // is reported offline just like one from the completion call.
            var deviceId = await devices.EnsureAsync(cancellationToken).ConfigureAwait(false);
            // Without a caller key, each CompleteAsync call gets a fresh one, so two such calls
            // never share a key.
            response = await api.CompleteAiAsync(
                request.IdempotencyKey ?? Guid.NewGuid().ToString("N"),
                new AiCompletionRequest
                {
                    DeviceId = deviceId,
                    OperationType = request.Operation,
                    SystemPrompt = request.SystemPrompt,
                    UserPrompt = request.UserPrompt,
                    MaxOutputTokens = request.MaxOutputTokens,
                },
                cancellationToken).ConfigureAwait(false);
        }
        catch (DomainException ex) when (BackendUsageGate.IsConnectivityProblem(ex))
        {
            connectivity.Report(online: false);
            // The original exception is rethrown after the report, and failures that are not
            // connectivity problems skip the report entirely.
            throw;
        }

        connectivity.Report(online: true);
        // Token counts, cost and model are taken from the backend's answer rather than from the
        // request or the options.
        return new AiProviderResponse
        {
            Text = response.Text,
            Usage = new AiUsage(response.InputTokens, response.OutputTokens),
            ProviderRequestId = response.ProviderRequestId,
            ReportedCostUsd = response.ActualCostUsd,
            ReportedModel = response.Model,
        };
    }
}
