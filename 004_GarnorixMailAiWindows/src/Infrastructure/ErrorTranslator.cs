/*
 * Turns exceptions into Polish user-facing messages and log text. A domain error's code is looked
 * up in a fixed table, a validation failure can also name its field from the exception details,
 * and each translated message ends with the code in parentheses. Other exceptions get a generic
 * message naming only their type, and ForLog hands exceptions to SecretRedactor rather than
 * formatting them here.
 */
using Garnorix.MailAi.Diagnostics;
using Garnorix.MailAi.Domain.Errors;

namespace Garnorix.MailAi.Windows.Infrastructure;

/// <summary>Techniczne błędy → polskie komunikaty z kodem błędu.</summary>
public static class ErrorTranslator
{
    /// <summary>
    /// Keys must match DomainException.Code exactly, case included, because the comparer is
    /// ordinal; an unlisted code falls back to a generic sentence in ToMessage.
    /// </summary>
    private static readonly Dictionary<string, string> Messages = new(StringComparer.Ordinal)
    {
        ["VALIDATION_FAILED"] = "Sprawdź wprowadzone dane.",
        ["LIMIT_EXCEEDED"] = "Limit użycia AI w tym okresie został wyczerpany. Poczta i wszystkie operacje lokalne nadal działają bez ograniczeń.",
        ["AI_DISABLED"] = "Funkcje AI są wyłączone. Włącz je w ustawieniach prywatności, jeśli chcesz z nich korzystać.",
        ["CONSENT_REQUIRED"] = "Ta operacja wymaga Twojej wyraźnej zgody.",
        ["OFFLINE"] = "Brak połączenia z serwerem GARNORIX. Poczta lokalna działa, a operacje AI zostały wstrzymane do czasu przywrócenia połączenia.",
        ["TIMEOUT"] = "Operacja trwała zbyt długo i została przerwana. Spróbuj ponownie za chwilę.",
        ["PROVIDER_AUTH_FAILED"] = "Serwer odrzucił dane logowania. Sprawdź nazwę użytkownika i hasło (często potrzebne jest hasło aplikacji). Konta Google Workspace mogą wymagać logowania OAuth, którego aplikacja jeszcze nie obsługuje.",
        ["OAUTH_REQUIRED"] = "Ten dostawca poczty (Microsoft 365 / Outlook.com) nie przyjmuje haseł do programów pocztowych, także haseł aplikacji — wymaga logowania OAuth, którego aplikacja jeszcze nie obsługuje. Skrzynki tego dostawcy nie można teraz dodać.",
        ["PROVIDER_UNAVAILABLE"] = "Serwer jest chwilowo niedostępny lub nie można się z nim połączyć. Twoje dane lokalne nie zostały zmienione.",
        ["PROVIDER_REJECTED"] = "Serwer odrzucił żądanie.",
        ["PROVIDER_MALFORMED_RESPONSE"] = "Odpowiedź usługi była niezrozumiała. Spróbuj ponownie; nie naliczono jej do limitu.",
        ["PROVIDER_NOT_CONFIGURED"] = "Konfiguracja jest niekompletna. Szczegóły znajdziesz w zakładce Diagnostyka.",
        ["SECRET_NOT_FOUND"] = "Hasło skrzynki nie jest dostępne w bezpiecznym magazynie. Wpisz je ponownie.",
        ["STORAGE_FAILURE"] = "Nie udało się odczytać lub zapisać danych lokalnych.",
        ["DATABASE_TOO_NEW"] = "Baza danych pochodzi z nowszej wersji aplikacji. Zainstaluj najnowszą wersję; dane nie zostały zmienione.",
        ["MIGRATION_FAILED"] = "Aktualizacja bazy danych nie powiodła się. Kopia zapasowa sprzed aktualizacji została zachowana.",
        ["CONFLICT"] = "Ta operacja nie może zostać wykonana w obecnym stanie.",
        ["NOT_FOUND"] = "Nie znaleziono żądanego elementu.",
        ["UNAUTHORIZED"] = "Zaloguj się do konta GARNORIX (zakładka „Konto”), aby korzystać z tej funkcji. Poczta działa bez logowania.",
        ["FORBIDDEN"] = "Brak uprawnień do tej operacji.",
        ["INVALID_CREDENTIALS"] = "Nieprawidłowy adres e-mail lub hasło.",
        ["ACCOUNT_LOCKED"] = "Konto zostało tymczasowo zablokowane po wielu nieudanych próbach. Spróbuj ponownie później.",
        ["EMAIL_ALREADY_REGISTERED"] = "Konto z tym adresem już istnieje. Zaloguj się.",
        ["RATE_LIMITED"] = "Zbyt wiele żądań. Odczekaj chwilę i spróbuj ponownie.",
        ["DEVICE_LIMIT_EXCEEDED"] = "Osiągnięto limit urządzeń dla tego planu. Dezaktywuj nieużywane urządzenie.",
        ["DEVICE_NOT_ACTIVE"] = "To urządzenie zostało dezaktywowane. Zarejestruj je ponownie.",
        ["COST_CIRCUIT_OPEN"] = "Funkcje AI są chwilowo wstrzymane przez operatora usługi. Spróbuj później.",
        ["PAID_PLANS_DISABLED"] = "Plany płatne nie są jeszcze dostępne.",
        ["SERVICE_UNAVAILABLE"] = "Usługa jest chwilowo niedostępna.",
        ["PAYLOAD_TOO_LARGE"] = "Dane są zbyt duże.",
        ["INVALID_REFRESH_TOKEN"] = "Sesja wygasła. Zaloguj się ponownie.",
        ["EMAIL_NOT_VERIFIED"] = "Potwierdź adres e-mail (zakładka „Konto”), aby korzystać z funkcji AI. Poczta działa bez tego.",
        ["INVALID_VERIFICATION_CODE"] = "Kod jest nieprawidłowy albo wygasł. Poproś o nowy kod.",
        ["IDEMPOTENCY_KEY_REUSED"] = "To żądanie zostało już wykonane z innymi danymi.",
        ["CANCELLED"] = "Operacja została anulowana.",
        ["UPDATE_VERIFICATION_FAILED"] = "Pobrana aktualizacja nie przeszła weryfikacji i została usunięta. Obecna wersja działa bez zmian; spróbuj ponownie później.",
    };

