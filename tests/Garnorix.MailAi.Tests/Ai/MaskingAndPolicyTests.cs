/*
 * Checks the privacy layer that works on text before any AI call. PersonalDataMasker and
 * PlaceholderEngine replace personal data with numbered placeholders and can restore the original.
 * AiPolicy.Prepare refuses or trims a request according to PrivacySettings and the trigger. Every
 * masking case also sends the result back through Unmask or Deanonymize, so a placeholder that
 * cannot be restored fails the test just as a missed match does.
 */
using Garnorix.MailAi.Ai;
using Garnorix.MailAi.Ai.Pii;
using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Settings;

namespace Garnorix.MailAi.Tests.Ai;

public sealed class MaskingAndPolicyTests
{
    [Theory]
    [InlineData("Przelew na PL61 1090 1014 0000 0712 1981 2874 do piątku.", "IBAN", true)]
    [InlineData("Karta 4111 1111 1111 1111 wygasła.", "CARD", true)]
    [InlineData("PESEL klienta: 44051401359.", "PESEL", true)]
    [InlineData("NIP firmy 526-000-12-46, proszę o fakturę.", "NIP", true)]
    [InlineData("Pisz na jan.kowalski@example.com albo dzwoń.", "EMAIL", true)]
    [InlineData("Telefon: +48 601 234 567.", "PHONE", true)]
    [InlineData("PESEL z błędem: 44051401358.", "PESEL", false)]
    public void Mask_ReplacesOnlyValidPersonalData_AndUnmaskRestoresIt(string text, string kind, bool masked)
    {
        // A new session for each case means the first placeholder of each kind is expected as
        // number 1. The session also keeps the mapping that Unmask reads later.
        var session = new MaskingSession();
        var result = PersonalDataMasker.Mask(text, session);

        Assert.Equal(masked, result.Text.Contains($"[{kind}_1]"));
        // GetValueOrDefault gives 0 when a kind has no entry, so the rejected row passes whether
        // Counts leaves the kind out or stores zero for it.
        Assert.Equal(masked ? 1 : 0, result.Counts.GetValueOrDefault(kind));
        // Unmask must give back the exact original text, including the row where nothing was
        // masked.
        Assert.Equal(text, session.Unmask(result.Text));
    }

    /// <summary>
    /// The two URL rows differ only in what follows the link, a word or a line break, so the match
    /// must end where the link ends in both cases. The last row mixes times, hyphenated digit
    /// groups and ranges, and must produce no placeholder at all.
    /// </summary>
    [Theory]
    [InlineData("Link https://example.com/reset/AbCdEfGhIjKlMnOpQrStUvWxYz012345 wygasa.", "URL")]
    [InlineData("Link https://example.com/reset/AbCdEfGhIjKlMnOpQrStUvWxYz012345\nPozdrawiam", "URL")]
    [InlineData("Dowód osobisty ABC123456.", "IDDOC")]
    [InlineData("Paszport AB 1234567.", "IDDOC")]
    [InlineData("Telefon 22-123-45-67.", "PHONE")]
    [InlineData("Spotkanie o 12 30, kod 00-950, lata 2019-2020, pokoje 10-20.", null)]
    public void Anonymize_MasksLinkTokensAndIdentityDocuments_ButNotOrdinaryNumbers(string text, string? kind)
    {
        // Anonymize keeps no session, so its Mapping has to be passed back to Deanonymize by hand.
        var result = PlaceholderEngine.Anonymize(text);

        Assert.Equal(kind is null ? [] : new[] { $"[{kind}_1]" }, result.Mapping.Keys);
        Assert.Equal(text, PlaceholderEngine.Deanonymize(result.Anonymized, result.Mapping));
    }

    /// <summary>
    /// Each row maps the AI switch, the auto-analysis switch and the trigger to the expected
    /// DomainException code, or to null when Prepare should let the content through. Automation
    /// needs auto-analysis, and CreateDraft is refused under Automation even when auto-analysis is
    /// on.
    /// </summary>
    [Theory]
    [InlineData(false, false, "UserAction", "MessageSummary", "AI_DISABLED")]
    [InlineData(true, false, "Automation", "Classification", "CONSENT_REQUIRED")]
    [InlineData(true, true, "Automation", "CreateDraft", "CONSENT_REQUIRED")]
    [InlineData(true, true, "Automation", "MessageSummary", null)]
    [InlineData(true, false, "UserAction", "ImproveDraft", "VALIDATION_FAILED")]
    [InlineData(true, false, "UserAction", "ThreadSummary", "VALIDATION_FAILED")]
    public void Prepare_RefusesWhatSettingsAndTriggerDoNotAllow(bool aiEnabled, bool auto, string trigger, string operation, string? code)
    {
        var settings = new PrivacySettings { AiEnabled = aiEnabled, AutoAnalysisEnabled = auto };
        var request = new AiTaskRequest { Operation = Enum.Parse<AiOperationType>(operation), IdempotencyKey = "k", Subject = "Temat", Content = "Treść wiadomości." };

        // The call is wrapped in a lambda so it can serve both the success path and ThrowsAny,
        // which also accepts subclasses of DomainException.
        var prepare = () => new AiPolicy().Prepare(request, settings, Enum.Parse<AiTriggerKind>(trigger));

        // On success the prepared text is exactly Content, without the Subject.
        if (code is null) Assert.Equal("Treść wiadomości.", prepare().Text);
        else Assert.Equal(code, Assert.ThrowsAny<DomainException>(prepare).Code);
    }

    /// <summary>
    /// With a budget of 1000, an 800-character text passes untouched and a 5000-character text is
    /// cut to exactly 1000. A budget of 100 still sends 500, so the budget is raised to that size
    /// before truncating.
    /// </summary>
    [Theory]
    [InlineData(1000, 800, 800, false)]
    [InlineData(1000, 5000, 1000, true)]
    [InlineData(100, 5000, 500, true)]
    public void Prepare_TruncatesToTheValidatedBudget(int budget, int length, int sent, bool truncated)
    {
        var content = new string('x', length);
        var settings = new PrivacySettings { AiEnabled = true, MaxContextChars = budget };

        var input = new AiPolicy().Prepare(new AiTaskRequest { Operation = AiOperationType.MessageSummary, IdempotencyKey = "k", Content = content }, settings, AiTriggerKind.UserAction);

        Assert.Equal((sent, truncated), (input.Text.Length, input.Truncated));
        // The marker sits inside the budgeted length, because the length check above counts it.
        Assert.Equal(truncated, input.Text.Contains("[...text shortened...]"));
    }
}
