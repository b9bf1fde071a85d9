/*
 * Prepare checks the request against the privacy settings and builds a PreparedAiInput, so that
 * only cleaned, optionally masked and shortened text is handed on. It refuses the request when AI
 * is off. It also refuses automated runs that lack auto-analysis consent or use an operation
 * outside AutomationAllowed. One MaskingSession and two counters are shared by every call to the
 * local Sanitize, so masked-item counts and removed hidden characters add up across subject,
 * instruction, content, thread and draft. Truncate keeps a head and a tail around a marker, while
 * BuildThreadText fills the budget from the newest message backwards. DetectLanguage picks pl or
 * en when the request names neither, and RenderPreview turns the result into display text.
 */
using System.Text;
using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Settings;

namespace Garnorix.MailAi.Ai;

/// <summary>
/// Przygotowuje wejście do modelu: maskowanie, ucinanie, wybór języka i
/// egzekwowanie ustawień prywatności. Czysta logika – bez I/O.
/// </summary>
public sealed class AiPolicy
{
    /// <summary>Szkice i przepisania bywają dłuższe niż wiadomości wejściowe.</summary>
    public const int MaxDraftChars = 20000;
    /// <summary>
    /// Caps both the subject and the instruction, measured after Sanitize.
    /// </summary>
    public const int MaxInstructionChars = 300;

    /// <summary>
    /// Operations outside this set are refused when the trigger is Automation.
    /// </summary>
    public static readonly IReadOnlySet<AiOperationType> AutomationAllowed = new HashSet<AiOperationType>
    {
        AiOperationType.MessageSummary,
        AiOperationType.Classification,
        AiOperationType.ExtractTasks,
    };

    public PreparedAiInput Prepare(AiTaskRequest request, PrivacySettings settings, AiTriggerKind trigger)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(settings);
        // Every later check reads the value returned by Validated, not the argument as passed in.
        settings = settings.Validated();

        // Rejects numeric values cast to the enum that match no member, before any settings check
        // runs.
        if (!Enum.IsDefined(request.Operation))
            throw DomainException.Validation(nameof(request.Operation), "Unknown AI operation.");

        // Czat wymaga niepustej treści pytania.
        var chat = request.Operation == AiOperationType.SupportAssistant;

        // Checked before consent, so an automated request with AI switched off reports AI_DISABLED
        // rather than CONSENT_REQUIRED.
        if (!settings.AiEnabled)
            throw new DomainException("AI_DISABLED", "AI features are switched off in the privacy settings.");
        if (trigger == AiTriggerKind.Automation)
        {
            if (!settings.EffectiveAutoAnalysis)
                throw new DomainException("CONSENT_REQUIRED",
                    "Automatic analysis is switched off in the privacy settings.");
            if (!AutomationAllowed.Contains(request.Operation))
                throw new DomainException("CONSENT_REQUIRED",
                    "This operation can only be started by the user.");
        }

        var masking = new MaskingSession();
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        var hiddenRemoved = 0;

        // Strips hidden characters, turns every line ending into \n and trims, then masks only
        // when RedactPersonalData is on; each call adds to hiddenRemoved and counts, so the totals
        // cover every field passed through it.
        string Sanitize(string? value)
        {
            var cleaned = HiddenCharacters.Remove(value ?? string.Empty, out var removed);
            hiddenRemoved += removed;
            var s = cleaned.ReplaceLineEndings("\n").Trim();
            if (!settings.RedactPersonalData) return s;

            var masked = PersonalDataMasker.Mask(s, masking);
            foreach (var (type, count) in masked.Counts)
                counts[type] = counts.GetValueOrDefault(type) + count;
            return masked.Text;
        }

        // A null subject becomes an empty string through Sanitize.
        var subject = Truncate(Sanitize(request.Subject), MaxInstructionChars).Text;
        var instruction = request.Instruction is null ? null : Truncate(Sanitize(request.Instruction), MaxInstructionChars).Text;

        // Counts raw lengths before cleaning or shortening, so it can exceed the length of the
        // prepared text.
        var originalChars = (request.Content?.Length ?? 0)
                            + request.Thread.Sum(m => m.Text.Length)
                            + (request.ExistingDraft?.Length ?? 0);
        var budget = settings.MaxContextChars;

        string text;
        bool truncated;
        switch (request.Operation)
        {
            case AiOperationType.ThreadSummary:
                if (request.Thread.Count == 0)
                    throw DomainException.Validation(nameof(request.Thread), "A thread summary needs at least one message.");
                (text, truncated) = BuildThreadText(request.Thread, budget, Sanitize);
                break;
            case AiOperationType.ImproveDraft:
                if (string.IsNullOrWhiteSpace(request.ExistingDraft))
                    throw DomainException.Validation(nameof(request.ExistingDraft), "There is no draft to improve.");
                // Text stays empty here because the draft itself is carried in ExistingDraft
                // below.
                text = string.Empty;
                truncated = false;
                break;
            // SupportAssistant also falls here, so the chat question travels in Content.
            default:
                if (string.IsNullOrWhiteSpace(request.Content))
                    throw DomainException.Validation(nameof(request.Content), "There is no text to analyse.");
                (text, truncated) = Truncate(Sanitize(request.Content), budget);
                break;
        }

        string? existingDraft = null;
        if (request.ExistingDraft is not null)
        {
            // Runs for any operation that supplies a draft, not only ImproveDraft; with a budget
            // of 30000 the draft keeps at most 20000 chars, and its cut is ORed into the flag.
            var (draftText, draftTruncated) = Truncate(Sanitize(request.ExistingDraft), Math.Min(budget, MaxDraftChars));
            existingDraft = draftText;
            truncated |= draftTruncated;
        }

