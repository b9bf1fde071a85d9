/*
 * Turns an AI task request into the exact input a model receives, after checking that AI is
 * enabled and, for automated triggers, that the operation may run without the user. Prepare cleans
 * each field and optionally masks it through one shared MaskingSession, so the masked counts add
 * up across subject, instruction, body, thread and draft. Truncate then trims each field to its
 * limit, keeping the start and the end. Thread summaries go through BuildThreadText, which fills
 * the budget from the newest message backwards. DetectLanguage picks pl or en when the request
 * gives no usable language, and RenderPreview lays the prepared fields out as plain text.
 */
using System.Text;
using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Settings;

namespace Garnorix.MailAi.Ai;

/// <summary>
/// The single place that decides what text actually leaves the machine. Every AI call
/// goes through <see cref="Prepare"/>: consent, masking, trimming and language detection
/// happen here and nowhere else — so providers can stay dumb.
/// </summary>
public sealed class AiPolicy
{
    /// <summary>
    /// Caps an existing draft even when MaxContextChars allows more, because the smaller of the two
    /// limits is used.
    /// </summary>
    public const int MaxDraftChars = 20_000;
    /// <summary>
    /// Applies to both the subject and the instruction, after masking.
    /// </summary>
    public const int MaxInstructionChars = 300;

    /// <summary>Operations that are allowed to start without the user pressing a button.</summary>
    public static readonly IReadOnlySet<AiOperationType> AutomationAllowed = new HashSet<AiOperationType>
    {
        AiOperationType.ClassifyMessage,
        AiOperationType.ClassifyThread,
        AiOperationType.ExtractTasks,
    };

    public PreparedAiInput Prepare(AiTaskRequest request, PrivacySettings settings, AiTriggerKind trigger)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(settings);
        settings.Validated();

        // Rejects integer values cast to the enum that match no member, before any consent checks
        // run.
        if (!Enum.IsDefined(request.Operation))
        {
            throw DomainException.Validation(nameof(AiTaskRequest.Operation), "Unknown AI operation.");
        }

        var isChat = request.Operation == AiOperationType.AskMailbox;

        if (!settings.AiEnabled)
        {
            throw new DomainException("AI_DISABLED", "AI features are switched off in the privacy settings.");
        }

        // Automation must never reach any text at all: these are hard refusals, not warnings.
        if (trigger == AiTriggerKind.Automation)
        {
            if (!settings.EffectiveAutoAnalysis)
            {
                throw new DomainException("CONSENT_REQUIRED", "Automatic analysis is switched off in the privacy settings.");
            }

            if (!AutomationAllowed.Contains(request.Operation))
            {
                throw new DomainException("CONSENT_REQUIRED", "This operation can only be started by the user.");
            }
        }

        // One masking session and one totals map are shared by every MaskText call, so
        // MaskedCounts sums all fields rather than reporting only the last one.
        var masking = new MaskingSession();
        var totals = new Dictionary<string, int>(StringComparer.Ordinal);
        string MaskText(string value)
        {
            // Null becomes empty, and line endings are normalised to \n before trimming, so
            // masking and the length limits see the same text whether redaction is on or off.
            var clean = (value ?? string.Empty).ReplaceLineEndings("\n").Trim();
            if (!settings.RedactPersonalData)
            {
                return clean;
            }

            var result = PersonalDataMasker.Mask(clean, masking);
            foreach (var (kind, count) in result.Counts)
            {
                // A kind that is not yet present starts at 0. For example, 2 emails in the subject
                // and 3 in the body give a total of 5.
                totals[kind] = totals.GetValueOrDefault(kind) + count;
            }
            return result.Text;
        }

        var subject = Truncate(MaskText(request.Subject), MaxInstructionChars).Text;
        var instruction = request.Instruction is null ? null : Truncate(MaskText(request.Instruction), MaxInstructionChars).Text;
        // Counted from the raw request before masking or trimming, so it records the size of the
        // original input rather than of what is sent.
        var originalChars = (request.Content?.Length ?? 0)
                            + request.Thread.Sum(m => m.Text.Length)
                            + (request.ExistingDraft?.Length ?? 0);

        var budget = settings.MaxContextChars;
        var truncated = false;
        string text;

        switch (request.Operation)
        {
            case AiOperationType.SummarizeThread:
                if (request.Thread.Count == 0)
                {
                    throw DomainException.Validation(nameof(AiTaskRequest.Thread), "A thread summary needs at least one message.");
                }
                (text, truncated) = BuildThreadText(request.Thread, budget, MaskText);
                break;
            case AiOperationType.ImproveDraft:
                if (string.IsNullOrWhiteSpace(request.ExistingDraft))
                {
                    throw DomainException.Validation(nameof(AiTaskRequest.ExistingDraft), "There is no draft to improve.");
                }
                text = string.Empty; // the draft itself travels in the dedicated field, not as the mail body
                break;
            default:
                if (string.IsNullOrWhiteSpace(request.Content))
                {
                    throw DomainException.Validation(nameof(AiTaskRequest.Content), "There is no text to analyse.");
                }
                (text, truncated) = Truncate(MaskText(request.Content), budget);
                break;
        }

        string? draft = null;
        if (request.ExistingDraft is not null)
        {
            (draft, var draftTruncated) = Truncate(MaskText(request.ExistingDraft), Math.Min(budget, MaxDraftChars));
            truncated |= draftTruncated;
        }

        string? reference = null;
        if (request.ReferenceText is not null)
        {
            // Uses a fixed limit that does not depend on the context budget in the privacy
            // settings.
            reference = Truncate(request.ReferenceText, 6000).Text;
        }

