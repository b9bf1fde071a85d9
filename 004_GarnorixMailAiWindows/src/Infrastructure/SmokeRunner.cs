/*
 * Runs the whole app flow once against sandbox data without a window and returns a pass/fail
 * report. RunAsync calls Step once per stage, in a fixed order. Each stage leaves its result in a
 * shared local (account, inbox, invoice, draft) for the stages after it. Step times each stage and
 * records it, and the first exception stops the run so that no later stage runs. WriteReportAsync
 * can then save the report as JSON.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Garnorix.MailAi.Application;
using Garnorix.MailAi.Application.Services;
using Garnorix.MailAi.Diagnostics;
using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Domain.Mail;
using Garnorix.MailAi.Mail;
using Garnorix.MailAi.Storage.Migrations;

namespace Garnorix.MailAi.Windows.Infrastructure;

/// <summary>
/// Headless scenario: the complete flow on sandbox data, without opening a window.
/// </summary>
public static class SmokeRunner
{
    /// <summary>
    /// Web defaults give camelCase property names; indentation keeps the saved report readable by
    /// hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// The stages depend on each other: sync needs the account, the AI stages need the invoice,
    /// sending needs the draft, and usage counts the AI runs. A reorder can break later stages,
    /// which read earlier results through the null-forgiving operator.
    /// </summary>
    public static async Task<SmokeReport> RunAsync(CoreServices core, CancellationToken cancellationToken = default)
    {
        // Filled by Step in run order, including the stage that failed, so the report shows how
        // far the run got.
        var steps = new List<SmokeStep>();
        // Stays null unless a stage throws, and it decides Ok in the report.
        string? failure = null;
        MailAccount? account = null;
        MailFolder? inbox = null;
        MailMessage? invoice = null;
        DraftReply? draft = null;

        try
        {
            await Step("database", async () =>
            {
                DatabaseStatus status = await core.Store.Database.GetStatusAsync(cancellationToken).ConfigureAwait(false);
                // An outdated schema fails this first stage, so no later stage runs against it.
                Require(status.IsUpToDate, "schema is not up to date");
                return $"schema v{status.CurrentVersion}";
            }).ConfigureAwait(false);

            await Step("onboarding", async () =>
            {
                await core.Onboarding.CompleteAsync(
                    new OnboardingChoices { EnableAi = true }, cancellationToken).ConfigureAwait(false);
                // The completed flag is read back after CompleteAsync, so a write that did not
                // stick fails here rather than in a later stage.
                Require(await core.Onboarding.IsCompletedAsync(cancellationToken).ConfigureAwait(false), "onboarding flag missing");
                return "completed with AI enabled";
            }).ConfigureAwait(false);

            await Step("add-sandbox-account", async () =>
            {
                // Passes null for both optional arguments; later stages read the account's Id.
                account = await core.Accounts.AddSandboxAccountAsync(null, null, cancellationToken).ConfigureAwait(false);
                return account.Provider.ToString();
            }).ConfigureAwait(false);

            await Step("sync", async () =>
            {
                SyncResult result = await core.Sync.SyncAccountAsync(account!.Id, null, cancellationToken).ConfigureAwait(false);
                // Requires the sync to complete and to insert at least one message; zero inserted
                // messages counts as a failure.
                Require(result.Completed && result.MessagesInserted > 0, "sync did not complete");
                return $"{result.MessagesInserted} messages in {result.FoldersSynced} folders";
            }).ConfigureAwait(false);

            await Step("folders-and-messages", async () =>
            {
                var folders = await core.Mailbox.ListFoldersAsync(account!.Id, cancellationToken).ConfigureAwait(false);
                // First throws InvalidOperationException if no folder is an inbox, and Step
                // records it like any other failure.
                inbox = folders.First(f => f.Folder.Kind == FolderKind.Inbox).Folder;
                // Reads only the first 100 messages of the inbox, from offset 0, so the invoice
                // must be among them.
                var messages = await core.Mailbox.ListMessagesAsync(inbox.Id, 0, 100, cancellationToken).ConfigureAwait(false);
                // Matches the subject ordinally and case-sensitively on "Faktura"; the first match
                // becomes the message for every AI stage.
                invoice = messages.First(m => m.Subject.Contains("Faktura", StringComparison.Ordinal));
                return $"{folders.Count} folders, {messages.Count} messages in INBOX";
            }).ConfigureAwait(false);

            await Step("message-detail", async () =>
            {
                MessageDetail detail = await core.Mailbox.GetDetailAsync(invoice!.Id, cancellationToken).ConfigureAwait(false);
                Require(!string.IsNullOrEmpty(detail.Body.Text), "message body is empty");
                return $"body from {detail.Body.Source}";
            }).ConfigureAwait(false);

            await Step("ai-consent-preview", async () =>
            {
                AiPreviewResult preview = await core.Ai.PreviewAsync(new AiRunRequest
                {
                    MessageId = invoice!.Id,
                    Operation = AiOperationType.MessageSummary,
                }, cancellationToken).ConfigureAwait(false);
                // The rendered preview must not contain the literal "PL61"; the failure message
                // treats its presence as an unmasked IBAN.
                Require(!preview.RenderedText.Contains("PL61", StringComparison.Ordinal), "IBAN was not masked in the preview");
                Require(preview.Preview.IsMockProvider, "sandbox must use the mock provider");
                // The detail lists masked counts as key=value pairs joined with commas.
                return "masked: " + string.Join(", ",
                    preview.Preview.Input.MaskedCounts.Select(c => $"{c.Key}={c.Value}"));
            }).ConfigureAwait(false);

            await Step("ai-summary-and-classification", async () =>
            {
                // UserConfirmedPreview is set on each run to stand for the consent that the
                // preview stage just checked.
                AiRunResult summary = await core.Ai.RunAsync(new AiRunRequest
                {
                    MessageId = invoice!.Id, Operation = AiOperationType.MessageSummary, UserConfirmedPreview = true,
                }, cancellationToken).ConfigureAwait(false);
                AiRunResult category = await core.Ai.RunAsync(new AiRunRequest
                {
                    MessageId = invoice!.Id, Operation = AiOperationType.Classification, UserConfirmedPreview = true,
                }, cancellationToken).ConfigureAwait(false);
                // Summary and classification are two separate runs; only the classification's
                // category is checked, and the summary only reports its length.
                Require(category.Task.Classification!.Category == MessageCategory.Invoice, "expected the invoice category");
                return $"summary {summary.Task.Content.Length} chars; category {category.Task.Classification!.Category}";
            }).ConfigureAwait(false);

            await Step("ai-draft", async () =>
            {
                AiRunResult result = await core.Ai.RunAsync(new AiRunRequest
                {
                    MessageId = invoice!.Id, Operation = AiOperationType.CreateDraft, UserConfirmedPreview = true,
                }, cancellationToken).ConfigureAwait(false);
                // A run that returns no draft throws here, which ends the run at this stage.
                draft = result.Draft ?? throw new InvalidOperationException("no draft was created");
                return $"draft {draft.Content.Length} chars, status {draft.Status}";
            }).ConfigureAwait(false);

            await Step("edit-approve-send", async () =>
            {
                // The edit, approve and send calls chain by Id, each using the record returned by
                // the one before it.
                DraftReply edited = await core.Drafts.SaveEditAsync(
                    draft!.Id, "Dzień dobry,\n\npotwierdzam otrzymanie faktury.\n\nPozdrawiam", cancellationToken).ConfigureAwait(false);
                DraftReply approved = await core.Drafts.ApproveAsync(edited.Id, true, cancellationToken).ConfigureAwait(false);
                DraftReply sent = await core.Drafts.SendAsync(approved.Id, true, cancellationToken).ConfigureAwait(false);
                // The cast assumes the mail adapters are a MailAdapterFactory; any other type
                // throws InvalidCastException, which is recorded as this stage's failure.
                var outbox = ((MailAdapterFactory)core.MailAdapters).GetMockOutbox(account!.Id);
                Require(sent.Status == DraftStatus.Sent && outbox.Count == 1, "the reply did not reach the sandbox outbox");
                return "sent to " + outbox[0].To[0].Split('@')[1] + " (sandbox outbox)";
            }).ConfigureAwait(false);

            await Step("usage", async () =>
            {
                UsageOverview overview = await core.Usage.GetAsync(refresh: true, cancellationToken).ConfigureAwait(false);
                // The property pattern requires a non-null Entitlement whose Usage.Used is exactly
                // 3, the three RunAsync calls above: summary, classification and draft.
                Require(overview.Entitlement is { Usage.Used: 3 }, "expected 3 counted AI operations");
                return $"{overview.Entitlement!.Usage.Used}/{overview.Entitlement.Usage.Limit}, local cost {overview.Local.CostUsd:0.000000} USD";
            }).ConfigureAwait(false);

            await Step("diagnostics-export", async () =>
            {
                IReadOnlyList<CheckResult> checks = await core.Diagnostics.RunChecksAsync(cancellationToken).ConfigureAwait(false);
                // The failure message names every failed check, joined with commas.
                Require(checks.All(c => c.Status != CheckStatus.Failed), "a diagnostic check failed: " +
                    string.Join(", ", checks.Where(c => c.Status == CheckStatus.Failed).Select(c => c.Name)));
                string path = await core.Diagnostics.ExportPackageAsync(checks, null, cancellationToken).ConfigureAwait(false);
                // The exported file is read back and scanned as raw bytes, so the check covers
                // what was actually written to disk.
                var findings = DiagnosticPackage.Scan(await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false));
                Require(findings.Count == 0, "the diagnostic package contains sensitive data");
                return $"{checks.Count} checks, package {new FileInfo(path).Length} bytes, clean";
            }).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }

        // Built after the try in every case; when a stage failed, Steps holds it as the last entry
        // and Failure describes it.
        return new SmokeReport(
            Ok: failure == null,
            Mode: core.Options.Mode.ToString().ToLowerInvariant(),
            Version: AppInfo.Current.Version,
            DataDirectory: core.Paths.Root,
            Steps: steps,
            Failure: failure);

        // Records the stage with its elapsed time on success or failure, then rethrows so that the
        // outer catch ends the run.
        async Task Step(string name, Func<Task<string>> action)
        {
            var watch = Stopwatch.StartNew();
            try
            {
                string detail = await action().ConfigureAwait(false);
                steps.Add(new SmokeStep(name, true, detail, watch.ElapsedMilliseconds));
            }
            catch (Exception ex)
            {
                // The exception text passes through SecretRedactor.Describe before it is stored in
                // the step or in failure.
                steps.Add(new SmokeStep(name, false, SecretRedactor.Describe(ex, 300), watch.ElapsedMilliseconds));
                // The ??= keeps the first failure; the rethrow below ends the run, so only one
                // stage can fail.
                failure ??= name + ": " + SecretRedactor.Describe(ex, 300);
                throw;
            }
        }
    }

    public static async Task WriteReportAsync(SmokeReport report, string path)
    {
        // A null or blank path means no report is written, and nothing is thrown.
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // Creates the parent folders first, because WriteAllTextAsync does not create missing
        // directories.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(report, JsonOptions)).ConfigureAwait(false);
    }

    /// <summary>
    /// Turns a false condition into an exception that Step records as the stage's failure.
    /// </summary>
    internal static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