    /// <summary>
    /// Field names are matched ignoring case, so each paired entry such as "Password" and
    /// "password" is one key; the indexer initializer lets the later entry overwrite the earlier
    /// one.
    /// </summary>
    private static readonly Dictionary<string, string> Fields = new(StringComparer.OrdinalIgnoreCase)
    {
        ["EmailAddress"] = "adres e-mail",
        ["email"] = "adres e-mail",
        ["ImapHost"] = "serwer IMAP",
        ["SmtpHost"] = "serwer SMTP",
        ["ImapPort"] = "port IMAP",
        ["SmtpPort"] = "port SMTP",
        ["DisplayName"] = "nazwa skrzynki",
        ["Password"] = "hasło",
        ["password"] = "hasło",
        ["Username"] = "nazwa użytkownika",
        ["content"] = "treść szkicu",
        ["subject"] = "temat",
        ["description"] = "opis",
    };

    public static string ToMessage(DomainException exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        // The base text comes from this lookup; the code suffix is added at the end whether or not
        // the code was known.
        var base_ = Messages.TryGetValue(exception.Code, out var known) ? known : "Operacja nie powiodła się.";

        // Only validation failures whose details hold a string under "field" get extra text; a
        // missing key or a non-string value leaves the base message unchanged.
        if (exception.Code == "VALIDATION_FAILED" && exception.Details.TryGetValue("field", out var field) && field is string fieldName)
        {
            // An unknown field name adds nothing. For example, field "PASSWORD" matches its key
            // despite the case and gives "Sprawdź wprowadzone dane. Pole: hasło. (kod:
            // VALIDATION_FAILED)".
            base_ += Fields.TryGetValue(fieldName, out var label) ? " Pole: " + label + "." : string.Empty;
            // A message mentioning placeholders replaces the whole text, field label included,
            // with the instruction to fill in the draft's placeholders. This check sits inside the
            // field branch, so it also needs a string field detail.
            if (exception.Message.Contains("placeholders", StringComparison.OrdinalIgnoreCase))
            {
                base_ = "Szkic nadal zawiera miejsca do uzupełnienia ([UZUPEŁNIJ: ...]). Uzupełnij je przed zatwierdzeniem.";
            }
        }

        // For example, an unlisted code "X" gives "Operacja nie powiodła się. (kod: X)".
        return base_ + " (kod: " + exception.Code + ")";
    }

    /// <summary>
    /// Only the exception's type name reaches the user, not its message or stack trace. The text
    /// refers to the log and the Diagnostyka tab, but this method writes nothing itself.
    /// </summary>
    public static string UnexpectedMessage(Exception exception)
        => "Wystąpił nieoczekiwany błąd (" + exception.GetType().Name + "). Szczegóły techniczne zapisano w dzienniku; użyj zakładki Diagnostyka, aby zgłosić problem.";

    /// <summary>Log/diagnostyka = wyjątek zawsze przez SecretRedactor, nigdy surowo.</summary>
    public static string ForLog(Exception exception)
        => SecretRedactor.Describe(exception, 300);
}
