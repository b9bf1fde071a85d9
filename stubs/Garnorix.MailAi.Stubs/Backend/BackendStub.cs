// Stand-in for the vendor's backend HTTP API (sign-in and billing service): answers unpaid.
// Accounts, tokens, devices, tickets and usage are kept in memory from what clients send. Every account has the
// free plan (AI not allowed, reservations refused with LIMIT_EXCEEDED, checkout refused); only a test's own
// in-process call (BackendStubState.SetPaidPlan) gives one a paid plan. No update is offered unless a test calls OfferUpdate;
// usage reports are refused only while a test sets UsageReportsUnavailable.
using System.Security.Cryptography;
using System.Text.Json;
using Garnorix.MailAi.Domain.Contracts;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Limits;
using Garnorix.MailAi.Domain.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Garnorix.MailAi.Stubs;

public static class BackendStub
{
    /// <summary>Maps the endpoints; the state they keep is returned for a test to read or set.</summary>
    public static BackendStubState Map(WebApplication app)
    {
        var s = new BackendStubState();

        var v1 = app.MapGroup("/v1").AddEndpointFilter(async (context, next) =>
        {
            try
            {
                return await next(context);
            }
            catch (DomainException ex)
            {
                var status = ex.Code switch
                {
                    "UNAUTHORIZED" or "INVALID_CREDENTIALS" or "INVALID_REFRESH_TOKEN" => 401,
                    "LIMIT_EXCEEDED" or "PAID_PLANS_DISABLED" or "DEVICE_NOT_ACTIVE" => 403,
                    "EMAIL_ALREADY_REGISTERED" => 409,
                    "SERVICE_UNAVAILABLE" => 503,
                    _ => 400,
                };
                return Results.Json(ex.ToError(), JsonDefaults.Options, statusCode: status);
            }
        });

        v1.MapGet("/health", () => Json(Health()));
        v1.MapGet("/health/ready", () => Json(Health()));
        v1.MapGet("/config", (HttpRequest r) => Json(new AppConfigResponse
        {
            Environment = "stand-in",
            MinimumClientVersion = "0.0.0",
            LatestClientVersion = s.Update?.Version ?? "0.0.0",
            UpdateUrl = s.Update is null ? null : $"{r.Scheme}://{r.Host}/updates/package",
            UpdateSha256 = s.Update?.Sha256,
            AiEnabled = true,
            EmailFlowsEnabled = true,
            AiProxyEnabled = true,
            ServerTime = DateTimeOffset.UtcNow,
        }));
        app.MapGet("/updates/package", () => s.Update is { } u ? Results.Bytes(u.Package, "application/octet-stream") : Results.NotFound());

        v1.MapPost("/auth/register", async (HttpRequest r) =>
        {
            var req = (await Body<RegisterRequest>(r)).Validated();
            lock (s)
            {
                if (s.Accounts.ContainsKey(req.Email))
                    throw new DomainException("EMAIL_ALREADY_REGISTERED", "This e-mail address already has an account.");
                s.Accounts[req.Email] = new StubAccount(Guid.NewGuid(), req.Email) { Password = req.Password };
                return Json(s.Issue(s.Accounts[req.Email]));
            }
        });
        v1.MapPost("/auth/login", async (HttpRequest r) =>
        {
            var req = (await Body<LoginRequest>(r)).Validated();
            lock (s)
            {
                if (!s.Accounts.TryGetValue(req.Email, out var account) || account.Password != req.Password)
                    throw new DomainException("INVALID_CREDENTIALS", "The e-mail address or password is wrong.");
                return Json(s.Issue(account));
            }
        });
        v1.MapPost("/auth/refresh", async (HttpRequest r) =>
        {
            var req = (await Body<RefreshRequest>(r)).Validated();
            lock (s)
            {
                // Single-use: the old refresh token goes with this call.
                if (!s.RefreshTokens.Remove(req.RefreshToken, out var account))
                    throw new DomainException("INVALID_REFRESH_TOKEN", "The session has expired.");
                return Json(s.Issue(account));
            }
        });
        v1.MapPost("/auth/logout", async (HttpRequest r) =>
        {
            var req = await Body<RefreshRequest>(r);
            lock (s) s.RefreshTokens.Remove(req.RefreshToken);
            return Results.NoContent();
        });
        v1.MapPost("/auth/password-reset", async (HttpRequest r) =>
        {
            var req = (await Body<PasswordResetRequest>(r)).Validated();
            // The same answer whether or not the address has an account.
            lock (s) if (s.Accounts.ContainsKey(req.Email)) s.SentCodes[req.Email] = NewCode();
            return Results.Accepted();
        });
        v1.MapPost("/auth/password-reset/confirm", async (HttpRequest r) =>
        {
            var req = (await Body<PasswordResetConfirmRequest>(r)).Validated();
            lock (s)
            {
                if (!s.SentCodes.TryGetValue(req.Email, out var code) || code != req.Code)
                    throw new DomainException("INVALID_VERIFICATION_CODE", "The code is not valid or has expired.");
                s.SentCodes.Remove(req.Email);
                s.Accounts[req.Email].Password = req.NewPassword;
            }
            return Results.NoContent();
        });
        v1.MapPost("/auth/verify-email", (HttpRequest r) =>
        {
            lock (s) s.SentCodes[s.User(r).Email] = NewCode();
            return Results.Accepted();
        });
        v1.MapPost("/auth/verify-email/confirm", async (HttpRequest r) =>
        {
            var req = (await Body<VerifyEmailConfirmRequest>(r)).Validated();
            lock (s)
            {
                var account = s.User(r);
                if (!s.SentCodes.TryGetValue(account.Email, out var code) || code != req.Code)
                    throw new DomainException("INVALID_VERIFICATION_CODE", "The code is not valid or has expired.");
                s.SentCodes.Remove(account.Email);
                account.EmailVerified = true;
            }
            return Results.NoContent();
        });

        v1.MapPost("/devices", async (HttpRequest r) =>
        {
            var req = (await Body<RegisterDeviceRequest>(r)).Validated();
            lock (s)
            {
                var account = s.User(r);
                var device = s.Devices.Values.FirstOrDefault(d => d.UserId == account.UserId && d.Fingerprint == req.DeviceFingerprintHash)
                    ?? new StubDevice(Guid.NewGuid(), account.UserId, req.DeviceFingerprintHash, req.DeviceName, DateTimeOffset.UtcNow);
                s.Devices[device.Id] = device;
                return Json(new DeviceDto { Id = device.Id, DeviceName = device.Name, Status = "active", CreatedAt = device.CreatedAt });
            }
        });

        v1.MapGet("/entitlements", (HttpRequest r) =>
        {
            lock (s)
            {
                var account = s.User(r);
                var now = DateTimeOffset.UtcNow;
                var periodStart = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, TimeSpan.Zero);
                var limit = account.PaidPlan?.MonthlyAiOperations ?? 0;
                return Json(new EntitlementResponse
                {
                    PlanCode = account.PaidPlan?.Code ?? "free",
                    PlanName = account.PaidPlan?.Name ?? "Free",
                    Status = SubscriptionStatus.Active,
                    Usage = new UsageDto
                    {
                        Limit = limit, Used = account.Reserved.Count, Remaining = Math.Max(0, limit - account.Reserved.Count),
                        PeriodStart = periodStart,
                        PeriodEnd = periodStart.AddMonths(1),
                    },
                    MaxDevices = account.PaidPlan?.MaxDevices ?? 1,
                    AiAllowed = account.PaidPlan is not null,
                    EmailVerified = account.EmailVerified,
                    CacheValidUntil = now.AddHours(6),
                    ServerTime = now,
                });
            }
        });
        v1.MapGet("/plans", (HttpRequest r) =>
        {
            lock (s) s.User(r);
            return Json(new PlansResponse { PaidPlansEnabled = false });
        });
        v1.MapPost("/billing/checkout", (HttpRequest r) => Refuse(s, r));
        v1.MapPost("/billing/portal", (HttpRequest r) => Refuse(s, r));

