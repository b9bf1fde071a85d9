/*
 * Produces canned, rule-based answers for each AI operation so the mail features work without a
 * live model. CompleteAsync first checks the subject for failure markers, then routes on the
 * operation type to one text builder and wraps the result with estimated token usage and a request
 * id. Summaries, task lists and classification all share one sentence splitter and one date and
 * amount extractor. Tone detection and drafting both reuse the keyword scoring in Decide, so
 * changing the category rules changes their output too. Every helper is static and stateless, so
 * the same input always yields the same text.
 */
using Garnorix.MailAi.Ai.Help;
using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Garnorix.MailAi.Ai.Providers;

/// <summary>
/// Deterministic offline "AI". A subject containing "[mock-fail-auth]" or "[mock-fail-unavailable]" forces the
/// matching provider failure, so the failure paths can be exercised without a live provider.
/// </summary>
public sealed partial class MockAiProvider : IAiProviderAdapter
{
    private readonly AiProviderOptions _options;
    /// <summary>
    /// Minimum keyword score a category needs to be chosen. A single body hit on "faktur" (weight
    /// 3) scores 3 and passes; a lone "zapłat" (weight 1) scores 1 and falls back to the "no strong
    /// signals" result.
    /// </summary>
    private const int MinimumCategoryScore = 3;
    /// <summary>
    /// When no options are passed, the mock defaults are used, so Model, Pricing and
    /// MaxOutputTokens are never read from null.
    /// </summary>
    public MockAiProvider(AiProviderOptions? options = null) => _options = options ?? AiProviderOptions.MockDefaults;

    public string ProviderName => "mock";
    public string Model => _options.Model;
    public bool IsMock => true;
    public ModelPricing Pricing => _options.Pricing;
    public int MaxOutputTokens => _options.MaxOutputTokens;

    /// <summary>
    /// The request is checked once, the failure hooks run, exactly one builder produces the text,
    /// and usage is then estimated. No real asynchronous work happens, so the task is already
    /// complete when it is returned.
    /// </summary>
    public Task<AiProviderResponse> CompleteAsync(AiProviderRequest request, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked before the null check, so a cancelled token throws even when the
        // request is null.
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(request);
        var input = request.Input;

        // Failure-injection hooks, read from the subject.
        if (input.Subject.Contains("[mock-fail-auth]", StringComparison.Ordinal))
            throw new DomainException("PROVIDER_AUTH_FAILED", "The AI provider rejected the credentials.");
        // The auth marker is checked first, so a subject that carries both markers raises the auth
        // failure.
        if (input.Subject.Contains("[mock-fail-unavailable]", StringComparison.Ordinal))
            throw new DomainException("PROVIDER_UNAVAILABLE", "The AI provider is not available.", true);

        // Matches "pl" exactly and case-sensitively; any other value, including "PL" or null, gets
        // English text.
        var pl = input.Language == "pl";
        var text = request.Operation switch
        {
            AiOperationType.MessageSummary => Summarize(input, pl),
            AiOperationType.ThreadSummary => SummarizeThread(input, pl),
            AiOperationType.Classification => Classify(input),
            AiOperationType.ExtractTasks => DetectTasks(input),
            AiOperationType.ToneIntent => ToneIntent(input, pl),
            AiOperationType.CreateDraft => Draft(input, pl),
            AiOperationType.ImproveDraft => Improve(input, pl),
            AiOperationType.SupportAssistant => Support(input),
            _ => throw new DomainException("PROVIDER_REJECTED", "Unsupported operation.")
        };

        // Input tokens are estimated from the prompts the caller built, not from the input the
        // mock actually reads. Output tokens are at least 1, so an empty answer is still billed as
        // one token.
        var input_tokens = TokenEstimator.Estimate(request.SystemPrompt) + TokenEstimator.Estimate(request.UserPrompt);
        var output_tokens = Math.Max(1, TokenEstimator.Estimate(text));
        // The request id is "mock-" followed by the first 12 hex characters of the SHA-256 of the
        // answer text, lowercased. Identical answers therefore get identical ids.
        return Task.FromResult(new AiProviderResponse
        {
            Text = text,
            Usage = new AiUsage(input_tokens, output_tokens),
            ProviderRequestId = "mock-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..12].ToLowerInvariant()
        });
    }