        // Content that passed the whitespace check can still end up empty after Sanitize, for
        // example when it holds only characters that HiddenCharacters removes.
        if (chat && text.Length == 0)
            throw DomainException.Validation(nameof(request.Content), "The question is empty.");

        // ReferenceText is only shortened to 6000 chars and skips Sanitize, and language detection
        // reads the raw request fields.
        return new PreparedAiInput
        {
            Operation = request.Operation,
            Subject = subject,
            Text = text,
            ExistingDraft = existingDraft,
            Instruction = instruction,
            ReferenceText = request.ReferenceText is null ? null : Truncate(request.ReferenceText, 6000).Text,
            Language = request.Language is "pl" or "en"
                ? request.Language
                : DetectLanguage(request.Content + " " + request.Subject + " " + string.Join(' ', request.Thread.Select(m => m.Text)) + " " + request.ExistingDraft),
            OriginalChars = originalChars,
            Truncated = truncated,
            MaskedCounts = counts,
            RemovedHiddenCharacters = hiddenRemoved,
            Masking = masking,
        };
    }

    internal static (string Text, bool Truncated) Truncate(string text, int maxChars)
    {
        // With maxChars 100 the 24-char marker leaves keep 76, head (int)53.2 = 53 and tail 23,
        // giving exactly 100 chars; below 24, keep is 0 and only the marker is returned.
        if (text.Length <= maxChars) return (text, false);
        // Zachowujemy koniec (najświeższe informacje) i głowę, żeby było widać
        // o co chodzi. Obcięty fragment oznaczamy markerem.
        const string marker = "\n[...text shortened...]\n";
        var keep = Math.Max(0, maxChars - marker.Length);
        var head = (int)(keep * 0.7);
        var tail = keep - head;
        return (text[..head] + marker + text[^tail..], true);
    }

    private static (string Text, bool Truncated) BuildThreadText(
        IReadOnlyList<AiThreadMessage> thread, int budget, Func<string, string> prepare)
    {
        var parts = new List<string>();
        var used = 0;
        var truncated = false;

        // Walks from the last message to the first, while the header keeps the original position i
        // + 1.
        for (var i = thread.Count - 1; i >= 0; i--)
        {
            var m = thread[i];
            var header = $"--- Message {i + 1} from {prepare(m.FromName)} at {m.ReceivedAt:yyyy-MM-dd HH:mm} ---\n";
            var remaining = budget - used - header.Length;
            // Stops once under 200 chars would remain, but never before one part exists, so the
            // newest message is always kept.
            if (remaining < 200 && parts.Count > 0)
            {
                truncated = true;
                break;
            }
            // Gives each body at least 200 chars, so the joined text may run past the budget.
            var (body, cut) = Truncate(prepare(m.Text), Math.Max(200, remaining));
            truncated |= cut;
            var part = header + body;
            parts.Add(part);
            // The extra 2 covers the "\n\n" that Join inserts between parts.
            used += part.Length + 2;
        }

        if (parts.Count < thread.Count) truncated = true;
        // Restores oldest-first order after the backward walk.
        parts.Reverse();
        return (string.Join("\n\n", parts), truncated);
    }

    /// <summary>Heurystyczne rozpoznanie języka – wystarczy, żeby odpowiedź szła
    /// po polsku dla polskiej wiadomości i po angielsku dla angielskiej.</summary>
    internal static string DetectLanguage(string text)
    {
        // Blank input defaults to Polish.
        if (string.IsNullOrWhiteSpace(text)) return "pl";
        var lower = text.ToLowerInvariant();

        const string diacritics = "ąćęłńóśźż";
        // Each occurrence of a Polish diacritic adds 2.
        var score = lower.Count(diacritics.Contains) * 2;

        string[] pl = [" proszę ", " dziękuję", " pozdrawiam", " dzień dobry", " faktur", " oferta", " umow", " szanown", " wiadomo", " termin ", " zamówieni", " czy ", " jak ", " nie ", " się ", " jest "];
        string[] en = [" please ", " regards", " thank you", " invoice ", " dear ", " the ", " would ", " could ", " we ", " you "];
        // Padding with spaces lets keywords match at the very start or end. Each listed keyword
        // counts once however often it appears. In "thank you, we will send the invoice", the
        // English words " thank you", " we ", " the " and " invoice " give -8, so the result is
        // en. A tie goes to pl.
        score += pl.Count(w => $" {lower} ".Contains(w, StringComparison.Ordinal)) * 3;
        score -= en.Count(w => $" {lower} ".Contains(w, StringComparison.Ordinal)) * 2;
        return score >= 0 ? "pl" : "en";
    }

    /// <summary>Tekst, który pokazujemy użytkownikowi jako „dokładnie to zostanie
    /// wysłane" – po maskowaniu, ze znacznikiem obcięcia.</summary>
    public static string RenderPreview(PreparedAiInput input)
    {
        // Empty sections are skipped, and TrimEnd drops the trailing line break.
        var sb = new StringBuilder();
        if (!string.IsNullOrEmpty(input.Subject)) sb.Append("Subject: ").AppendLine(input.Subject);
        if (!string.IsNullOrEmpty(input.Text)) sb.AppendLine(input.Text);
        if (!string.IsNullOrEmpty(input.ExistingDraft))
            sb.AppendLine().AppendLine("Draft:").AppendLine(input.ExistingDraft);
        if (!string.IsNullOrEmpty(input.Instruction))
            sb.AppendLine().Append("Instruction: ").AppendLine(input.Instruction);
        if (!string.IsNullOrEmpty(input.ReferenceText))
            sb.AppendLine().AppendLine("Reference (product help):").AppendLine(input.ReferenceText);
        return sb.ToString().TrimEnd();
    }
}
