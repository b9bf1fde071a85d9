/*
 * Tests that AiTaskRunner retries a retryable provider failure up to its attempt limit and then
 * gives up, that it stops after one call on an authentication failure or an answer it cannot read,
 * that it blocks before any provider call when the usage gate refuses, and that it writes one log
 * record for each run. Each case pairs a FakeProvider, which throws its queued failures in order
 * before answering, with a MemoryLog and a gate, and builds the runner with two attempts.
 */
using Garnorix.MailAi.Ai;
using Garnorix.MailAi.Ai.Providers;
using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Resilience;
using Garnorix.MailAi.Domain.Settings;

namespace Garnorix.MailAi.Tests.Ai;

public sealed class AiTaskRunnerTests
{
    private static readonly PrivacySettings Settings = new() { AiEnabled = true };

    private static readonly AiTaskRequest Request = new()
    {
        Operation = AiOperationType.Classification,
        IdempotencyKey = "key",
        Subject = "Faktura FV/12/2024",
        Content = "W załączniku przesyłam fakturę. Proszę o zapłatę do 15.03.2025.",
    };

    /// <summary>
    /// The last column is the expected provider.Calls: "transient once" fails on call 1 and answers
    /// on call 2, while "transient always" fails both times and stops at MaxAttempts 2.
    /// </summary>
    [Theory]
    [InlineData("transient once", AiOperationStatus.Succeeded, null, 2)]
    [InlineData("transient always", AiOperationStatus.Failed, "PROVIDER_UNAVAILABLE", 2)]
    [InlineData("auth", AiOperationStatus.Failed, "PROVIDER_AUTH_FAILED", 1)]
    [InlineData("unreadable", AiOperationStatus.Failed, "PROVIDER_MALFORMED_RESPONSE", 1)]
    [InlineData("over limit", AiOperationStatus.Blocked, "LIMIT_EXCEEDED", 0)]
    public async Task RunAsync_RetriesTransientErrors_AndRecordsEachOutcome(string scenario, AiOperationStatus status, string? code, int calls)
    {
        var unavailable = new DomainException("PROVIDER_UNAVAILABLE", "down", retryable: true);
        // "unreadable" answers with plain text rather than the JSON the classification needs, so
        // it is expected to fail after its single call.
        var provider = scenario switch
        {
            "transient once" => new FakeProvider("{\"category\":\"invoice\",\"priority\":\"high\"}", unavailable),
            "transient always" => new FakeProvider("unused", unavailable, unavailable),
            "auth" => new FakeProvider("unused", new DomainException("PROVIDER_AUTH_FAILED", "bad key")),
            "unreadable" => new FakeProvider("To chyba faktura."),
            _ => new FakeProvider("unused"),
        };
        var log = new MemoryLog();
        // Only "over limit" gets a SandboxUsageGate, built over the same log with 0 as its last
        // argument; it is expected to refuse before the provider is called.
        var gate = scenario == "over limit" ? new SandboxUsageGate(log, TimeProvider.System, 0) : (IAiUsageGate)new UnlimitedUsageGate();

        // A factory rather than a task, because ThrowsAnyAsync must invoke it itself to catch the
        // exception.
        var run = () => Runner(provider, log, gate).RunAsync(Request, Settings);

        // ThrowsAnyAsync also accepts types derived from DomainException.
        if (code is null) Assert.Equal(MessageCategory.Invoice, (await run()).Classification!.Category);
        else Assert.Equal(code, (await Assert.ThrowsAnyAsync<DomainException>(run)).Code);
        var record = Assert.Single(log.Records);
        // Comparing one tuple checks status, error code and call count in one assertion.
        Assert.Equal((status, code, calls), (record.Status, record.ErrorCode, provider.Calls));
    }

    /// <summary>
    /// The 1 ms base delay keeps the retry between the two attempts short.
    /// </summary>
    private static AiTaskRunner Runner(IAiProviderAdapter provider, MemoryLog log, IAiUsageGate gate) =>
        new(provider, new AiPolicy(), gate, log, TimeProvider.System, new AiRunnerOptions
        {
            Retry = new RetryOptions { MaxAttempts = 2, AttemptTimeout = TimeSpan.FromSeconds(10), BaseDelay = TimeSpan.FromMilliseconds(1) },
        });

    /// <summary>
    /// Calls is incremented before the test, so call n throws failures[n-1] while n is at most
    /// failures.Length. With two failures, calls 1 and 2 throw and only a third call would answer.
    /// </summary>
    private sealed class FakeProvider(string answer, params Exception[] failures) : IAiProviderAdapter
    {
        public int Calls { get; private set; }
        public string ProviderName => "fake";
        public string Model => "fake-1";
        public bool IsMock => false;
        public ModelPricing Pricing => new(1m, 2m);
        public int MaxOutputTokens => 1024;

        public Task<AiProviderResponse> CompleteAsync(AiProviderRequest request, CancellationToken cancellationToken = default) =>
            ++Calls <= failures.Length
                ? Task.FromException<AiProviderResponse>(failures[Calls - 1])
                : Task.FromResult(new AiProviderResponse { Text = answer, Usage = new AiUsage(10, 5) });
    }

    /// <summary>
    /// Internal so that HttpProviderTests can reuse it; AddAsync always reports success.
    /// </summary>
    internal sealed class MemoryLog : IAiOperationLog
    {
        public List<AiOperationRecord> Records { get; } = [];

        public Task<bool> AddAsync(AiOperationRecord record, CancellationToken cancellationToken = default)
        {
            Records.Add(record);
            return Task.FromResult(true);
        }

        /// <summary>
        /// The from and to range is ignored: every succeeded record is counted.
        /// </summary>
        public Task<int> CountSucceededAsync(DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken = default) =>
            Task.FromResult(Records.Count(r => r.Status == AiOperationStatus.Succeeded));
    }
}