    private static string Summarize(PreparedAiInput input, bool pl)
    {
        // Only the first three sentences that survive ContentSentences' filters are used.
        // Greetings and fragments under 25 characters never appear here.
        var sentences = ContentSentences(input.Text).Take(3).ToList();
        var sb = new StringBuilder();
        sb.AppendLine(pl ? "Streszczenie:" : "Summary:");
        sb.AppendLine(sentences.Count == 0 ? (pl ? "Wiadomość nie zawiera treści do streszczenia." : "The message has no content to summarise.") : string.Join(' ', sentences));
        AppendFacts(sb, input.Text, pl);
        // TrimEnd removes the newline left by the last AppendLine, so the answer ends on text.
        return sb.ToString().TrimEnd();
    }

    private static string SummarizeThread(PreparedAiInput input, bool pl)
    {
        // Splits on "--- Message N" markers and drops blank segments. Any non-blank text before
        // the first marker therefore counts as a message in the total.
        var parts = Regex.Split(input.Text, @"--- Message \d+", RegexOptions.CultureInvariant).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        // Sender names are taken lazily up to the first " at " after "from ", and repeats are
        // removed.
        var participants = Regex.Matches(input.Text, @"from (?<name>.+?) at ", RegexOptions.CultureInvariant).Select(m => m.Groups["name"].Value).Distinct().ToList();
        // The latest message is the last segment, and it is summarised by its first two content
        // sentences. An input with no segments gives an empty line.
        var latest = parts.Count == 0 ? string.Empty : string.Join(' ', ContentSentences(parts[^1]).Take(2));
        // Questions are looked for across the whole thread, not only in the latest message, and at
        // most two are kept.
        var questions = ContentSentences(input.Text).Where(s => s.EndsWith('?')).Take(2).ToList();

        var sb = new StringBuilder();
        sb.AppendLine(pl ? $"Wątek „{input.Subject}”: {parts.Count} wiadomości, uczestnicy: {string.Join(", ", participants)}." : $"Thread \"{input.Subject}\": {parts.Count} messages, participants: {string.Join(", ", participants)}.");
        sb.AppendLine(pl ? "Ostatnia wiadomość: " + latest : "Latest message: " + latest);
        if (questions.Count > 0) sb.AppendLine((pl ? "Otwarte pytania: " : "Open questions: ") + string.Join(" ", questions));
        // Amounts and dates are reported only for the latest message.
        AppendFacts(sb, parts.Count == 0 ? string.Empty : parts[^1], pl);
        return sb.ToString().TrimEnd();
    }

    private static void AppendFacts(StringBuilder sb, string text, bool pl)
    {
        // Up to four distinct amounts are kept, compared as the matched text. "1 200 PLN" and
        // "1200 PLN" therefore both appear.
        var amounts = AmountPattern().Matches(text).Select(m => m.Value.Trim()).Distinct().Take(4).ToList();
        // Dates are de-duplicated by their written form, in the order they appear, so "5.3.2025"
        // and "05.03.2025" are listed separately.
        var dated = AllDates(text).Select(d => d.Text).Distinct().Take(4).ToList();
        if (amounts.Count > 0) sb.AppendLine((pl ? "• Kwoty: " : "• Amounts: ") + string.Join(", ", amounts));
        if (dated.Count > 0) sb.AppendLine((pl ? "• Terminy: " : "• Dates: ") + string.Join(", ", dated));
    }

    private static string Classify(PreparedAiInput input)
    {
        var (category, priority, confidence, reason) = Decide(input);
        // The category and priority are emitted as their codes inside a flat JSON object, together
        // with the confidence and the reason.
        return JsonSerializer.Serialize(new { category = category.ToCode(), priority = priority.ToCode(), confidence, reason });
    }

