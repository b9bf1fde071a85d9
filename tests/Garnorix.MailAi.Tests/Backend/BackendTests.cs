using System.Security.Cryptography;
using Garnorix.MailAi.Ai.Providers;
using Garnorix.MailAi.Application;
using Garnorix.MailAi.Application.Backend;
using Garnorix.MailAi.Application.Services;
using Garnorix.MailAi.Application.Updates;
using Garnorix.MailAi.Diagnostics;
using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Stubs;
using Garnorix.MailAi.Tests.Application;
using Garnorix.MailAi.Windows.ViewModels;

namespace Garnorix.MailAi.Tests.Backend;

/// <summary>Production mode against the stand-in backend, reached only through GARNORIX_BACKEND_URL.</summary>
public sealed class BackendTests
{
    private const string Email = "jan@firma.example";
    private const string Password = "konto-testowe-1";

    /// <summary>A production core on the stub, with a non-mock AI provider (the stub's OpenAI-compatible API).</summary>
    private static Task<TestCore> ProductionAsync(StubServer stub) => TestCore.CreateAsync(
        environment: new Dictionary<string, string>
        {
            ["GARNORIX_MODE"] = "production",
            ["GARNORIX_BACKEND_URL"] = stub.BaseAddress.ToString(),
            ["GARNORIX_AI_API_KEY"] = "test-key",
        },
        options: o => o with
        {
            Ai = new AiProviderOptions
            {
                Kind = "openai_compatible", Model = "gpt-test", BaseUrl = stub.BaseAddress + "openai",
                InputUsdPerMillionTokens = 1m, OutputUsdPerMillionTokens = 2m,
            },
        });

    private static async Task<TestCore> RegisteredAsync(StubServer stub)
    {
        var test = await ProductionAsync(stub);
        await test.Core.BackendAccount!.RegisterAsync(Email, Password);
        return test;
    }

    private static async Task<AiRunRequest> SummaryRequestAsync(TestCore test)
    {
        var account = await test.AddSandboxMailboxAsync();
        var invoice = await test.InboxMessageAsync(account.Id, "Faktura");
        return new AiRunRequest { MessageId = invoice.Id, Operation = AiOperationType.MessageSummary, UserConfirmedPreview = true };
    }

    [Fact]
    public async Task Register_sign_in_again_and_sign_out_with_the_device_registered()
    {
        await using var stub = await StubServer.StartAsync();
        using var test = await ProductionAsync(stub);
        var state = stub.Backend;
        var account = test.Core.BackendAccount!;
        var form = new MainViewModel(test.Core).Account;
        (form.Email, form.Password) = ("jan", Password);
        await form.RegisterCommand.ExecuteAsync(null);

        var registered = await account.RegisterAsync(Email, Password);
        var device = Assert.Single(state.Devices.Values);
        await account.SignOutAsync();
        var signedOut = await test.Core.BackendSession!.GetIdentityAsync();
        var wrong = await Assert.ThrowsAsync<DomainException>(() => account.SignInAsync(Email, "inne-haslo-22"));
        var again = await account.SignInAsync(Email, Password);
        var overview = await account.GetOverviewAsync(refresh: true);

        Assert.Equal("Sprawdź wprowadzone dane. Pole: adres e-mail. (kod: VALIDATION_FAILED)", form.FormError);
        Assert.Equal(registered.UserId, device.UserId);
        Assert.Null(signedOut);
        Assert.Equal("INVALID_CREDENTIALS", wrong.Code);
        Assert.Equal((registered.UserId, Email), (again.UserId, overview.Identity!.Email));
        Assert.Equal(device, Assert.Single(state.Devices.Values));
        Assert.Equal(("free", false), (overview.Entitlement!.PlanCode, overview.Entitlement.AiAllowed));
    }

    [Fact]
    public async Task Unpaid_ai_run_is_refused_and_recorded_blocked_while_mail_keeps_working()
    {
        await using var stub = await StubServer.StartAsync();
        using var test = await RegisteredAsync(stub);
        var request = await SummaryRequestAsync(test);

        var refused = await Assert.ThrowsAsync<DomainException>(() => test.Core.Ai.RunAsync(request));
        var checkout = await Assert.ThrowsAsync<DomainException>(() => test.Core.BackendAccount!.GetCheckoutUrlAsync("pro"));
        var sync = await test.Core.Sync.SyncAccountAsync((await test.Core.Accounts.ListAsync())[0].Id);
        var detail = await test.Core.Mailbox.GetDetailAsync(request.MessageId);
        var record = Assert.Single(await test.Core.Store.Operations.ListAsync(DateTimeOffset.MinValue, DateTimeOffset.MaxValue));

        Assert.Equal("LIMIT_EXCEEDED", refused.Code);
        Assert.Equal((AiOperationStatus.Blocked, "LIMIT_EXCEEDED", false), (record.Status, record.ErrorCode, record.IsMock));
        Assert.Equal("PAID_PLANS_DISABLED", checkout.Code);
        Assert.True(sync.Completed);
        Assert.NotEmpty(detail.Body.Text);
    }

