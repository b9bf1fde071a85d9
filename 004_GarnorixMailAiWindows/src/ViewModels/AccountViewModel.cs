/*
 * Drives the account card: sign-in and registration, password reset, e-mail verification, paid
 * plan checkout, the subscription portal and support tickets, all through `_core.BackendAccount`,
 * with results reported via `_host` banners or bound status text. `LoadAsync` is the single
 * refresh path: it re-reads the backend overview and rebuilds every displayed field, and commands
 * that change server state call it afterwards. Visibility flags such as `ShowSignInForm` or
 * `ShowEmailVerification` are computed properties with no backing field, so the setters of the
 * fields they read raise their change notifications by hand. When `BackendAccount` is null
 * (sandbox mode), `LoadAsync` only re-announces availability and leaves the rest of the state as
 * it was. Most commands clear their message text, set `IsBusy`, and reset `IsBusy` in a `finally`
 * block.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using Garnorix.MailAi.Application;
using Garnorix.MailAi.Application.Backend;
using Garnorix.MailAi.Domain.Contracts;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Windows.Infrastructure;

namespace Garnorix.MailAi.Windows.ViewModels;

/// <summary>
/// One selectable paid plan in `Plans`: `Code` is what `ChoosePlanAsync` sends to get a checkout
/// URL, and `Description` is built in `LoadAsync` from the plan's monthly AI operation count and
/// device limit.
/// </summary>
public sealed record PlanChoice(string Code, string Name, string Description);

public sealed class AccountViewModel : ObservableObject
{
    private readonly CoreServices _core;
    private readonly IUiHost _host;

    private bool _isSignedIn;
    private double _usedRatio;
    private bool _paidPlansEnabled;
    private bool _attachDiagnostics;
    private bool _isBusy;
    private bool _canManage;
    private bool _emailFlowsAvailable;
    private bool _showResetForm;
    private bool _emailVerificationRequired;
    private string _email = string.Empty;
    private string _password = string.Empty;
    private string _formError = string.Empty;
    private string _signedInEmail = string.Empty;
    private string _planText = string.Empty;
    private string _usageText = string.Empty;
    private string _pendingText = string.Empty;
    private string _ticketSubject = string.Empty;
    private string _ticketDescription = string.Empty;
    private string _resetCode = string.Empty;
    private string _newPassword = string.Empty;
    private string _resetStatus = string.Empty;
    /// <summary>
    /// Starts as true so the verification panel stays hidden until `LoadAsync` reports otherwise;
    /// this matches the `?? true` fallback used there.
    /// </summary>
    private bool _emailVerified = true;
    private string _verificationCode = string.Empty;
    private string _verificationStatus = string.Empty;

    public AccountViewModel(CoreServices core, IUiHost host)
    {
        _core = core;
        _host = host;
        SignInCommand = new AsyncRelayCommand(SignInAsync);
        RegisterCommand = new AsyncRelayCommand(RegisterAsync);
        SignOutCommand = new AsyncRelayCommand(SignOutAsync);
        // Refresh reruns the full `LoadAsync`, including the fresh overview fetch and the rebuild
        // of the plan list.
        RefreshCommand = new AsyncRelayCommand(ct => LoadAsync(ct));
        ManageCommand = new AsyncRelayCommand(ManageAsync);
        ChoosePlanCommand = new AsyncRelayCommand(ChoosePlanAsync);
        SubmitTicketCommand = new AsyncRelayCommand(SubmitTicketAsync);
        // Switching between sign-in and reset mode clears both `ResetStatus` and `FormError`, so a
        // message from one mode is not shown in the other.
        ToggleResetCommand = new RelayCommand(() => { ShowResetForm = !ShowResetForm; ResetStatus = string.Empty; FormError = string.Empty; });
        RequestResetCommand = new AsyncRelayCommand(RequestResetAsync);
        ConfirmResetCommand = new AsyncRelayCommand(ConfirmResetAsync);
        RequestVerificationCommand = new AsyncRelayCommand(RequestVerificationAsync);
        ConfirmVerificationCommand = new AsyncRelayCommand(ConfirmVerificationAsync);
    }

    public ObservableCollection<PlanChoice> Plans { get; } = new();

    public AsyncRelayCommand SignInCommand { get; }
    public AsyncRelayCommand RegisterCommand { get; }
    public AsyncRelayCommand SignOutCommand { get; }
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand ManageCommand { get; }
    public AsyncRelayCommand ChoosePlanCommand { get; }
    public AsyncRelayCommand SubmitTicketCommand { get; }
    public RelayCommand ToggleResetCommand { get; }
    public AsyncRelayCommand RequestResetCommand { get; }
    public AsyncRelayCommand ConfirmResetCommand { get; }
    public AsyncRelayCommand RequestVerificationCommand { get; }
    public AsyncRelayCommand ConfirmVerificationCommand { get; }

    public bool EmailFlowsAvailable
    {
        get => _emailFlowsAvailable;
        private set
        {
            // Dependents are re-announced only when `SetProperty` reports a real change, because
            // `ShowForgotPassword` and `ShowEmailVerification` are computed on read and would
            // otherwise keep stale bindings.
            if (SetProperty(ref _emailFlowsAvailable, value))
            {
                OnPropertyChanged(nameof(ShowForgotPassword));
                OnPropertyChanged(nameof(ShowEmailVerification));
            }
        }
    }

    /// <summary>
    /// True only for a signed-out user on a configured backend whose server offers e-mail flows.
    /// Example: backend present, not signed in, flows available gives true; signing in makes it
    /// false through the `IsSignedIn` setter.
    /// </summary>
    public bool ShowForgotPassword => EmailFlowsAvailable && ShowSignInForm;

    public bool ShowResetForm
    {
        get => _showResetForm;
        private set => SetProperty(ref _showResetForm, value);
    }

    public string ResetCode
    {
        get => _resetCode;
        set => SetProperty(ref _resetCode, value);
    }

    public string NewPassword
    {
        get => _newPassword;
        set => SetProperty(ref _newPassword, value);
    }

    public string ResetStatus
    {
        get => _resetStatus;
        private set => SetProperty(ref _resetStatus, value);
    }

    public bool EmailVerified
    {
        get => _emailVerified;
        private set
        {
            if (SetProperty(ref _emailVerified, value))
            {
                OnPropertyChanged(nameof(ShowEmailVerification));
                OnPropertyChanged(nameof(VerificationNotice));
            }
        }
    }

    public bool EmailVerificationRequired
    {
        get => _emailVerificationRequired;
        private set
        {
            if (SetProperty(ref _emailVerificationRequired, value))
            {
                OnPropertyChanged(nameof(VerificationNotice));
            }
        }
    }

    /// <summary>
    /// The panel needs all three conditions. A signed-out user, or an account whose entitlement is
    /// missing (so `EmailVerified` falls back to true), never sees it.
    /// </summary>
    public bool ShowEmailVerification => IsSignedIn && EmailFlowsAvailable && !EmailVerified;

    /// <summary>Komunikat nad formularzem: miękkie przypomnienie albo twardy blok funkcji AI.</summary>
    public string VerificationNotice => EmailVerificationRequired
        ? "Adres e-mail nie jest potwierdzony, a funkcje AI są wyłączone do czasu potwierdzenia. Poczta działa normalnie."
        : "Adres e-mail nie jest potwierdzony. Potwierdzenie zabezpiecza konto i pozwala odzyskać hasło.";

    public string VerificationCode
    {
        get => _verificationCode;
        set => SetProperty(ref _verificationCode, value);
    }

    public string VerificationStatus
    {
        get => _verificationStatus;
        private set => SetProperty(ref _verificationStatus, value);
    }

    /// <summary>
    /// Read live from `_core` on each get and has no setter, so nothing announces a change except
    /// the explicit notifications at the start of `LoadAsync`; `IsSandbox`, `ShowSignInForm` and
    /// `ShowAccount` inherit the same limitation.
    /// </summary>
    public bool IsAvailable => _core.BackendAccount is not null;

    public bool IsSandbox => !IsAvailable;

    /// <summary>
    /// When the backend is available, this and `ShowAccount` are mutually exclusive; in sandbox
    /// mode both are false.
    /// </summary>
    public bool ShowSignInForm => IsAvailable && !IsSignedIn;

    public bool ShowAccount => IsAvailable && IsSignedIn;

    public string Email
    {
        get => _email;
        set => SetProperty(ref _email, value);
    }

    public string Password
    {
        get => _password;
        set => SetProperty(ref _password, value);
    }

    public string FormError
    {
        get => _formError;
        private set => SetProperty(ref _formError, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetProperty(ref _isBusy, value);
    }

    public bool IsSignedIn
    {
        get => _isSignedIn;
        private set
        {
            if (SetProperty(ref _isSignedIn, value))
            {
                OnPropertyChanged(nameof(ShowSignInForm));
                OnPropertyChanged(nameof(ShowAccount));
                OnPropertyChanged(nameof(ShowForgotPassword));
                OnPropertyChanged(nameof(ShowEmailVerification));
            }
        }
    }

    public string SignedInEmail
    {
        get => _signedInEmail;
        private set => SetProperty(ref _signedInEmail, value);
    }

    public string PlanText
    {
        get => _planText;
        private set => SetProperty(ref _planText, value);
    }

    public string UsageText
    {
        get => _usageText;
        private set => SetProperty(ref _usageText, value);
    }

    public double UsedRatio
    {
        get => _usedRatio;
        private set => SetProperty(ref _usedRatio, value);
    }

    public bool CanManageSubscription
    {
        get => _canManage;
        private set => SetProperty(ref _canManage, value);
    }

    public string PendingText
    {
        get => _pendingText;
        private set => SetProperty(ref _pendingText, value);
    }

    public bool PaidPlansEnabled
    {
        get => _paidPlansEnabled;
        private set
        {
            if (SetProperty(ref _paidPlansEnabled, value))
            {
                OnPropertyChanged(nameof(PaidPlansNotice));
            }
        }
    }

    /// <summary>
    /// Changes only through the `PaidPlansEnabled` setter, which raises this property's
    /// notification.
    /// </summary>
    public string PaidPlansNotice => PaidPlansEnabled
        ? "Wybierz plan — płatność odbywa się na bezpiecznej stronie Paddle w przeglądarce. Aplikacja nie widzi ani nie zapisuje danych karty."
        : "Plany płatne nie są jeszcze dostępne. Okres próbny działa w pełni; powiadomimy Cię, gdy sprzedaż ruszy.";

    public string TicketSubject
    {
        get => _ticketSubject;
        set => SetProperty(ref _ticketSubject, value);
    }

    public string TicketDescription
    {
        get => _ticketDescription;
        set => SetProperty(ref _ticketDescription, value);
    }

    public bool AttachDiagnostics
    {
        get => _attachDiagnostics;
        set => SetProperty(ref _attachDiagnostics, value);
    }

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // These notifications must come first: availability is not stored, so this is the only
        // point where bindings learn whether a backend exists, even if the method returns right
        // after.
        OnPropertyChanged(nameof(IsAvailable));
        OnPropertyChanged(nameof(IsSandbox));
        var account = _core.BackendAccount;
        if (account is null)
        {
            return;
        }
        // The refresh flag asks the service for a fresh overview instead of any held copy; a
        // `DomainException` here is not caught and reaches the caller.
        var overview = await account.GetOverviewAsync(refresh: true, cancellationToken);
        // Signed-in state is derived solely from whether the overview carries an identity.
        IsSignedIn = overview.Identity is not null;
        SignedInEmail = overview.Identity?.Email ?? string.Empty;
        PaidPlansEnabled = overview.PaidPlansEnabled;
        // E-mail flow availability comes from a separate backend call and must be set before
        // `EmailVerified` only in the sense that both feed `ShowEmailVerification`; each setter
        // re-announces it.
        EmailFlowsAvailable = await account.EmailFlowsAvailableAsync(cancellationToken);
        // With no entitlement, the account is treated as verified and verification as not
        // required, which keeps the verification panel and the hard-block notice hidden.
        EmailVerified = overview.Entitlement?.EmailVerified ?? true;
        EmailVerificationRequired = overview.Entitlement?.EmailVerificationRequired ?? false;
        var entitlement = overview.Entitlement;
        if (entitlement is not null)
        {
            PlanText = UiStrings.PlanTitle(entitlement);
            // Trial plans have nothing to manage in the portal, so only a non-trial entitlement
            // enables the manage button.
            CanManageSubscription = !entitlement.IsTrial;
            // The period end is converted to local time and formatted as day, abbreviated month
            // and year. Example: `Used` 12, `Limit` 100 yields text with 12 of 100, and
            // `UsedRatio` comes straight from the entitlement.
            UsageText = $"Wykorzystano {entitlement.Usage.Used} z {entitlement.Usage.Limit} operacji AI w okresie do {entitlement.Usage.PeriodEnd.ToLocalTime():d MMM yyyy}";
            UsedRatio = entitlement.Usage.UsedRatio;
        }
        else
        {
            // A signed-in user without an entitlement gets a placeholder plan title; a signed-out
            // user gets empty text. Usage and management are reset in both cases.
            PlanText = IsSignedIn ? "Plan nie został jeszcze pobrany" : string.Empty;
            CanManageSubscription = false;
            UsageText = string.Empty;
            UsedRatio = 0;
        }

        // Shows a notice only when at least one usage report is still queued locally. Example: 3
        // pending gives a message quoting 3, and 0 gives empty text.
        PendingText = overview.PendingMeteringReports > 0
            ? $"Czeka na wysłanie do serwera: {overview.PendingMeteringReports} raport(ów) użycia (zostaną wysłane po przywróceniu połączenia)."
            : string.Empty;

        // The list is emptied on every backend load and refilled only for a signed-in user with
        // paid plans enabled. If the plan request throws a `DomainException`, the list stays empty
        // and the rest of the load still counts as done.
        Plans.Clear();
        if (IsSignedIn && overview.PaidPlansEnabled)
        {
            try
            {
                var plans = await account.GetPlansAsync(cancellationToken);
                foreach (var plan in plans.Plans)
                {
                    Plans.Add(new PlanChoice(plan.Code, plan.Name, $"{plan.MonthlyAiOperations} operacji AI miesięcznie • do {plan.MaxDevices} urządzeń"));
                }
            }
            catch (DomainException)
            {
                // plany czasowo niedostępne — zobaczy o tym przy próbie wyboru
            }
        }
    }

    private Task SignInAsync(CancellationToken ct) => AuthenticateAsync(register: false, ct);

    private Task RegisterAsync(CancellationToken ct) => AuthenticateAsync(register: true, ct);

    /// <summary>
    /// Shared by sign-in and registration: the e-mail is trimmed but the password is sent as typed.
    /// The password field is cleared on success and on failure. On success, `LoadAsync` refreshes
    /// the card before the banner is shown; a `DomainException` from that reload also ends up as
    /// `FormError`.
    /// </summary>
    private async Task AuthenticateAsync(bool register, CancellationToken cancellationToken)
    {
        FormError = string.Empty;
        IsBusy = true;
        try
        {
            // Throwing a `DomainException` in sandbox mode sends this case through the same catch
            // path, so it appears as a form error instead of escaping the command.
            var account = _core.BackendAccount ?? throw new DomainException("PROVIDER_NOT_CONFIGURED", "No backend in this mode.");
            if (register)
            {
                await account.RegisterAsync(Email.Trim(), Password, cancellationToken);
            }
            else
            {
                await account.SignInAsync(Email.Trim(), Password, cancellationToken);
            }

            Password = string.Empty;
            await LoadAsync(cancellationToken);
            _host.Notify(register
                ? "Konto zostało utworzone. Masz okres próbny z pełnym dostępem do AI w ramach limitu."
                : "Zalogowano.", BannerKind.Success);
        }
        catch (DomainException ex)
        {
            Password = string.Empty;
            FormError = ErrorTranslator.ToMessage(ex);
            // For this error code only, the overview is reloaded so the card shows whatever state
            // the backend now reports for the account.
            if (ex.Code == "DEVICE_LIMIT_EXCEEDED")
            {
                await LoadAsync(cancellationToken);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Sends a reset code request for the trimmed `Email` field. The status text tells the user to
    /// check their mailbox, and errors go to `FormError`.
    /// </summary>
    private async Task RequestResetAsync(CancellationToken cancellationToken)
    {
        FormError = string.Empty;
        ResetStatus = string.Empty;
        IsBusy = true;
        try
        {
            // Zawsze ta sama odpowiedź — nie zdradzami, czy adres ma konto.
            await _core.BackendAccount!.RequestPasswordResetAsync(Email.Trim(), cancellationToken);
            ResetStatus = "Jeśli ten adres ma konto, wysłaliśmy na niego kod (ważny 30 minut). Sprawdź także folder ze spamem.";
        }
        catch (DomainException ex)
        {
            FormError = ErrorTranslator.ToMessage(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// On success, the code, new password and password are all cleared and the form closes, but the
    /// user is not signed in and must sign in with the new password. On failure, only `NewPassword`
    /// is cleared, so the code can be reused on a retry.
    /// </summary>
    private async Task ConfirmResetAsync(CancellationToken cancellationToken)
    {
        FormError = string.Empty;
        IsBusy = true;
        try
        {
            await _core.BackendAccount!.ConfirmPasswordResetAsync(Email.Trim(), ResetCode, NewPassword, cancellationToken);
            ResetCode = string.Empty;
            NewPassword = string.Empty;
            Password = string.Empty;
            ShowResetForm = false;
            ResetStatus = string.Empty;
            _host.Notify("Hasło zostało zmienione. Zaloguj się nowym hasłem.", BannerKind.Success);
        }
        catch (DomainException ex)
        {
            NewPassword = string.Empty;
            FormError = ErrorTranslator.ToMessage(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Errors and confirmations go to `VerificationStatus` rather than `FormError`, because this
    /// flow is shown on the signed-in view. The address quoted in the status text is
    /// `SignedInEmail`, not the form field.
    /// </summary>
    private async Task RequestVerificationAsync(CancellationToken cancellationToken)
    {
        VerificationStatus = string.Empty;
        IsBusy = true;
        try
        {
            await _core.BackendAccount!.RequestEmailVerificationAsync(cancellationToken);
            VerificationStatus = $"Wysłaliśmy kod na adres {SignedInEmail} (ważny 30 minut). Sprawdź także folder ze spamem.";
        }
        catch (DomainException ex)
        {
            VerificationStatus = ErrorTranslator.ToMessage(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ConfirmVerificationAsync(CancellationToken cancellationToken)
    {
        VerificationStatus = string.Empty;
        IsBusy = true;
        try
        {
            await _core.BackendAccount!.ConfirmEmailVerificationAsync(VerificationCode, cancellationToken);
            VerificationCode = string.Empty;
            // Reloading picks up the new verified flag from the entitlement, which hides the
            // verification panel through the `EmailVerified` setter.
            await LoadAsync(cancellationToken);
            _host.Notify("Adres e-mail został potwierdzony.", BannerKind.Success);
        }
        catch (DomainException ex)
        {
            VerificationStatus = ErrorTranslator.ToMessage(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Declining the confirmation dialog returns before any backend call. After sign-out,
    /// `LoadAsync` finds no identity and switches the card back to the sign-in form.
    /// </summary>
    private async Task SignOutAsync(CancellationToken cancellationToken)
    {
        if (!await _host.ConfirmAsync("Wylogować?", "Poczta i dane lokalne zostaną na tym komputerze. Funkcje AI będą niedostępne do ponownego zalogowania.", "Wyloguj", danger: false))
        {
            return;
        }
        await _core.BackendAccount!.SignOutAsync(cancellationToken);
        Plans.Clear();
        await LoadAsync(cancellationToken);
    }

    /// <summary>
    /// The portal URL is fetched from the backend and handed to the shell. A backend
    /// `DomainException` is not caught here.
    /// </summary>
    private async Task ManageAsync(CancellationToken cancellationToken)
    {
        var url = await _core.BackendAccount!.GetPortalUrlAsync(cancellationToken);
        OpenInBrowser(url);
    }

    /// <summary>
    /// The plan arrives as the command parameter, and anything that is not a `PlanChoice` is
    /// ignored. The plan `Code` is exchanged for a checkout URL, which opens in the browser, and
    /// the user is asked to refresh afterwards.
    /// </summary>
    private async Task ChoosePlanAsync(object? parameter, CancellationToken cancellationToken)
    {
        if (parameter is not PlanChoice choice)
        {
            return;
        }
        var url = await _core.BackendAccount!.GetCheckoutUrlAsync(choice.Code, cancellationToken);
        OpenInBrowser(url);
        _host.Notify("Otworzyłem stronę płatności w przeglądarce. Po opłaceniu odśwież tę kartę.", BannerKind.Info);
    }

    /// <summary>
    /// Both subject and description must contain non-whitespace text. When diagnostics are
    /// attached, declining the confirmation cancels the whole submission instead of sending without
    /// them.
    /// </summary>
    private async Task SubmitTicketAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(TicketSubject) || string.IsNullOrWhiteSpace(TicketDescription))
        {
            _host.Notify("Wpisz temat i opis zgłoszenia.", BannerKind.Warning);
            return;
        }
        if (AttachDiagnostics && !await _host.ConfirmAsync("Dołączyć paczkę diagnostyczną?", "Paczka zawiera wyłącznie dane techniczne: wersje, wyniki testów połączeń i zredagowane kody błędów. Nie zawiera treści wiadomości, adresów, haseł ani kluczy. Zostanie wysłana razem ze zgłoszeniem do obsługi.", "Wyślij z paczką", danger: false))
        {
            return;
        }
        // Subject and description are trimmed before sending. The form, including the diagnostics
        // checkbox, is reset only after the backend accepts the ticket.
        var response = await _core.BackendAccount!.SubmitSupportTicketAsync(TicketSubject.Trim(), TicketDescription.Trim(), AttachDiagnostics, cancellationToken);
        TicketSubject = string.Empty;
        TicketDescription = string.Empty;
        AttachDiagnostics = false;
        // The ticket number shown is the first 8 hex digits of the id in `N` format (32 digits, no
        // hyphens). Example: an id starting `1234abcd-...` displays as `1234abcd`.
        _host.Notify($"Zgłoszenie zostało wysłane (numer {response.Id.ToString("N")[..8]}).", BannerKind.Success);
    }

    /// <summary>
    /// Shell execution hands the absolute URI to the system's default handler. Only
    /// `Win32Exception` and `InvalidOperationException` are turned into a warning banner; any other
    /// exception propagates to the command.
    /// </summary>
    private void OpenInBrowser(Uri url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            _host.Notify("Nie udało się otworzyć przeglądarki.", BannerKind.Warning);
        }
    }
}
