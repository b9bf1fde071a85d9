/*
 * View model for the consent overlay shown before an AI run. It turns one AiPreviewResult into
 * display strings for the text to be sent, the model, the recipient, the cost, the size, the
 * masking and the usage limit. It completes with true through ConfirmCommand or with false through
 * CancelCommand, and the caller awaits that value. Confirm cannot execute while the preview
 * reports the limit as reached.
 */
using Garnorix.MailAi.Application.Services;
using Garnorix.MailAi.Windows.Infrastructure;

namespace Garnorix.MailAi.Windows.ViewModels;

/// <summary>
/// Pokazuje dokładnie, co zostanie wysłane modelowi, co zostanie zamaskowane i kto to
/// zobaczy — zanim użytkownik cokolwiek uruchomi.
/// Potwierdzenie jest zablokowane, gdy limit użycia AI został wyczerpany.
/// </summary>
public sealed class ConsentViewModel : OverlayViewModel<bool>
{
    public ConsentViewModel(string operationTitle, AiPreviewResult preview)
    {
        OperationTitle = operationTitle;
        Preview = preview;
        // Confirm's CanExecute reads LimitReached from the preview passed to this constructor.
        ConfirmCommand = new RelayCommand(() => Complete(true), () => !preview.LimitReached);
        CancelCommand = new RelayCommand(() => Complete(false));
    }

    public string OperationTitle { get; }

    public AiPreviewResult Preview { get; }

    public string Text => Preview.RenderedText;

    public string ModelText
    {
        get
        {
            // For the backend route the server picks the model, so the method returns before the
            // model name or the mock note is added.
            if (Preview.Preview.ViaBackend)
            {
                return "wybierany przez serwer GARNORIX";
            }

            return Preview.Preview.Model + (Preview.Preview.IsMockProvider ? " (symulacja — bez prawdziwego modelu)" : string.Empty);
        }
    }

    public string RouteText
    {
        get
        {
            // The mock check comes first, so a mock provider reads as having no recipient even
            // when ViaBackend is also set.
            if (Preview.Preview.IsMockProvider)
            {
                return "Odbiorca: nikt (symulacja na tym komputerze)";
            }

            return Preview.Preview.ViaBackend
                ? "Odbiorca: serwer GARNORIX, który przekaże tekst dostawcy AI. Serwer nie zapisuje tekstu ani odpowiedzi w bazie danych ani w dziennikach; odpowiedź trzyma w pamięci do 2 minut, żeby powtórzone żądanie nie zostało policzone dwa razy."
                : "Odbiorca: dostawca AI, bezpośrednio z tego komputera.";
        }
    }

    public bool IsMock => Preview.Preview.IsMockProvider;

    /// <summary>
    /// On the backend route no money amount is shown because the plan covers the cost. The direct
    /// route shows the estimated cost, followed by the same token estimates.
    /// </summary>
    public string CostText => Preview.Preview.ViaBackend
        ? $"Koszt pokrywa Twój plan (~{Preview.Preview.EstimatedInputTokens} tokenów wejścia, do ~{Preview.Preview.ExpectedOutputTokens} wyjścia)"
        : $"Szacowany koszt: {UiStrings.Money(Preview.Preview.EstimatedCostUsd)} "
        + $"(~{Preview.Preview.EstimatedInputTokens} tokenów wejścia, do ~{Preview.Preview.ExpectedOutputTokens} wyjścia)";

    public string SizeText
    {
        get
        {
            var input = Preview.Preview.Input;
            var sent = $"Wysyłane: {input.SentChars} z {input.OriginalChars} znaków";
            // With truncation the note is appended; for example, 4000 sent of 12000 original
            // characters gets the shortened-text suffix.
            return input.Truncated ? sent + " — tekst został skrócony do ustawionego limitu" : sent;
        }
    }

    public string MaskedText
    {
        get
        {
            var input = Preview.Preview.Input;
            var counts = input.MaskedCounts;
            // The hidden-character note is appended in both branches below, whether or not
            // anything was masked.
            var unicode = input.RemovedHiddenCharacters > 0
                ? $". Usunięto {input.RemovedHiddenCharacters} niewidocznych znaków (mogły ukrywać polecenia dla modelu)"
                : string.Empty;
            if (counts.Count == 0)
            {
                return "Dane osobowe: nie wykryto lub maskowanie jest wyłączone" + unicode;
            }

            // Sorting by kind code ordinally keeps the order stable. For example,
            // {"PHONE":1,"EMAIL":2} gives "2 × e-maile, 1 × telefony".
            var description = string.Join(", ", counts.OrderBy(static c => c.Key, System.StringComparer.Ordinal)
                .Select(static c => $"{c.Value} × {Kind(c.Key)}"));
            return "Zamaskowano: " + description + unicode;
        }
    }

    public string LimitText
    {
        get
        {
            var entitlement = Preview.Entitlement;
            // With no entitlement the text stays empty, even if LimitReached is true.
            if (entitlement is null)
            {
                return string.Empty;
            }

            if (Preview.LimitReached)
            {
                return "Limit użycia AI w tym okresie został wyczerpany — ta operacja nie zostanie wykonana.";
            }

            // For example, Remaining 5 and Limit 20 reads as using 1 of the 5 left, limit 20.
            return $"Ta operacja zużyje 1 z {entitlement.Usage.Remaining} pozostałych w tym okresie (limit: {entitlement.Usage.Limit}).";
        }
    }

    public bool LimitReached => Preview.LimitReached;

    public RelayCommand ConfirmCommand { get; }

    public RelayCommand CancelCommand { get; }

    /// <summary>
    /// Maps masking kind codes to Polish labels; any unknown code is shown as it is.
    /// </summary>
    internal static string Kind(string kind) => kind switch
    {
        "EMAIL" => "e-maile",
        "PHONE" => "telefony",
        "IBAN" => "numery kont i IBAN",
        "CARD" => "karty",
        "PESEL" => "PESEL",
        "NIP" => "NIP",
        "REGON" => "REGON",
        "IDDOC" => "numery dokumentów",
        "IP" => "adresy IP",
        "SECRET" => "hasła, kody i klucze",
        _ => kind
    };
}
