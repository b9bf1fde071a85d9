/*
 * Runs a three-step onboarding overlay whose result is a bool. Next and Back move Step between 0
 * and LastStep, and each change re-raises the step flags, the step label and both commands'
 * can-execute state so the view follows. Finish saves the AI and redaction choices through the
 * onboarding service, optionally adds and syncs a sandbox account, and then completes the overlay
 * with true.
 */
using Garnorix.MailAi.Application;
using Garnorix.MailAi.Application.Services;
using Garnorix.MailAi.Windows.Infrastructure;

namespace Garnorix.MailAi.Windows.ViewModels;

public sealed class OnboardingViewModel : OverlayViewModel<bool>
{
    private readonly CoreServices _core;

    public OnboardingViewModel(CoreServices core)
    {
        _core = core;
        // The sandbox-mailbox option starts checked only when the core options run in sandbox
        // mode; the user can still change it before finishing.
        UseSandboxMailbox = core.Options.IsSandbox;
        // Clamping with Math.Min and Math.Max, together with the can-execute guards, keeps Step
        // inside 0..LastStep even if a command runs after it should have been disabled.
        NextCommand = new RelayCommand(() => Step = Math.Min(Step + 1, LastStep), () => Step < LastStep);
        BackCommand = new RelayCommand(() => Step = Math.Max(Step - 1, 0), () => Step > 0);
        FinishCommand = new AsyncRelayCommand(FinishAsync);
    }

    public RelayCommand NextCommand { get; }
    public RelayCommand BackCommand { get; }
    public AsyncRelayCommand FinishCommand { get; }

    public const int LastStep = 2;

    private int _step;

    public int Step
    {
        get => _step;
        private set
        {
            // SetProperty returns false for an unchanged value, so the dependent notifications
            // fire only on a real move.
            if (SetProperty(ref _step, value))
            {
                OnPropertyChanged(nameof(IsStep0));
                OnPropertyChanged(nameof(IsStep1));
                OnPropertyChanged(nameof(IsStep2));
                OnPropertyChanged(nameof(StepText));
                NextCommand.RaiseCanExecuteChanged();
                BackCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsStep0 => Step == 0;
    public bool IsStep1 => Step == 1;
    public bool IsStep2 => Step == 2;
    /// <summary>
    /// Shows a one-based counter; for example Step 1 gives "Krok 2 z 3".
    /// </summary>
    public string StepText => $"Krok {Step + 1} z {LastStep + 1}";

    public bool IsSandboxMode => _core.Options.IsSandbox;

    public string ModeText => _core.Options.IsSandbox
        ? "Pracujesz w trybie testowym (sandbox): przykładowa skrzynka, symulowany model AI i symulowane limity. Nic nie opuszcza komputera i nic nie kosztuje."
        : "Pracujesz w trybie produkcyjnym: aplikacja łączy się z serwerem GARNORIX w sprawie konta, limitów i rozliczeń.";

    private bool _enableAi;

    public bool EnableAi
    {
        get => _enableAi;
        set => _ = SetProperty(ref _enableAi, value);
    }

    private bool _redact = true;

    public bool Redact
    {
        get => _redact;
        set => _ = SetProperty(ref _redact, value);
    }

    private bool _useSandboxMailbox;

    public bool UseSandboxMailbox
    {
        get => _useSandboxMailbox;
        set => _ = SetProperty(ref _useSandboxMailbox, value);
    }

    private string _errorText = string.Empty;

    public string ErrorText
    {
        get => _errorText;
        private set => SetProperty(ref _errorText, value);
    }

    private async Task FinishAsync(CancellationToken ct)
    {
        ErrorText = string.Empty;
        await _core.Onboarding.CompleteAsync(
            new OnboardingChoices { EnableAi = _enableAi, RedactPersonalData = _redact }, ct);

        // The sandbox account is added only after the choices are saved, and the sync result is
        // discarded. If any awaited call throws, Complete(true) is not reached and the overlay
        // stays open.
        if (_useSandboxMailbox)
        {
            var account = await _core.Accounts.AddSandboxAccountAsync(cancellationToken: ct);
            _ = await _core.Sync.SyncAccountAsync(account.Id, cancellationToken: ct);
        }

        Complete(true);
    }
}