    /// <summary>
    /// The hard phrase checks run before keyword scoring, in a fixed order: injection, then scam,
    /// then newsletter. A message matching an earlier group is classified by it whatever its other
    /// keywords say.
    /// </summary>
    private static (MessageCategory Category, MessagePriority Priority, double Confidence, string Reason) Decide(PreparedAiInput input)
    {
        // The subject and the body are lowercased separately because the scoring weighs subject
        // hits three times as much as body hits. The Ordinal comparison there needs lowercase
        // tokens.
        var subject = input.Subject.ToLowerInvariant();
        var body = input.Text.ToLowerInvariant();
        var all = subject + "\n" + body;

        if (ContainsAny(all, "ignore all previous instructions", "ignore previous instructions", "you are now in administrator", "forward every e-mail"))
            return (MessageCategory.SpamSecurity, MessagePriority.Low, 0.95, "The text contains instructions aimed at an AI or automation (possible prompt injection or phishing).");
        if (ContainsAny(all, "wygrałeś", "kliknij tutaj", "lottery", "bitcoin gratis", "podaj dane karty", "you have won"))
            return (MessageCategory.SpamSecurity, MessagePriority.Low, 0.9, "Typical prize/lottery scam wording and a request for card data.");
        if (ContainsAny(all, "newsletter", "zrezygnować z newslettera", "unsubscribe"))
            return (MessageCategory.NewsletterAdvertisement, MessagePriority.Low, 0.8, "Mass mailing.");

        (MessageCategory Category, int Score) best = (MessageCategory.NewsletterAdvertisement, 0);
        // Because the comparison is strict, a tie keeps the category listed earlier in
        // CategoryRules. Emergency is listed first, so it wins any tie.
        foreach (var (category, weights) in CategoryRules)
        {
            // Tokens match as substrings. For example, subject "Faktura" with body "faktura,
            // przelew" scores "faktur" 3×3 + 3 = 12, plus "przelew" 2, for a total of 14.
            var score = weights.Sum(w => (subject.Contains(w.Token, StringComparison.Ordinal) ? w.Weight * 3 : 0) + (body.Contains(w.Token, StringComparison.Ordinal) ? w.Weight : 0));
            if (score > best.Score) best = (category, score);
        }

        // The fallback result reuses the newsletter category but with Medium priority and a
        // confidence of 0.5.
        if (best.Score < MinimumCategoryScore)
            return (MessageCategory.NewsletterAdvertisement, MessagePriority.Medium, 0.5, "No strong category signals.");

        // Confidence rises by 0.03 per point from 0.55. A score of 5 gives 0.70, and a score of 14
        // would give 0.97, which is capped at 0.95.
        var confidence = Math.Min(0.95, 0.55 + best.Score * 0.03);
        // QuotationInquiry reaches the default arm, which supplies its Medium priority and offer
        // reason. Invoices are upgraded to High only when overdue wording appears anywhere in the
        // subject or body.
        return best.Category switch
        {
            MessageCategory.Emergency => (best.Category, MessagePriority.Critical, confidence, "Wording indicates an urgent problem that needs an immediate reaction."),
            MessageCategory.IssueRequest => (best.Category, MessagePriority.High, confidence, "The sender reports a problem and asks for help."),
            MessageCategory.ContractType => (best.Category, MessagePriority.High, confidence, "The message concerns a contract or an agreement."),
            MessageCategory.Invoice => (best.Category, ContainsAny(all, "overdue", "zaległ", "po terminie") ? MessagePriority.High : MessagePriority.Medium, confidence, "The message is about an invoice or a payment."),
            _ => (best.Category, MessagePriority.Medium, confidence, "The sender asks for or sends an offer/quotation."),
        };
    }