        v1.MapPost("/usage/reserve", async (HttpRequest r) =>
        {
            var req = await Body<ReserveUsageRequest>(r);
            lock (s)
            {
                s.Reserve(s.User(r), req.DeviceId, Key(r));
                return Json(new UsageEventResponse());
            }
        });
        v1.MapPost("/usage", async (HttpRequest r) =>
        {
            var req = await Body<RecordUsageRequest>(r);
            lock (s)
            {
                var account = s.User(r);
                s.ActiveDevice(account, req.DeviceId);
                if (s.UsageReportsUnavailable)
                    throw new DomainException("SERVICE_UNAVAILABLE", "Usage reports cannot be taken now.");
                // A replay under the same key replaces the report; it is never counted twice.
                s.UsageRecords[Key(r)] = req;
                return Json(new UsageEventResponse());
            }
        });
        v1.MapPost("/ai/complete", async (HttpRequest r) =>
        {
            var req = (await Body<AiCompletionRequest>(r)).Validated();
            var key = Key(r);
            lock (s)
            {
                var replayed = s.Reserve(s.User(r), req.DeviceId, key);
                var text = AiProviderStub.Answer("stand-in-proxy", req.UserPrompt, req.MaxOutputTokens);
                return Json(new AiCompletionResponse
                {
                    Text = text, Model = "stand-in-proxy", InputTokens = (req.SystemPrompt.Length + req.UserPrompt.Length) / 4,
                    OutputTokens = text.Length / 4, ActualCostUsd = 0m, ProviderRequestId = "stand-in-" + key, Replayed = replayed,
                });
            }
        });

        v1.MapPost("/tickets", async (HttpRequest r) =>
        {
            var req = await Body<CreateTicketRequest>(r);
            lock (s)
            {
                s.User(r);
                var package = req.DiagnosticPackageConsent && req.DiagnosticPackageBase64 is { } b64 ? Convert.FromBase64String(b64) : null;
                var now = DateTimeOffset.UtcNow;
                var ticket = new TicketResponse
                {
                    Id = Guid.NewGuid(), Status = TicketStatuses.Open, Subject = req.Subject, Description = req.Description,
                    HasDiagnosticPackage = package is { Length: > 0 }, CreatedAt = now, UpdatedAt = now,
                };
                s.Tickets.Add((ticket, package));
                return Json(ticket);
            }
        });

