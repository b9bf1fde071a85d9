/*
 * Backs the add-mailbox overlay: in sandbox mode it creates a sandbox account from optional name
 * and address, and in IMAP mode it validates the ports and builds an `ImapAccountInput` for
 * `_core.Accounts`. The overlay completes with the created `MailAccount`, or with null when
 * cancelled. Domain errors stay on the form as `ErrorText`, so the user can correct the input and
 * save again.
 */
using System.Globalization;
using Garnorix.MailAi.Application;
using Garnorix.MailAi.Application.Services;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Mail;
using Garnorix.MailAi.Windows.Infrastructure;

namespace Garnorix.MailAi.Windows.ViewModels;

public sealed class AddMailboxViewModel : OverlayViewModel<MailAccount>
{
    private readonly CoreServices _core;

    private bool _isSandbox;
    private int _imapSecurityIndex;
    private int _smtpSecurityIndex;
    private string _displayName = string.Empty;
    private string _email = string.Empty;
    private string _imapHost = string.Empty;
    /// <summary>
    /// The default ports pair with security index 0, which `SaveAsync` maps to `Tls`.
    /// </summary>
    private string _imapPort = "993";
    private string _smtpHost = string.Empty;
    private string _smtpPort = "465";
    private string _username = string.Empty;
    private string _password = string.Empty;
    private string _errorText = string.Empty;

    public AddMailboxViewModel(CoreServices core)
    {
        _core = core;
        // A new form opens in sandbox mode.
        _isSandbox = true; // pierwsza, najbezpieczniejsza droga
        SaveCommand = new AsyncRelayCommand(SaveAsync);
        // Cancelling completes the overlay with null, so the caller receives no account.
        CancelCommand = new RelayCommand(() => Complete(null));
    }

    public AsyncRelayCommand SaveCommand { get; }
    public RelayCommand CancelCommand { get; }

    public bool IsSandbox
    {
        get => _isSandbox;
        set
        {
            if (SetProperty(ref _isSandbox, value))
            {
                OnPropertyChanged(nameof(IsImap));
            }
        }
    }

    /// <summary>
    /// Derived from the field and announced by the `IsSandbox` setter, so the two flags always flip
    /// together.
    /// </summary>
    public bool IsImap => !_isSandbox;

    public string DisplayName
    {
        get => _displayName;
        set => SetProperty(ref _displayName, value);
    }

    public string Email
    {
        get => _email;
        set => SetProperty(ref _email, value);
    }

    public string ImapHost
    {
        get => _imapHost;
        set => SetProperty(ref _imapHost, value);
    }

    public string ImapPort
    {
        get => _imapPort;
        set => SetProperty(ref _imapPort, value);
    }

    public int ImapSecurityIndex
    {
        get => _imapSecurityIndex;
        set => SetProperty(ref _imapSecurityIndex, value);
    }

    public string SmtpHost
    {
        get => _smtpHost;
        set => SetProperty(ref _smtpHost, value);
    }

    public string SmtpPort
    {
        get => _smtpPort;
        set => SetProperty(ref _smtpPort, value);
    }

    public int SmtpSecurityIndex
    {
        get => _smtpSecurityIndex;
        set => SetProperty(ref _smtpSecurityIndex, value);
    }

    public string Username
    {
        get => _username;
        set => SetProperty(ref _username, value);
    }

    public string Password
    {
        get => _password;
        set => SetProperty(ref _password, value);
    }

    public string ErrorText
    {
        get => _errorText;
        private set => SetProperty(ref _errorText, value);
    }

    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        ErrorText = string.Empty;
        try
        {
            if (_isSandbox)
            {
                // Blank name or address is passed as null instead of an empty string.
                var account = await _core.Accounts.AddSandboxAccountAsync(
                    string.IsNullOrWhiteSpace(DisplayName) ? null : DisplayName,
                    string.IsNullOrWhiteSpace(Email) ? null : Email,
                    cancellationToken);
                Complete(account);
                return;
            }

            // `NumberStyles.None` accepts digits only: `"993"` parses, while `" 993"`, `"+993"`
            // and `"9,93"` fail. No port range is checked here, and SMTP is not parsed when IMAP
            // already failed.
            if (!int.TryParse(ImapPort, NumberStyles.None, CultureInfo.InvariantCulture, out var imapPort)
                || !int.TryParse(SmtpPort, NumberStyles.None, CultureInfo.InvariantCulture, out var smtpPort))
            {
                ErrorText = "Porty muszą być liczbami.";
                return;
            }

            var imapAccount = await _core.Accounts.AddImapAccountAsync(
                new ImapAccountInput
                {
                    DisplayName = string.IsNullOrWhiteSpace(DisplayName) ? Email : DisplayName,
                    EmailAddress = Email,
                    ImapHost = ImapHost,
                    ImapPort = imapPort,
                    ImapSecurity = ImapSecurityIndex == 0 ? ConnectionSecurity.Tls : ConnectionSecurity.StartTls,
                    Username = Username,
                    SmtpHost = SmtpHost,
                    SmtpPort = smtpPort,
                    SmtpSecurity = SmtpSecurityIndex == 0 ? ConnectionSecurity.Tls : ConnectionSecurity.StartTls,
                    Password = Password
                },
                cancellationToken);
            // The password is cleared only after the account was created; after a failure it stays
            // in the form for the retry.
            Password = string.Empty; // hasło nie zostaje w pamięci formularza
            Complete(imapAccount);
        }
        catch (DomainException ex)
        {
            // Only `DomainException` is caught and shown; the overlay stays open.
            ErrorText = ErrorTranslator.ToMessage(ex);
        }
    }
}