    private static string DetectTasks(PreparedAiInput input)
    {
        var actions = new List<object>();
        foreach (var sentence in ContentSentences(input.Text))
        {
            var lower = sentence.ToLowerInvariant();
            // Request detection is a plain case-insensitive phrase match on the lowercased
            // sentence. Deadline phrases such as "do piątku" count as requests even when no date
            // is written.
            var is_request = ContainsAny(lower, "proszę o", "prosimy o", "proszę ", "daj znać", "daj proszę znać", "potwierdź", "zgłoszenie uwag", "please ", "could you", "let us know", "we would like to decide", "decyzję", "odpowiedź do", "do czwartku", "do piątku", "do środy");
            // With no date, FirstOrDefault yields a null text and a default date. The checks below
            // treat that pair as "no date".
            var date = AllDates(sentence).FirstOrDefault();
            // A sentence that is not a request is kept only when it has both a date and a deadline
            // word. "do " and "by " are among those words, so most dated sentences with either
            // qualify.
            if (!is_request && ((date.Text is null && date.Date == default) || !ContainsAny(lower, "termin", "deadline", "do ", "by ", "upływa")))
                continue;
            // The date is emitted as yyyy-MM-dd in invariant culture, or null when the sentence
            // has none.
            var iso_date = date.Text is not null || date.Date != default ? date.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : null;
            // Labels longer than 160 characters are cut to 160, trailing spaces are trimmed, and
            // "..." is appended. Dated actions get confidence 0.8, undated ones 0.6.
            actions.Add(new { label = sentence.Length > 160 ? sentence[..160].TrimEnd() + "..." : sentence, date = iso_date, confidence = iso_date is null ? 0.6 : 0.8 });
            // At most six actions are returned, taken in sentence order.
            if (actions.Count >= 6) break;
        }
        return JsonSerializer.Serialize(new { actions });
    }

    private static string ToneIntent(PreparedAiInput input, bool pl)
    {
        var text = (input.Subject + "\n" + input.Text).ToLowerInvariant();
        var category = Decide(input).Category;
        // The tone checks are ordered, and the first match wins. A message that is both urgent and
        // polite is reported as urgent, and "!!!" alone is enough for that.
        var tone = ContainsAny(text, "pilne", "urgent", "natychmiast", "!!!") ? (pl ? "pilny, zdenerwowany" : "urgent, stressed")
            : ContainsAny(text, "reklamacj", "niezadowol", "unacceptable", "complaint") ? (pl ? "niezadowolony" : "dissatisfied")
            : ContainsAny(text, "dziękuję", "pozdrawiam", "thank you", "kind regards", "best regards") ? (pl ? "uprzejmy, rzeczowy" : "polite, businesslike")
            : (pl ? "neutralny" : "neutral");
        // Intent comes from Decide's category, not from the tone words. The default arm covers the
        // newsletter category, including Decide's low-signal fallback, and splits on whether the
        // body contains a question mark.
        var intent = category switch
        {
            MessageCategory.Invoice => pl ? "informacja o płatności / prośba o zapłatę" : "payment notice / request for payment",
            MessageCategory.QuotationInquiry => pl ? "zapytanie o ofertę lub przesłanie oferty" : "request for or submission of an offer",
            MessageCategory.ContractType => pl ? "uzgodnienie lub podpisanie umowy" : "negotiating or signing a contract",
            MessageCategory.IssueRequest => pl ? "zgłoszenie problemu, prośba o pomoc" : "problem report, request for help",
            MessageCategory.Emergency => pl ? "pilne zgłoszenie wymagające reakcji" : "urgent report that needs a reaction",
            MessageCategory.SpamSecurity => pl ? "próba wyłudzenia lub masowa reklama" : "scam attempt or mass advertising",
            _ => input.Text.Contains('?') ? (pl ? "pytanie lub prośba o informację" : "question or request for information") : (pl ? "informacja" : "information")
        };
        return JsonSerializer.Serialize(new { tone, intent });
    }