        return s;
    }

    private static HealthResponse Health() => new() { Status = "ready", Version = "stand-in", ServerTime = DateTimeOffset.UtcNow };

    private static IResult Json(object value) => Results.Json(value, JsonDefaults.Options);

    private static IResult Refuse(BackendStubState s, HttpRequest r)
    {
        lock (s) s.User(r);
        throw new DomainException("PAID_PLANS_DISABLED", "Paid plans are not available.");
    }

    private static string Key(HttpRequest r) => r.Headers["Idempotency-Key"].ToString() is { Length: > 0 } key
        ? key
        : throw new DomainException("IDEMPOTENCY_KEY_REQUIRED", "The Idempotency-Key header is required.");

    private static string NewCode() => RandomNumberGenerator.GetString(EmailCodeRules.Alphabet, EmailCodeRules.Length);

    private static async Task<T> Body<T>(HttpRequest r)
    {
        try
        {
            return await r.ReadFromJsonAsync<T>(JsonDefaults.Options) ?? throw new JsonException();
        }
        catch (JsonException)
        {
            throw new DomainException("VALIDATION_FAILED", "The request body could not be read.");
        }
    }
}

public sealed record StubPlan(string Code, string Name, int MonthlyAiOperations, int MaxDevices);

public sealed record StubDevice(Guid Id, Guid UserId, string Fingerprint, string Name, DateTimeOffset CreatedAt);

public sealed record StubUpdate(string Version, byte[] Package, string Sha256);

public sealed class StubAccount(Guid userId, string email)
{
    public Guid UserId { get; } = userId;
    public string Email { get; } = email;
    public string Password { get; set; } = "";
    public bool EmailVerified { get; set; }
    public StubPlan? PaidPlan { get; set; }
    public HashSet<string> Reserved { get; } = [];
}

/// <summary>What the stand-in backend holds; tests read it and make the only changes no client can make.</summary>
public sealed class BackendStubState
{
    public Dictionary<string, StubAccount> Accounts { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, StubAccount> AccessTokens { get; } = [];
    public Dictionary<string, StubAccount> RefreshTokens { get; } = [];
    public Dictionary<Guid, StubDevice> Devices { get; } = [];
    /// <summary>The stand-in's outbox: the last code "e-mailed" to each address.</summary>
    public Dictionary<string, string> SentCodes { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, RecordUsageRequest> UsageRecords { get; } = [];
    public List<(TicketResponse Ticket, byte[]? Package)> Tickets { get; } = [];
    public StubUpdate? Update { get; private set; }
    /// <summary>Test only: while true, usage reports are refused with SERVICE_UNAVAILABLE (503).</summary>
    public bool UsageReportsUnavailable { get; set; }

    /// <summary>Test only: the account pays for a plan from now on.</summary>
    public void SetPaidPlan(string email, int monthlyAiOperations)
    {
        lock (this) Accounts[email].PaidPlan = new StubPlan("pro", "Pro", monthlyAiOperations, 3);
    }

    /// <summary>Test only: offers <paramref name="package"/> as <paramref name="version"/>, published with its SHA-256 unless another digest is given.</summary>
    public void OfferUpdate(string version, byte[] package, string? sha256 = null)
    {
        lock (this) Update = new StubUpdate(version, package, sha256 ?? Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant());
    }

    internal AuthTokensResponse Issue(StubAccount account)
    {
        var now = DateTimeOffset.UtcNow;
        var tokens = new AuthTokensResponse
        {
            AccessToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)), AccessTokenExpiresAt = now.AddMinutes(15),
            RefreshToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)), RefreshTokenExpiresAt = now.AddDays(30),
            UserId = account.UserId, Email = account.Email,
        };
        AccessTokens[tokens.AccessToken] = account;
        RefreshTokens[tokens.RefreshToken] = account;
        return tokens;
    }

    internal StubAccount User(HttpRequest r)
    {
        var header = r.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) && AccessTokens.TryGetValue(header[7..], out var account)
            ? account
            : throw new DomainException("UNAUTHORIZED", "Sign in to continue.");
    }

    internal void ActiveDevice(StubAccount account, Guid deviceId)
    {
        if (!Devices.TryGetValue(deviceId, out var device) || device.UserId != account.UserId)
            throw new DomainException("DEVICE_NOT_ACTIVE", "This device is not registered to the account.");
    }

    /// <summary>One slot per key; true when the key already had one.</summary>
    internal bool Reserve(StubAccount account, Guid deviceId, string key)
    {
        ActiveDevice(account, deviceId);
        if (account.Reserved.Contains(key))
            return true;
        if (account.PaidPlan is null || account.Reserved.Count >= account.PaidPlan.MonthlyAiOperations)
            throw new DomainException("LIMIT_EXCEEDED", "The AI limit of this plan is used up.");
        account.Reserved.Add(key);
        return false;
    }
}
