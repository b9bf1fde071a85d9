/*
 * Runs a fixed end-to-end sequence of product steps against the real core services and returns a
 * report of each step's outcome and timing, optionally written to disk as JSON. Each step goes
 * through one local wrapper that times it, records a pass or a failure and rethrows, so the first
 * failure ends the run. Later steps read the account, inbox, invoice and draft that earlier steps
 * stored, so the order of steps matters.
 */
using System.Diagnostics;
using System.Text.Json;
using Garnorix.MailAi.Ai;
using Garnorix.MailAi.Application;
using Garnorix.MailAi.Application.Services;
using Garnorix.MailAi.Diagnostics;
using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Domain.Mail;
using Garnorix.MailAi.Mail;

namespace Garnorix.MailAi.Windows.Infrastructure;

/// <summary>
/// Drives the whole product flow through the real core services and collects a report.
/// </summary>
public static class SmokeRunner
{
    public static async Task<SmokeReport> RunAsync(
        CoreServices core,
        CancellationToken cancellationToken = default)
    {
        var steps = new List<SmokeStep>();
        string? failure = null;

        // Wraps one named step: a success records the action's returned text and the elapsed
        // milliseconds. A failure records the exception description, sets the shared failure text
        // and rethrows, which stops the remaining steps.
        async Task Step(string name, Func<Task<string>> action)
        {
            var watch = Stopwatch.StartNew();
            try
            {
                var result = await action().ConfigureAwait(false);
                steps.Add(new SmokeStep(name, true, result, watch.ElapsedMilliseconds));
            }
            catch (Exception ex)
            {
                steps.Add(new SmokeStep(name, false, SecretRedactor.Describe(ex, 300), watch.ElapsedMilliseconds));
                // Only the first failure is kept; the rethrow below means no later step runs to
                // overwrite it anyway.
                failure ??= $"{name}: {SecretRedactor.Describe(ex, 300)}";
                throw;
            }
        }

        // Filled in by earlier steps and read by later ones through the closures; the
        // null-forgiving uses below rely on the previous step having succeeded.
        MailAccount? account = null;
        MailFolder? inbox = null;
        MailMessage? invoice = null;
        DraftReply? draft = null;

        // Any exception from a step, cancellation included, lands in the catch below after Step
        // has recorded it, so RunAsync returns a report instead of throwing.
        try
        {
            await Step("database", async () =>
            {
                var status = await core.Store.Database.GetStatusAsync(cancellationToken).ConfigureAwait(false);
                Require(status.IsUpToDate, "schema is not up to date");
                return $"schema v{status.CurrentVersion}";
            }).ConfigureAwait(false);

            await Step("onboarding", async () =>
            {
                await core.Onboarding.CompleteAsync(
                    new OnboardingChoices { EnableAi = true }, cancellationToken).ConfigureAwait(false);
                Require(await core.Onboarding.IsCompletedAsync(cancellationToken).ConfigureAwait(false),
                    "onboarding flag missing");
                return "completed with AI enabled";
            }).ConfigureAwait(false);

            await Step("add-sandbox-account", async () =>
            {
                account = await core.Accounts.AddSandboxAccountAsync(cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
                return $"{account.Provider}";
            }).ConfigureAwait(false);

            await Step("sync", async () =>
            {
                var result = await core.Sync.SyncAccountAsync(account!.Id, cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
                // A sync that completes but inserts nothing still counts as a failure, because the
                // later steps need messages to work with.
                Require(result.Completed && result.MessagesInserted > 0, "sync did not complete");
                return $"{result.MessagesInserted} messages in {result.FoldersSynced} folders";
            }).ConfigureAwait(false);

            await Step("folders-and-messages", async () =>
            {
                var folders = await core.Mailbox.ListFoldersAsync(account!.Id, cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
                // First throws if no Inbox folder exists or no message subject contains the
                // ordinal substring, and Step records that as this step's failure.
                inbox = folders.First(f => f.Folder.Kind == FolderKind.Inbox).Folder;
                var messages = await core.Mailbox.ListMessagesAsync(inbox.Id, count: 100, cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
                invoice = messages.First(m => m.Subject.Contains("Faktura", StringComparison.Ordinal));
                return $"{folders.Count} folders, {messages.Count} messages in INBOX";
            }).ConfigureAwait(false);

            await Step("message-detail", async () =>
            {
                var detail = await core.Mailbox.GetDetailAsync(invoice!.Id, cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
                Require(!string.IsNullOrEmpty(detail.Body.Text), "message body is empty");
                return $"body from {detail.Body.Source}";
            }).ConfigureAwait(false);

            await Step("ai-consent-preview", async () =>
            {
                var preview = await core.Ai.PreviewAsync(new AiRunRequest
                {
                    MessageId = invoice!.Id,
                    Operation = AiOperationType.Summarize,
                }, cancellationToken).ConfigureAwait(false);
                // The preview text must not contain this literal, which the message names as the
                // masking check, and the sandbox must be using the mock provider. On success the
                // step returns the masked counts, for example "k1=2, k2=1".
                Require(!preview.RenderedText.Contains("PL61", StringComparison.Ordinal),
                    "IBAN was not masked in the preview");
                Require(preview.Preview.IsMockProvider, "sandbox must use the mock provider");
                return "masked: " + string.Join(", ",
                    preview.Preview.Input.MaskedCounts.Select(c => $"{c.Key}={c.Value}"));
            }).ConfigureAwait(false);

            await Step("ai-summary-and-classification", async () =>
            {
                var summary = await core.Ai.RunAsync(new AiRunRequest
                {
                    MessageId = invoice!.Id,
                    Operation = AiOperationType.Summarize,
                    UserConfirmedPreview = true,
                }, cancellationToken).ConfigureAwait(false);
                var classification = await core.Ai.RunAsync(new AiRunRequest
                {
                    MessageId = invoice.Id,
                    Operation = AiOperationType.Classify,
                    UserConfirmedPreview = true,
                }, cancellationToken).ConfigureAwait(false);
                // The classification result is assumed non-null; if it were null, the
                // NullReferenceException would be recorded as this step's failure.
                Require(classification.Task.Classification!.Category == MessageCategory.Invoice,
                    "expected the invoice category");
                return $"summary {summary.Task.Content.Length} chars; category {classification.Task.Classification!.Category}";
            }).ConfigureAwait(false);

            await Step("ai-draft", async () =>
            {
                var result = await core.Ai.RunAsync(new AiRunRequest
                {
                    MessageId = invoice!.Id,
                    Operation = AiOperationType.Reply,
                    UserConfirmedPreview = true,
                }, cancellationToken).ConfigureAwait(false);
                // A Reply run without a draft is turned into a step failure here rather than left
                // null for the send step.
                draft = result.Draft ?? throw new InvalidOperationException("no draft was created");
                return $"draft {draft.Content.Length} chars, status {draft.Status}";
            }).ConfigureAwait(false);

            await Step("edit-approve-send", async () =>
            {
                // The edit, approve and send calls are chained, each using the id returned by the
                // previous call, so approval applies to the edited draft.
                var edited = await core.Drafts.SaveEditAsync(
                    draft!.Id, "Dzień dobry,\n\npotwierdzam otrzymanie faktury.\n\nPozdrawiam", cancellationToken)
                    .ConfigureAwait(false);
                var approved = await core.Drafts.ApproveAsync(edited.Id, true, cancellationToken).ConfigureAwait(false);
                var sent = await core.Drafts.SendAsync(approved.Id, true, cancellationToken).ConfigureAwait(false);
                // The cast assumes the mock adapter factory; any other implementation throws
                // InvalidCastException, which is recorded as a failure.
                var outbox = ((MailAdapterFactory)core.MailAdapters).GetMockOutbox(account!.Id);
                Require(sent.Status == DraftStatus.Sent && outbox.Count == 1,
                    "the reply did not reach the sandbox outbox");
                return "sent to " + outbox[0].To[0].Split('@')[1] + " (sandbox outbox)";
            }).ConfigureAwait(false);

            await Step("usage", async () =>
            {
                var usage = await core.Usage.GetAsync(includePlan: true, cancellationToken).ConfigureAwait(false);
                // The expected count of 3 matches the three RunAsync calls above (summary,
                // classification, reply); the preview step is not among them.
                Require(usage.Entitlement?.Usage.Used == 3, "expected 3 counted AI operations");
                return $"{usage.Entitlement!.Usage.Used}/{usage.Entitlement.Usage.Limit}, local cost {usage.Local.CostUsd:0.000000} USD";
            }).ConfigureAwait(false);

            await Step("diagnostics-export", async () =>
            {
                var checks = await core.Diagnostics.RunChecksAsync(cancellationToken).ConfigureAwait(false);
                Require(checks.All(c => c.Status != CheckStatus.Error),
                    "a diagnostic check failed: " + string.Join(", ", checks.Where(c => c.Status == CheckStatus.Error).Select(c => c.Name)));
                var path = await core.Diagnostics.ExportPackageAsync(checks, cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
                var exported = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
                // Reads the exported package back from disk and requires the scan to find nothing
                // before reporting it.
                Require(DiagnosticPackage.Scan(exported).Count == 0,
                    "the diagnostic package contains sensitive data");
                return $"{checks.Count} checks, package {new FileInfo(path).Length} bytes, clean";
            }).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Already recorded in the step; the report below carries it.
        }

        // Success is true only when no step recorded a failure; the mode is lower-cased text, and
        // steps holds every step that ran, the failing one included.
        var report = new SmokeReport(
            failure is null,
            core.Options.Mode.ToString().ToLowerInvariant(),
            AppInfo.Current.Version,
            core.Paths.Root,
            steps,
            failure);
        return report;
    }

    /// <summary>
    /// Writes the report as indented camelCase JSON; an empty or whitespace path skips writing.
    /// </summary>
    public static async Task WriteReportAsync(SmokeReport report, string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // Creates the parent directory first, resolving a relative path against the current
        // directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(report, JsonOptions)).ConfigureAwait(false);
    }

    /// <summary>
    /// Turns a failed check into an InvalidOperationException so that Step records the message as
    /// the failure text.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// Web defaults give camelCase property names; indentation keeps the report file readable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };
}