        // AskMailbox falls through to the default branch, so the question arrives as Content, and
        // an empty prepared text is refused here.
        if (isChat && text.Length == 0)
        {
            throw DomainException.Validation(nameof(AiTaskRequest.Content), "The question is empty.");
        }

        return new PreparedAiInput
        {
            Operation = request.Operation,
            Subject = subject,
            Text = text,
            ExistingDraft = draft,
            Instruction = instruction,
            ReferenceText = reference,
            Language = request.Language is "pl" or "en" ? request.Language : DetectLanguage(request.Content + " " + request.Subject + " " + string.Join(' ', request.Thread.Select(m => m.Text)) + " " + request.ExistingDraft),
            OriginalChars = originalChars,
            Truncated = truncated,
            MaskedCounts = totals,
            Masking = masking,
        };
    }

    internal static (string Text, bool Truncated) Truncate(string text, int maxChars)
    {
        // Text that fits is returned unchanged, with Truncated false.
        if (text.Length <= maxChars)
        {
            return (text, false);
        }

        // Keep the beginning and the end.
        const string marker = "\n[...text shortened...]\n";
        // The room left after the marker is split 70/30 between head and tail. For example,
        // maxChars 1000 minus the 24-character marker leaves 976, which keeps 683 characters from
        // the start and 293 from the end.
        var room = Math.Max(0, maxChars - marker.Length);
        var head = (int)(room * 0.7);
        var tail = room - head;
        return (text[..head] + marker + text[^tail..], true);
    }

    private static (string Text, bool Truncated) BuildThreadText(IReadOnlyList<AiThreadMessage> thread, int budget, Func<string, string> prepare)
    {
        // The newest message carries the open question, so it is the last thing we give up on.
        var blocks = new List<string>();
        var used = 0;
        var truncated = false;
        // Walks from the last message to the first. Using i + 1 in the header keeps each message's
        // original position number.
        for (var i = thread.Count - 1; i >= 0; i--)
        {
            var message = thread[i];
            var header = $"--- Message {i + 1} from {prepare(message.FromName ?? string.Empty)} at {message.ReceivedAt:yyyy-MM-dd HH:mm} ---\n";
            // This is what the budget still allows for this body after its header. Once it drops
            // below 200 while at least one message is kept, all older messages are dropped.
            var room = budget - used - header.Length;
            if (room < 200 && blocks.Count > 0)
            {
                truncated = true;
                break;
            }
            // Each kept body gets at least 200 characters, so the newest message is always
            // included, even when its header alone exceeds the budget.
            var (body, wasTruncated) = Truncate(prepare(message.Text), Math.Max(200, room));
            truncated |= wasTruncated;
            var block = header + body;
            blocks.Add(block);
            // The extra 2 covers the \n\n separator that the join places between blocks.
            used += block.Length + 2;
        }

        if (blocks.Count < thread.Count)
        {
            truncated = true;
        }

        // Blocks were gathered newest first, so reversing them restores chronological order.
        blocks.Reverse();
        return (string.Join("\n\n", blocks), truncated);
    }

    /// <summary>
    /// Deliberately crude: the local model prompts that follow are bilingual anyway and the
    /// answer language follows the email, not an explicit user choice.
    /// </summary>
    internal static string DetectLanguage(string? text)
    {
        // Empty or blank input defaults to Polish.
        if (string.IsNullOrWhiteSpace(text))
        {
            return "pl";
        }

        var lower = text.ToLowerInvariant();
        // Each Polish diacritic scores 2 and each Polish phrase found scores 3, while each English
        // phrase scores 2.
        var polishDiacritics = lower.Count(c => "ąćęłńóśźż".Contains(c));
        var polishWords = new[] { " proszę ", " dziękuję", " pozdrawiam", " dzień dobry", " faktur", " oferta", " umow", " szanown", " wiadomo", " termin ", " zamówieni", " czy ", " jak ", " nie ", " się ", " jest " };
        // Padding the text with spaces lets words at the very start or end match the
        // space-delimited patterns.
        var polishScore = polishDiacritics * 2 + polishWords.Count(w => (" " + lower + " ").Contains(w, StringComparison.Ordinal)) * 3;

        var englishWords = new[] { " please ", " regards", " thank you", " invoice ", " dear ", " the ", " would ", " could ", " we ", " you " };
        var englishScore = englishWords.Count(w => (" " + lower + " ").Contains(w, StringComparison.Ordinal)) * 2;

        // Ties go to Polish. For example, one English phrase (2) loses to one Polish diacritic
        // (2).
        return englishScore > polishScore ? "en" : "pl";
    }

    /// <summary>Renders the exact text the model would receive — used for the privacy preview.</summary>
    public static string RenderPreview(PreparedAiInput input)
    {
        var builder = new StringBuilder();
        // Empty fields are left out, and the draft, instruction and reference sections are set
        // apart by blank lines and labels.
        if (!string.IsNullOrEmpty(input.Subject))
        {
            builder.Append("Subject: ").AppendLine(input.Subject);
        }
        if (!string.IsNullOrEmpty(input.Text))
        {
            builder.AppendLine(input.Text);
        }
        if (!string.IsNullOrEmpty(input.ExistingDraft))
        {
            builder.AppendLine().AppendLine("Draft:").AppendLine(input.ExistingDraft);
        }
        if (!string.IsNullOrEmpty(input.Instruction))
        {
            builder.AppendLine().Append("Instruction: ").AppendLine(input.Instruction);
        }
        if (!string.IsNullOrEmpty(input.ReferenceText))
        {
            builder.AppendLine().AppendLine("Reference (product help):").AppendLine(input.ReferenceText);
        }
        // TrimEnd removes the trailing newline left by the last AppendLine.
        return builder.ToString().TrimEnd();
    }
}