    [Fact]
    public async Task Paid_run_reserves_completes_and_metering_sync_delivers_its_usage_record()
    {
        await using var stub = await StubServer.StartAsync();
        using var test = await RegisteredAsync(stub);
        var state = stub.Backend;
        var request = await SummaryRequestAsync(test);
        state.SetPaidPlan(Email, monthlyAiOperations: 5);
        state.UsageReportsUnavailable = true;

        var run = await test.Core.Ai.RunAsync(request);
        var pending = await test.Core.Store.Operations.ListUnmeteredAsync(10);
        state.UsageReportsUnavailable = false;
        var sync = await test.Core.MeteringSync!.SyncAsync();

        var key = run.Task.Record.IdempotencyKey;
        Assert.Equal((AiOperationStatus.Succeeded, false), (run.Task.Record.Status, run.Task.Record.IsMock));
        Assert.Contains(key, state.Accounts[Email].Reserved);
        Assert.Equal(key, Assert.Single(pending).IdempotencyKey);
        Assert.Equal(1, sync.Delivered);
        Assert.Equal("succeeded", state.UsageRecords[key].Outcome);
        Assert.Empty(await test.Core.Store.Operations.ListUnmeteredAsync(10));
    }

    [Fact]
    public async Task Email_verification_and_password_reset_take_the_mailed_codes()
    {
        await using var stub = await StubServer.StartAsync();
        using var test = await RegisteredAsync(stub);
        var state = stub.Backend;
        var account = test.Core.BackendAccount!;

        await account.RequestEmailVerificationAsync();
        var wrongCode = await Assert.ThrowsAsync<DomainException>(() => account.ConfirmEmailVerificationAsync("AAAA-AAAA"));
        await account.ConfirmEmailVerificationAsync(state.SentCodes[Email]);
        var verified = (await test.Core.Entitlements.GetCachedAsync())!.EmailVerified;
        await account.SignOutAsync();
        await account.RequestPasswordResetAsync(Email);
        await account.ConfirmPasswordResetAsync(Email, state.SentCodes[Email], "nowe-haslo-2026");
        var oldPassword = await Assert.ThrowsAsync<DomainException>(() => account.SignInAsync(Email, Password));
        var signedIn = await account.SignInAsync(Email, "nowe-haslo-2026");

        Assert.Equal("INVALID_VERIFICATION_CODE", wrongCode.Code);
        Assert.True(verified);
        Assert.Equal("INVALID_CREDENTIALS", oldPassword.Code);
        Assert.Equal(Email, signedIn.Email);
    }

    [Fact]
    public async Task Support_ticket_carries_a_clean_diagnostic_package()
    {
        await using var stub = await StubServer.StartAsync();
        using var test = await RegisteredAsync(stub);

        var ticket = await test.Core.BackendAccount!.SubmitSupportTicketAsync("Synchronizacja", "Skrzynka przestała się synchronizować.", attachDiagnostics: true);

        var (stored, package) = Assert.Single(stub.Backend.Tickets);
        Assert.True(ticket.HasDiagnosticPackage);
        Assert.Equal(ticket.Id, stored.Id);
        Assert.Empty(DiagnosticPackage.Scan(package!));
    }

    [Fact]
    public async Task Backend_check_is_ok_and_offline_once_the_stand_in_is_down()
    {
        var stub = await StubServer.StartAsync();
        using var test = await ProductionAsync(stub);

        var up = (await test.Core.Diagnostics.RunChecksAsync()).Single(c => c.Name == "backend");
        await stub.DisposeAsync();
        var down = (await test.Core.Diagnostics.RunChecksAsync()).Single(c => c.Name == "backend");
        var online = await test.Core.Connectivity.CheckAsync();

        Assert.Equal(CheckStatus.Ok, up.Status);
        Assert.Equal(CheckStatus.Failed, down.Status);
        Assert.EndsWith("OFFLINE", down.Detail);
        Assert.False(online);
    }

    [Fact]
    public async Task Update_is_offered_only_when_set_and_its_download_is_verified_by_sha256()
    {
        await using var stub = await StubServer.StartAsync();
        using var test = await ProductionAsync(stub);
        var state = stub.Backend;
        var updates = test.Core.Updates!;
        var package = RandomNumberGenerator.GetBytes(4096);

        var current = await updates.CheckAsync();
        state.OfferUpdate("999.0.0", package);
        var offered = await updates.CheckAsync();
        var path = await updates.DownloadAsync(offered);
        state.OfferUpdate("999.0.1", package, sha256: new string('0', 64));
        var tampered = await updates.CheckAsync();
        var refused = await Assert.ThrowsAsync<DomainException>(() => updates.DownloadAsync(tampered));

        Assert.Equal(UpdateState.UpToDate, current.State);
        Assert.Equal((UpdateState.Available, "999.0.0"), (offered.State, offered.LatestVersion));
        Assert.Equal(package, await File.ReadAllBytesAsync(path));
        Assert.Equal(AppErrorCode.UpdateVerificationFailed, refused.Code);
        Assert.Equal([path], Directory.GetFiles(test.Paths.UpdatesDirectory));
    }
}
