/*
 * Drives the HTTP providers through the app's own config path against a StubServer started fresh
 * in each test. CreateAsync gives AppConfigLoader a dictionary of environment values and, when a
 * stored key is wanted, first writes it to a FileSecretStore under a temp root. The first theory
 * runs a full AiTaskRunner and checks the answer and the logged record. The second calls the
 * provider directly, so there are no retries and no log, and checks the error code, transient flag
 * and retry-after detail. xUnit makes a new instance for each test, so each test gets its own
 * root, and Dispose deletes it.
 */
using Garnorix.MailAi.Ai;
using Garnorix.MailAi.Ai.Providers;
using Garnorix.MailAi.Application;
using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Settings;
using Garnorix.MailAi.Storage;
using Garnorix.MailAi.Stubs;

namespace Garnorix.MailAi.Tests.Ai;

/// <summary>
/// The OpenAI-compatible and Anthropic providers, configured and keyed as AppConfigLoader reads them,
/// against the providers' stand-in on 127.0.0.1 (it answers "model: first line of the user prompt").
/// </summary>
public sealed class HttpProviderTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each instance gets its own folder
    /// name.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "garnorix-ai-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// One row reads its key from the environment and the other from the secret store, so both ways
    /// of finding the key are used.
    /// </summary>
    [Theory]
    [InlineData("openai_compatible", false)]
    [InlineData("anthropic", true)]
    public async Task Runner_sends_the_masked_prompt_with_the_configured_model_and_key_and_unmasks_the_answer(string kind, bool keyInSecretStore)
    {
        await using var stub = await StubServer.StartAsync();
        var log = new AiTaskRunnerTests.MemoryLog();
        // The source not under test is given null, so the run can only succeed if the configured
        // source is read.
        var runner = new AiTaskRunner(await CreateAsync(stub, kind, keyInSecretStore ? null : "sk-env", keyInSecretStore ? "sk-stored" : null),
            new AiPolicy(), new UnlimitedUsageGate(), log, TimeProvider.System);

        var result = await runner.RunAsync(new AiTaskRequest
        {
            Operation = AiOperationType.MessageSummary, IdempotencyKey = "k", Subject = "Faktura dla jan.kowalski@example.com", Content = "Proszę o zapłatę.",
        }, new PrivacySettings { AiEnabled = true });

        // The expected text shows that the first line of the prompt is "Subject: " followed by the
        // subject, and that the runner put the original address back into the answer.
        Assert.Equal("model-x: Subject: Faktura dla jan.kowalski@example.com", result.Content);
        var record = Assert.Single(log.Records);
        // The stand-in counts the characters it answered: the provider saw only the placeholder.
        Assert.Equal((AiOperationStatus.Succeeded, "model-x", "model-x: Subject: Faktura dla [EMAIL_1]".Length), (record.Status, record.Model, (int)record.OutputTokens));
        // The cost is above zero because the prices of 3 and 15 USD per million tokens are
        // applied.
        Assert.True(record.ActualCostUsd > 0);
    }

    /// <summary>
    /// No stored key is written in any row, so the null key leaves the provider with no key at all.
    /// </summary>
    [Theory]
    [InlineData("openai_compatible", "status-401", "PROVIDER_AUTH_FAILED", false)]
    [InlineData("openai_compatible", "status-429", "PROVIDER_UNAVAILABLE", true)]
    [InlineData("anthropic", "status-503", "PROVIDER_UNAVAILABLE", true)]
    [InlineData("openai_compatible", "status-400", "PROVIDER_REJECTED", false)]
    [InlineData("anthropic", null, "PROVIDER_NOT_CONFIGURED", false)]
    public async Task Provider_maps_each_refusal_to_its_code(string kind, string? key, string code, bool transient)
    {
        await using var stub = await StubServer.StartAsync();
        var provider = await CreateAsync(stub, kind, key, storedKey: null);
        // Built by hand, so no masking is applied before the provider sees the text.
        var input = new PreparedAiInput { Operation = AiOperationType.MessageSummary, Subject = "", Text = "Treść." };

        var error = await Assert.ThrowsAsync<DomainException>(() =>
            provider.CompleteAsync(new AiProviderRequest { Operation = input.Operation, SystemPrompt = "s", UserPrompt = input.Text, Input = input }));

        Assert.Equal((code, transient), (error.Code, error.IsTransient));
        // Only the 429 row expects a retryAfterSeconds detail, of 7. The object? type argument
        // makes the boxed int compare by Equals.
        Assert.Equal<object?>(key == "status-429" ? 7 : null, error.Details.GetValueOrDefault("retryAfterSeconds"));
    }

    /// <summary>The provider as the app builds it: options and key from the environment, or the key from the secret store.</summary>
    private async Task<IAiProviderAdapter> CreateAsync(StubServer stub, string kind, string? envKey, string? storedKey)
    {
        var paths = new AppPaths(_root);
        // The values are nullable so that an absent key can be listed as null. Lookups of names
        // that are not listed also give null.
        var env = new Dictionary<string, string?>
        {
            ["GARNORIX_AI_KIND"] = kind,
            ["GARNORIX_AI_MODEL"] = "model-x",
            ["GARNORIX_AI_BASE_URL"] = new Uri(stub.BaseAddress, kind == "anthropic" ? "anthropic" : "openai").ToString(),
            ["GARNORIX_AI_INPUT_USD_PER_MTOK"] = "3",
            ["GARNORIX_AI_OUTPUT_USD_PER_MTOK"] = "15",
            ["GARNORIX_AI_API_KEY"] = envKey,
        };
        var secrets = new FileSecretStore(Path.Combine(_root, "secrets"));
        // The key is written before the resolver is created. It uses the same key name that the
        // resolver is expected to read.
        if (storedKey is not null) await secrets.SetAsync("garnorix/ai/api-key", storedKey);
        // Load and the key resolver both read the same dictionary through the same lookup.
        return AiProviderFactory.Create(AppConfigLoader.Load(paths, name => env.GetValueOrDefault(name)).Ai,
            apiKey: AppConfigLoader.CreateAiKeyResolver(paths, secrets, name => env.GetValueOrDefault(name)));
    }

    public void Dispose()
    {
        // Deleting recursively also removes the secrets folder and its secrets.json.
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }
}
