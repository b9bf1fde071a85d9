/*
 * Turns domain enums, plan snapshots, dollar amounts and timestamps into the Polish display text
 * the Windows UI shows. Each enum mapping is a switch expression whose discard arm catches every
 * value not listed, so none of them throws on an unexpected value. When takes the current moment
 * as a parameter instead of reading the clock, and compares both moments in the machine's local
 * time zone.
 */
using System.Globalization;
using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Domain.Limits;
using Garnorix.MailAi.Domain.Mail;

namespace Garnorix.MailAi.Windows.Infrastructure;

public static class UiStrings
{
    public static string Category(MessageCategory category) => category switch
    {
        MessageCategory.Emergency => "Pilne",
        MessageCategory.Invoice => "Faktura",
        MessageCategory.QuotationInquiry => "Oferta",
        MessageCategory.IssueRequest => "Wsparcie / zgłoszenie",
        MessageCategory.ContractType => "Umowa",
        MessageCategory.SpamSecurity => "Podejrzany spam",
        _ => "Inne"
    };

    /// <summary>
    /// Any value other than Low, Medium or High, including unlisted ones, shows as the highest
    /// priority.
    /// </summary>
    public static string Priority(MessagePriority priority) => priority switch
    {
        MessagePriority.Low => "niski",
        MessagePriority.Medium => "normalny",
        MessagePriority.High => "wysoki",
        _ => "najwyższy"
    };

    /// <summary>
    /// Unlike the other mappings, an unlisted operation type falls back to its enum member name
    /// instead of a fixed label.
    /// </summary>
    public static string Operation(AiOperationType type) => type switch
    {
        AiOperationType.MessageSummary => "Streszczenie wiadomości",
        AiOperationType.ThreadSummary => "Streszczenie wątku",
        AiOperationType.Classification => "Klasyfikacja",
        AiOperationType.ExtractTasks => "Zadania i terminy",
        AiOperationType.ToneIntent => "Ton i intencja",
        AiOperationType.CreateDraft => "Szkic odpowiedzi",
        AiOperationType.ImproveDraft => "Poprawa języka szkicu",
        AiOperationType.SupportAssistant => "Asystent wsparcia",
        _ => type.ToString()
    };

    public static string OperationStatus(AiOperationStatus status) => status switch
    {
        AiOperationStatus.Succeeded => "wykonana",
        AiOperationStatus.Failed => "błąd",
        AiOperationStatus.Blocked => "zablokowana",
        _ => "anulowana"
    };

    public static string Analysis(AnalysisStatus status) => status switch
    {
        AnalysisStatus.Completed => "Przeanalizowana",
        AnalysisStatus.Queued => "W kolejce",
        AnalysisStatus.Failed => "Błąd analizy",
        _ => "Nieprzeanalizowana"
    };

    public static string Draft(DraftStatus status) => status switch
    {
        DraftStatus.Approved => "Zatwierdzony",
        DraftStatus.Sent => "Wysłany",
        DraftStatus.Discarded => "Odrzucony",
        _ => "Szkic"
    };

    public static string Subscription(SubscriptionStatus status) => status switch
    {
        SubscriptionStatus.Trial => "okres próbny",
        SubscriptionStatus.Active => "aktywny",
        SubscriptionStatus.PastDue => "zaległa płatność",
        SubscriptionStatus.Paused => "wstrzymany",
        SubscriptionStatus.Canceled => "anulowany",
        SubscriptionStatus.Expired => "wygasły",
        SubscriptionStatus.Refunded => "zwrócony",
        _ => "zakwestionowany"
    };

    /// <summary>
    /// The status suffix is dropped only when IsTrial is set and Status is Trial at the same time;
    /// with IsTrial false and Status Trial, the title still reads the plan name followed by "—
    /// okres próbny".
    /// </summary>
    public static string PlanTitle(EntitlementSnapshot plan) =>
        plan.IsTrial && plan.Status == SubscriptionStatus.Trial
            ? plan.PlanName
            : $"{plan.PlanName} — {Subscription(plan.Status)}";

    /// <summary>
    /// Exactly zero prints $0, and anything below one cent, negatives included, gets six decimals:
    /// 0.0042 gives $0.004200. Larger amounts get four decimals: 1.5 gives $1.5000.
    /// </summary>
    public static string Money(decimal usd) =>
        usd == 0m ? "$0" : usd < 0.01m ? $"${usd:0.000000}" : $"${usd:0.0000}";

    /// <summary>
    /// Dates are compared by local calendar day, so a value at 23:30 on the day before now gives
    /// "wczoraj 23:30". Older dates in the current year drop the year, and dates from other years
    /// drop the time. Dates after today get no special label and fall through to the same year
    /// rules.
    /// </summary>
    public static string When(DateTimeOffset value, DateTimeOffset now)
    {
        var local = value.ToLocalTime();
        var today = now.ToLocalTime().Date;
        if (local.Date == today) return $"dziś {local:HH:mm}";
        if (local.Date == today.AddDays(-1)) return $"wczoraj {local:HH:mm}";
        var culture = CultureInfo.GetCultureInfo("pl-PL");
        return local.Year == today.Year ? local.ToString("d MMM HH:mm", culture) : local.ToString("d MMM yyyy", culture);
    }
}