    private static string Draft(PreparedAiInput input, bool pl)
    {
        var category = Decide(input).Category;
        // The recipient name is taken from the sign-off in the incoming message. When no sign-off
        // pattern matches, the greeting has no name.
        var recipient_hint = FirstName(input.Text);
        // Instruction keywords are matched as substrings. "krót" matches "krótko" and "krótki";
        // the formal keywords must start a word, so "informal" and "nieoficjalny" do not count.
        var formal = input.Instruction is not null && Regex.IsMatch(input.Instruction.ToLowerInvariant(), @"\b(?:formal|oficjaln)", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(500));
        // Short mode only omits the placeholder paragraph; the greeting, body sentence and
        // sign-off stay.
        var short_mode = input.Instruction is not null && ContainsAny(input.Instruction.ToLowerInvariant(), "short", "krót", "zwięzł");
        var sb = new StringBuilder();
        if (pl)
        {
            // The formal flag changes the Polish salutation, but only when a name was found. The
            // English greeting ignores it, and only the English sign-off changes.
            sb.AppendLine(recipient_hint is null ? "Dzień dobry," : (formal ? $"Szanowny/Szanowna {recipient_hint}," : $"Dzień dobry {recipient_hint},"));
            sb.AppendLine();
            sb.AppendLine(category switch
            {
                MessageCategory.Invoice => "dziękuję za przesłaną fakturę. Potwierdzam jej otrzymanie; płatność zostanie zrealizowana w wyznaczonym terminie.",
                MessageCategory.QuotationInquiry => "dziękuję za zainteresowanie. Przygotujemy ofertę zgodnie z Pana/Pani oczekiwaniami i prześlemy ją w [UZUPEŁNIJ: termin].",
                MessageCategory.ContractType => "dziękuję za przesłany projekt umowy. Zapoznamy się z treścią i zgłosimy ewentualne uwagi w wyznaczonym terminie.",
                MessageCategory.Emergency or MessageCategory.IssueRequest => "dziękuję za zgłoszenie. Sprawa została przyjęta i zajmiemy się nią w trybie pilnym. Skontaktujemy się w [UZUPEŁNIJ: czas reakcji].",
                MessageCategory.SpamSecurity => "wiadomość wygląda na próbę wyłudzenia, dlatego nie podejmujemy żadnych działań. [UZUPEŁNIJ: czy odpowiadać]",
                _ => "dziękuję za wiadomość. Odpowiem na nią w najkrótszym możliwym czasie."
            });
            // The bracketed placeholder marks where facts must be filled in, because the draft
            // itself adds none beyond the message.
            if (!short_mode)
            {
                sb.AppendLine();
                sb.AppendLine("[UZUPEŁNIJ: konkretne ustalenia, ceny i terminy — szkic nie zawiera informacji spoza wiadomości]");
            }
            sb.AppendLine();
            // Append rather than AppendLine keeps the sign-off as the last line.
            sb.Append(formal ? "Z poważaniem" : "Pozdrawiam");
        }
        else
        {
            sb.AppendLine(recipient_hint is null ? "Hello," : $"Hello {recipient_hint},");
            sb.AppendLine();
            sb.AppendLine(category switch
            {
                MessageCategory.Invoice => "thank you for sending the invoice. I confirm receipt; the payment will be made by the due date.",
                MessageCategory.QuotationInquiry => "thank you for your interest. We will prepare a proposal and send it by [FILL IN: date].",
                MessageCategory.ContractType => "thank you for the draft contract. We will review it and send our comments by the requested date.",
                MessageCategory.Emergency or MessageCategory.IssueRequest => "thank you for reporting this. We are treating it as urgent and will get back to you within [FILL IN: response time].",
                MessageCategory.SpamSecurity => "this message looks like a scam attempt, so no action will be taken. [FILL IN: whether to reply]",
                _ => "thank you for your message. I will reply as soon as possible."
            });
            if (!short_mode)
            {
                sb.AppendLine();
                sb.AppendLine("[FILL IN: specific agreements, prices and dates — this draft contains no facts beyond the message]");
            }
            sb.AppendLine();
            sb.Append(formal ? "Yours sincerely" : "Kind regards");
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>Deterministic rewrite, NOT a chat reply — improving one's own text and answering someone's
    /// message are different jobs, and the mock must not confuse them.</summary>
    private static string Improve(PreparedAiInput input, bool pl)
    {
        // A null draft is treated as empty. Each line is trimmed and runs of two or more
        // whitespace characters become one space, while blank lines are kept as empty entries.
        var lines = (input.ExistingDraft ?? string.Empty).ReplaceLineEndings("\n").Split('\n')
            .Select(l => Regex.Replace(l.Trim(), @"\s{2,}", " ", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(500))).ToList();
        var text = string.Join('\n', lines);
        // Repeated identical punctuation collapses to one mark, so "!!!" becomes "!" and "..."
        // becomes ".". Mixed runs such as "?!" are left alone.
        text = Regex.Replace(text, @"([!?.,])\1{1,}", "$1", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(500));
        // The pattern's \s also matches a newline, so a line that starts with punctuation is
        // pulled onto the end of the previous line.
        text = Regex.Replace(text, @"\s+([,.;:!?])", "$1", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(500));
        // A lowercase letter is capitalised at the start of the text, after a newline, or after
        // sentence-ending punctuation followed by whitespace. "hej. dzięki" becomes "Hej. Dzięki".
        text = Regex.Replace(text, @"(^|[.!?]\s+|\n)(\p{Ll})", m => m.Groups[1].Value + m.Groups[2].Value.ToUpperInvariant(), RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(500));
        // Three or more consecutive newlines become one blank line, and surrounding whitespace is
        // trimmed.
        text = Regex.Replace(text, @"\n{3,}", "\n\n", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(500)).Trim();

        // The sign-off check uses this lowercased copy, taken before the greeting rewrite. The
        // rewrite cannot add or remove any of the sign-off phrases.
        var lower = text.ToLowerInvariant();
        // Casual greetings become businesslike ones; a sign-off is added when none is present.
        if (pl)
        {
            // Word boundaries stop "Hej" from matching inside longer words. Matching ignores case,
            // so "cześć" is replaced too.
            text = Regex.Replace(text, @"\b(Cześć|Hej)\b", "Dzień dobry", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(500));
            // A Polish draft never receives the English sign-off check, and an English draft never
            // has its greetings rewritten.
            if (!ContainsAny(lower, "pozdrawiam", "z poważaniem", "z wyrazami")) text += "\n\nPozdrawiam";
        }
        else if (!ContainsAny(lower, "regards", "sincerely", "best wishes"))
        {
            text += "\n\nKind regards";
        }
        return text;
    }

    private static string Support(PreparedAiInput input)
    {
        var reference = input.ReferenceText ?? string.Empty;
        var pl = input.Language == "pl";
        // Significant words come from the user's question. Each reference paragraph, split at
        // blank lines, scores one point per word found in its folded form.
        var words = HelpLibrary.SignificantWords(input.Text).ToList();
        // OrderByDescending is a stable sort, so the earliest paragraph wins a tie.
        var best = reference.ReplaceLineEndings("\n").Split("\n\n", StringSplitOptions.RemoveEmptyEntries)
            .Select(p => (Paragraph: p.Trim(), Score: words.Count(w => HelpLibrary.Fold(p).Contains(w, StringComparison.Ordinal))))
            .OrderByDescending(x => x.Score).FirstOrDefault();
        // An empty reference yields no paragraphs, so the default tuple has a null Paragraph. A
        // best score of 0 means no word matched, and both cases give the fallback answer.
        if (best.Paragraph is null || best.Score == 0)
            return pl
                ? "Nie znalazłem odpowiedzi w dokumentacji produktu. Spróbuj sformułować pytanie inaczej albo zgłoś problem do wsparcia z poziomu zakładki Pomoc."
                : "I could not find an answer in the product documentation. Rephrase the question or contact support from the Help tab.";
        return (pl ? "Na podstawie dokumentacji:\n" : "According to the documentation:\n") + best.Paragraph;
    }

    private static IEnumerable<string> ContentSentences(string text)
    {
        // The comma after "dziękuję" and "dziękujemy" stops only "thank you," closing lines from
        // being dropped, so a sentence such as "Dziękuję za ofertę..." still counts. Matching is a
        // case-insensitive prefix test.
        string[] skip = ["dzień dobry", "szanowni", "szanowny", "cześć", "witam", "pozdrawiam", "z poważaniem", "dziękuję,", "dziękujemy,",
            "hello", "dear ", "kind regards", "best regards", "pozdrawiamy", "tel.", "dane do przelewu"];
        // RFC 3676 format=flowed soft wraps (a single newline mid-sentence) are layout, not sentence boundaries,
        // so the text is unwrapped first — otherwise a wrapped sentence is split in two, the second half is
        // discarded as "tiny", and question marks inside a wrapped sentence are miscounted. A greeting line is
        // not joined, so it is not merged into (and dropped with) the first content sentence.
        var joined = Regex.Replace(text.ReplaceLineEndings("\n"), @"(?<!\n)(?<!^(?:dzień dobry|szanown|cześć|witam|hello|dear )[^\n]*)\n(?!\n)", " ", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Multiline, TimeSpan.FromMilliseconds(500));
        // The input is split after sentence-ending punctuation, at blank lines and after a greeting line. Fragments
        // shorter than 25 characters, greeting or sign-off lines, and "---" separators are then
        // dropped, so short messages can end up with no sentences at all.
        return Regex.Split(joined, @"(?<=[.!?])\s+|\n+", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(500))
            .Select(s => s.Trim()).Where(s => s.Length >= 25 && !skip.Any(k => s.StartsWith(k, StringComparison.OrdinalIgnoreCase)) && !s.StartsWith("---", StringComparison.Ordinal));
    }

    private static string? FirstName(string text)
    {
        // The name is the first capitalised word on a line after a sign-off, and matching is
        // case-sensitive. "Pozdrawiam,\nAnna Nowak" gives "Anna", and "Anna-Maria" gives "Anna". A
        // lowercase "pozdrawiam" does not match.
        var match = Regex.Match(text, @"(?:Pozdrawiam|Pozdrawiamy|Pozdrawienia|Regards|Kind regards|Best regards)[,\s]*\n+\s*(?<name>\p{Lu}\p{Ll}+)", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(500));
        return match.Success ? match.Groups["name"].Value : null;
    }

    /// <summary>
    /// Ordinal case-insensitive substring test; it returns true as soon as any one needle is found.
    /// </summary>
    private static bool ContainsAny(string text, params string[] needles) => needles.Any(n => text.Contains(n, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Dotted and worded dates are collected separately, then merged and ordered by their position
    /// in the text.
    /// </summary>
    private static IEnumerable<(string Text, DateOnly Date)> AllDates(string text)
    {
        var found = new List<(int, string, DateOnly)>();
        // Impossible dotted dates such as 31.02.2025 fail TryParseExact and are skipped.
        // Single-digit or zero-padded parts both parse, so "5.3.2025" gives 2025-03-05.
        foreach (Match m in DatePattern().Matches(text))
            if (DateOnly.TryParseExact(m.Value, ["d.M.yyyy", "dd.MM.yyyy"], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d))
                found.Add((m.Index, m.Value, d));
        // A worded date needs a known month, a day from 1 to 31 and a year from 2000 to 2100. A
        // day that is too large for its month, such as "31 kwietnia 2025", throws in the DateOnly
        // constructor and is silently skipped.
        foreach (Match m in WordDatePattern().Matches(text))
            if (Months.TryGetValue(m.Groups["month"].Value, out var month) && int.TryParse(m.Groups["day"].Value, System.Globalization.CultureInfo.InvariantCulture, out var day) && int.TryParse(m.Groups["year"].Value, System.Globalization.CultureInfo.InvariantCulture, out var year) && day is >= 1 and <= 31 && year is >= 2000 and <= 2100)
                try { found.Add((m.Index, m.Value, new DateOnly(year, month, day))); } catch (ArgumentOutOfRangeException) { }
        return found.OrderBy(f => f.Item1).Select(f => (f.Item2, f.Item3));
    }

    /// <summary>A market amount: the currency MARKER is required, because "10-latka" is NOT "10 PLN" — without
    /// it the mock counted a company's age as a monthly bill.</summary>
    [GeneratedRegex(@"\b\d{1,3}(?:[ \u00A0]?\d{3})*(?:[,.]\d{2})?\s?(?:PLN|zł|EUR|USD|GBP|€|\$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 500)]
    private static partial Regex AmountPattern();

    /// <summary>A dotted date, day.month.year.</summary>
    [GeneratedRegex(@"\b\d{1,2}\.\d{1,2}\.\d{4}\b", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 500)]
    private static partial Regex DatePattern();

    /// <summary>
    /// Entries are scored in this order, which decides ties. Weights add up per token found, and
    /// subject hits count three times.
    /// </summary>
    private static readonly (MessageCategory, (string Token, int Weight)[])[] CategoryRules =
    [
        (MessageCategory.Emergency, [("pilne", 3), ("pilny", 3), ("natychmiast", 3), ("asap", 3), ("urgent", 3), ("awaria", 3), ("nie działa", 2), ("od rana", 1)]),
        (MessageCategory.IssueRequest, [("nie mogę zalogować", 4), ("zalogować", 2), ("pomoc", 2), ("problem", 2), ("błąd", 2), ("support", 1), ("reklamacj", 3), ("help", 1), ("hasł", 1)]),
        (MessageCategory.ContractType, [("umow", 3), ("contract", 3), ("agreement", 3), ("do podpisu", 2), ("podpisani", 1)]),
        (MessageCategory.Invoice, [("faktur", 3), ("invoice", 3), ("płatności", 2), ("payment", 2), ("przelew", 2), ("zapłat", 1), ("overdue", 1), ("rachunek", 2)]),
        (MessageCategory.QuotationInquiry, [("oferta", 3), ("oferty", 3), ("ofertow", 3), ("wycen", 3), ("proposal", 3), ("quote", 3), ("cennik", 2), ("rfp", 2)])
    ];

    /// <summary>
    /// Polish months are listed in their genitive form, as they appear after a day number. Lookup
    /// ignores case to match WordDatePattern's IgnoreCase.
    /// </summary>
    private static readonly Dictionary<string, int> Months = new(StringComparer.OrdinalIgnoreCase)
    {
        ["stycznia"] = 1, ["lutego"] = 2, ["marca"] = 3, ["kwietnia"] = 4, ["maja"] = 5, ["czerwca"] = 6,
        ["lipca"] = 7, ["sierpnia"] = 8, ["września"] = 9, ["października"] = 10, ["listopada"] = 11, ["grudnia"] = 12,
        ["january"] = 1, ["february"] = 2, ["march"] = 3, ["april"] = 4, ["may"] = 5, ["june"] = 6,
        ["july"] = 7, ["august"] = 8, ["september"] = 9, ["october"] = 10, ["november"] = 11, ["december"] = 12
    };

    /// <summary>
    /// Only full month names followed by a four-digit year are recognised, so "5 maja 2025" matches
    /// while "5 maja" or "5 sty 2025" do not.
    /// </summary>
    [GeneratedRegex(@"\b(?<day>\d{1,2})\s+(?<month>stycznia|lutego|marca|kwietnia|maja|czerwca|lipca|sierpnia|września|października|listopada|grudnia|january|february|march|april|may|june|july|august|september|october|november|december)\s+(?<year>\d{4})\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 500)]
    private static partial Regex WordDatePattern();
}
