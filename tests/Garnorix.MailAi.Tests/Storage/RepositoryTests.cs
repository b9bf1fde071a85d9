/*
 * Exercises the LocalStore repositories on a fresh temporary store, which the field creates and
 * Dispose deletes. Covered: message upsert keyed by server id, reconciliation against the server's
 * id list, settings including a corrupt row, the privacy clearing steps, and AI operation records
 * with idempotency, summaries and metering. Rows are seeded through the TempStore helpers, and
 * Dapper runs raw SQL to insert a corrupt value or to read stored bytes.
 */
using Dapper;
using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Mail;
using Garnorix.MailAi.Domain.Settings;

namespace Garnorix.MailAi.Tests.Storage;

public sealed class RepositoryTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder and database.
    /// </summary>
    private readonly TempStore _temp = new();

    public void Dispose() => _temp.Dispose();

    [Fact]
    public async Task Messages_UpsertByServerId_ReconcileMarksAndRestores_CountsKeepDrafted()
    {
        var store = await _temp.OpenAsync();
        var (account, folder) = await TempStore.AddFolderAsync(store);
        var c = TempStore.Message(folder, "c");
        // Results are (inserted, updated): three new server ids give three inserts.
        Assert.Equal(new(3, 0), await store.Messages.UpsertAsync([TempStore.Message(folder, "a"), TempStore.Message(folder, "b"), c]));
        var again = TempStore.Message(folder, "a", "Changed");
        // Upserting "a" again, with a new local Id and subject, updates the existing row. The
        // search finds it by the new subject and it keeps the first Id, so rows are keyed by
        // server id, not by local Id.
        Assert.Equal(new(0, 1), await store.Messages.UpsertAsync([again]));
        var a = Assert.Single(await store.Messages.SearchAsync(account.Id, "changed", 10));
        Assert.NotEqual(again.Id, a.Id);

        var now = DateTimeOffset.UtcNow;
        // With only "a" on the server, b and c are marked as server-deleted, giving (2, 0). The
        // folder count drops to 1, so marked messages are not counted.
        Assert.Equal(new(2, 0), await store.Messages.ReconcileWithServerAsync(folder.Id, ["a"], now));
        Assert.Equal(1, await store.Messages.CountByFolderAsync(folder.Id));
        // Listing b again restores it, giving (0, 1); the duplicate "b" is counted once.
        Assert.Equal(new(0, 1), await store.Messages.ReconcileWithServerAsync(folder.Id, ["a", "b", "b"], now));
        // The restored b still has its stored snippet, so marking it kept the row rather than
        // deleting it.
        Assert.Equal("snippet of b", (await store.Messages.ListByFolderAsync(folder.Id, 0, 10)).Single(m => m.ProviderMessageId == "b").Snippet);

        // A message gone from the server stays while a draft replies to it.
        await store.Drafts.SaveAsync(DraftReply.Create(c.Id, "Draft text", DraftAuthor.User, TimeProvider.System));
        // The count is 3 although c is still marked server-deleted, because a draft now refers to
        // it.
        Assert.Equal(3, Assert.Single(await store.Folders.ListWithCountsAsync(account.Id)).MessageCount);
        // Even with a cutoff a day after the marking, nothing is purged while c's draft exists.
        Assert.Equal(0, await store.Messages.PurgeServerDeletedAsync(account.Id, now.AddDays(1)));
    }

    [Fact]
    public async Task Settings_RoundTrip_DefaultPrivacy_AndCorruptValue()
    {
        var store = await _temp.OpenAsync();
        // A new store has no mailbox settings but does return privacy settings.
        Assert.Null(await store.Settings.GetMailboxAsync());
        var privacy = await store.Settings.GetPrivacyAsync();
        // Flipping whatever value comes back keeps the test independent of the default.
        var changed = privacy with { AiEnabled = !privacy.AiEnabled };
        await store.Settings.SetPrivacyAsync(changed);
        Assert.Equal(changed.AiEnabled, (await store.Settings.GetPrivacyAsync()).AiEnabled);
        await store.Settings.SetAsync("last_sync_summary", new Dictionary<string, int> { ["inserted"] = 4 });
        Assert.Equal(4, (await store.Settings.GetAsync<Dictionary<string, int>>("last_sync_summary"))!["inserted"]);
        await store.Settings.DeleteAsync("last_sync_summary");
        Assert.Null(await store.Settings.GetAsync<Dictionary<string, int>>("last_sync_summary"));

        // A mailbox value that is not valid JSON is written directly; reading it must fail with
        // STORAGE_FAILURE rather than return null.
        await using (var connection = await store.Database.OpenAsync())
            await connection.ExecuteAsync("INSERT INTO settings (key, value, updated_at) VALUES ('mailbox', '{broken', '')");
        Assert.Equal("STORAGE_FAILURE", (await Assert.ThrowsAsync<DomainException>(() => store.Settings.GetMailboxAsync())).Code);
    }

    [Fact]
    public async Task PrivacyClearing_RemovesBodiesArtifactsAndAccountData()
    {
        var store = await _temp.OpenAsync();
        var (account, folder) = await TempStore.AddFolderAsync(store);
        var message = TempStore.Message(folder, "a") with { AnalysisStatus = AnalysisStatus.Completed };
        await store.Messages.UpsertAsync([message]);
        await store.Bodies.SaveAsync(new MailMessageBody { MessageId = message.Id, PlainText = "secret body text", FetchedAt = DateTimeOffset.UtcNow });
        await store.Artifacts.AddAsync(new AiArtifact { Id = Guid.NewGuid(), MessageId = message.Id, ArtifactType = AiArtifactType.Summary, Content = "summary", Model = "mock", CreatedAt = DateTimeOffset.UtcNow });

        Assert.Equal("secret body text", (await store.Bodies.GetAsync(message.Id))!.PlainText);
        await using (var connection = await store.Database.OpenAsync())
        {
            // The body column is read raw to check that the stored bytes do not contain the plain
            // text.
            var raw = await connection.ExecuteScalarAsync<byte[]>("SELECT body FROM mail_message_bodies");
            Assert.DoesNotContain("secret body", System.Text.Encoding.UTF8.GetString(raw!));
        }

        // Artifacts and analysis status are cleared by separate calls; after both, the message
        // reads NotAnalyzed.
        Assert.Equal(1, await store.Artifacts.ClearAllAsync());
        await store.Messages.ResetAnalysisStatusAsync(DateTimeOffset.UtcNow);
        Assert.Equal(AnalysisStatus.NotAnalyzed, (await store.Messages.GetAsync(message.Id))!.AnalysisStatus);
        Assert.Equal(1, await store.Bodies.ClearAllAsync());

        // A body is saved again so that deleting the account has a body to take with it.
        // Afterwards the message, every body and the folder are gone.
        await store.Bodies.SaveAsync(new MailMessageBody { MessageId = message.Id, PlainText = "again", FetchedAt = DateTimeOffset.UtcNow });
        Assert.True(await store.Accounts.DeleteAsync(account.Id));
        await store.Database.CompactAsync();
        Assert.Null(await store.Messages.GetAsync(message.Id));
        Assert.Equal(0, await store.Bodies.CountAsync());
        Assert.Null(await store.Folders.GetAsync(folder.Id));
    }

    [Fact]
    public async Task Operations_IdempotentSummaryAndUnmeteredList()
    {
        var store = await _temp.OpenAsync();
        var from = DateTimeOffset.UtcNow.AddMinutes(-1);
        // Worked totals: four records are stored, because the duplicate key is refused. Two
        // succeeded (one of them the mock), one failed and one was blocked.
        var real = Record(AiOperationType.MessageSummary, AiOperationStatus.Succeeded, 0.02m, 100);
        Assert.True(await store.Operations.AddAsync(real));
        // The same IdempotencyKey under a new Id is refused, returning false, and adds no row.
        Assert.False(await store.Operations.AddAsync(real with { Id = Guid.NewGuid() }));
        await store.Operations.AddAsync(Record(AiOperationType.MessageSummary, AiOperationStatus.Failed, null, 300));
        await store.Operations.AddAsync(Record(AiOperationType.Classification, AiOperationStatus.Succeeded, 0.01m, 50) with { IsMock = true });
        await store.Operations.AddAsync(Record(AiOperationType.CreateDraft, AiOperationStatus.Blocked, null, 0));
        var to = DateTimeOffset.UtcNow.AddMinutes(1);

        var summary = await store.Operations.SummarizeAsync(from, to);
        Assert.Equal((4, 2, 1), (summary.Operations, summary.Succeeded, summary.Failed));
        var messageSummary = summary.ByType.Single(t => t.OperationType == AiOperationType.MessageSummary);
        // MessageSummary: the real record costs 0.02 and the failed one has no actual cost, so its
        // estimated 0.03 is counted, giving 0.05. Durations 100 and 300 ms average to 200.
        Assert.Equal((2, 0.05m, 200d), (messageSummary.Count, messageSummary.CostUsd, messageSummary.AverageDurationMs));
        // Both successes count here, the mock classification included.
        Assert.Equal(2, await store.Operations.CountSucceededAsync(from, to));

        // The two unmetered records are the real success and the failed summary. After the real
        // one is marked, only the failed one is left, so the mock and the blocked records are
        // never listed.
        var unmetered = await store.Operations.ListUnmeteredAsync();
        Assert.Equal(2, unmetered.Count);
        await store.Operations.MarkMeteredAsync(real.Id);
        Assert.Equal(AiOperationStatus.Failed, Assert.Single(await store.Operations.ListUnmeteredAsync()).Status);
    }

    /// <summary>
    /// Each record gets a fresh IdempotencyKey, so only a deliberate copy collides. Every record's
    /// estimated cost is 0.03.
    /// </summary>
    private static AiOperationRecord Record(AiOperationType type, AiOperationStatus status, decimal? actual, long durationMs) => new()
    {
        Id = Guid.NewGuid(),
        IdempotencyKey = Guid.NewGuid().ToString("N"),
        OperationType = type,
        Model = "model",
        Status = status,
        InputTokens = 10,
        OutputTokens = 5,
        EstimatedCostUsd = 0.03m,
        ActualCostUsd = actual,
        DurationMs = durationMs,
        CreatedAt = DateTimeOffset.UtcNow,
    };
}
