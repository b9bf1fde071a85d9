/*
 * Checks the local data controls: privacy settings that persist, clearing the AI and body caches,
 * turning body caching off, and deleting all mail data. It also checks the diagnostics package,
 * whose JSON must keep domains but drop mailbox addresses. Both tests set up their state through
 * the services, then read the store and files directly.
 */
using System.IO.Compression;
using Garnorix.MailAi.Application.Services;
using Garnorix.MailAi.Diagnostics;
using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Domain.Mail;

namespace Garnorix.MailAi.Tests.Application;

public sealed class LocalDataTests
{
    [Fact]
    public async Task Privacy_settings_are_kept_caches_cleared_and_mail_data_deleted()
    {
        using var test = await TestCore.CreateAsync();
        // Read before AddSandboxMailboxAsync completes onboarding, so it is expected to be false
        // here and true at the end.
        var notOnboarded = await test.Core.Onboarding.IsCompletedAsync();
        var account = await test.AddSandboxMailboxAsync();
        var invoice = await test.InboxMessageAsync(account.Id, "Faktura");
        await test.Core.Ai.RunAsync(new AiRunRequest { MessageId = invoice.Id, Operation = AiOperationType.MessageSummary, UserConfirmedPreview = true });

        // Each clear reports one removed item, as the assertion below expects.
        var clearedAi = await test.Core.Privacy.ClearAiCacheAsync();
        var clearedBodies = await test.Core.Privacy.ClearBodyCacheAsync();
        // Opening the message caches its body again, which gives the count of 1 before caching is
        // turned off.
        await test.Core.Mailbox.GetDetailAsync(invoice.Id);
        var cachedBefore = await test.Core.Store.Bodies.CountAsync();
        // Saving CacheMessageBodies as false empties the body cache straight away, and the next
        // open reads from the server without storing the body.
        await test.Core.Privacy.SaveAsync((await test.Core.Privacy.GetAsync()) with { CacheMessageBodies = false, AutoAnalysisEnabled = true });
        var cachedAfter = await test.Core.Store.Bodies.CountAsync();
        var opened = await test.Core.Mailbox.GetDetailAsync(invoice.Id);
        var saved = await test.Core.Privacy.GetAsync();
        var deleted = await test.Core.Privacy.DeleteAllMailDataAsync();

        Assert.Equal((false, true), (notOnboarded, await test.Core.Onboarding.IsCompletedAsync()));
        Assert.Equal((1, 1), (clearedAi.Removed, clearedBodies.Removed));
        // Clearing the AI cache also reset the message's AnalysisStatus and left it with no
        // artifacts.
        Assert.Equal(AnalysisStatus.NotAnalyzed, opened.Message.AnalysisStatus);
        Assert.Empty(opened.Artifacts);
        Assert.Equal((1, 0, BodySource.Server), (cachedBefore, cachedAfter, opened.Body.Source));
        Assert.Equal(0, await test.Core.Store.Bodies.CountAsync());
        // EffectiveAutoAnalysis is true here because AI was turned on at onboarding and
        // AutoAnalysisEnabled is set.
        Assert.Equal((true, false, true), (saved.AiEnabled, saved.CacheMessageBodies, saved.EffectiveAutoAnalysis));
        // One account is removed, and with it go the account list entry and its messages.
        Assert.Equal(1, deleted.Removed);
        Assert.Empty(await test.Core.Accounts.ListAsync());
        Assert.Null(await test.Core.Store.Messages.GetAsync(invoice.Id));
    }

    [Fact]
    public async Task Diagnostics_check_every_part_and_export_a_package_without_addresses()
    {
        using var test = await TestCore.CreateAsync();
        await test.AddSandboxMailboxAsync();
        await test.Core.Accounts.AddSandboxAccountAsync("Zepsuta", "fail-auth@zepsuta.example");

        var checks = await test.Core.Diagnostics.RunChecksAsync();
        var path = await test.Core.Diagnostics.ExportPackageAsync(checks);
        var package = await File.ReadAllBytesAsync(path);
        using var reader = new StreamReader(new ZipArchive(new MemoryStream(package)).GetEntry("diagnostics.json")!.Open());
        var json = await reader.ReadToEndAsync();

        // The checks come in a fixed order, with one entry for each mail account. In sandbox mode
        // the backend check is Skipped, the broken account fails with PROVIDER_AUTH_FAILED, and
        // the other five are Ok.
        Assert.Equal(["database", "secret-store", "backend", "mail #1 (mock)", "mail #2 (mock)", "ai-config", "background-service"],
            checks.Select(c => c.Name));
        Assert.Equal(CheckStatus.Skipped, checks[2].Status);
        Assert.Single(checks, c => c.Status == CheckStatus.Failed && c.Detail == "PROVIDER_AUTH_FAILED");
        Assert.Equal(5, checks.Count(c => c.Status == CheckStatus.Ok));
        Assert.Equal(test.Paths.DiagnosticsDirectory, Path.GetDirectoryName(path));
        // Scan finds nothing in the exported zip, and the JSON keeps the broken account's domain
        // but not the part before the @.
        Assert.Empty(DiagnosticPackage.Scan(package));
        Assert.Contains("zepsuta.example", json);
        Assert.DoesNotContain("fail-auth@", json);
        // The checks must leave nothing containing probe in the secrets file.
        Assert.DoesNotContain("probe", File.ReadAllText(test.SecretsFile));
    }
}
