/*
 * Provides the WPF binding plumbing: commands over sync and async delegates, value converters for
 * booleans, presence and tone, and an attached-property bridge that syncs PasswordBox text. The
 * async command catches its delegate's exceptions and reports them through a static ErrorHandler,
 * using ErrorTranslator for the text. Both commands raise CanExecuteChanged only when their owner
 * calls RaiseCanExecuteChanged. The password bridge runs both ways: Attach subscribes to the box's
 * edits, and BoundPassword pushes source values into the box, with a flag that stops each
 * direction from echoing the other.
 */
using System.Windows.Input;
using Garnorix.MailAi.Domain.Errors;

namespace Garnorix.MailAi.Windows.Infrastructure;

public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Predicate<object?>? _canExecute;

    public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    /// <summary>
    /// Adapts parameterless delegates by discarding the command parameter; a null canExecute stays
    /// null, so CanExecute falls back to true.
    /// </summary>
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute is null ? null : _ => canExecute())
    {
    }

    /// <summary>
    /// No automatic requery feeds this event, so owners must call RaiseCanExecuteChanged whenever
    /// their condition changes.
    /// </summary>
    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// ICommand over an async delegate. Failures go to ErrorHandler as a translated message;
/// cancellation is silent.
/// </summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<object?, CancellationToken, Task> _execute;
    private readonly Predicate<object?>? _canExecute;

    public AsyncRelayCommand(Func<CancellationToken, Task> execute, Func<bool>? canExecute = null)
        : this((_, ct) => execute(ct), canExecute is null ? null : _ => canExecute())
    {
    }

    public AsyncRelayCommand(Func<object?, CancellationToken, Task> execute, Predicate<object?>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    /// <summary>
    /// Receives the message of every failed command; the shell shows it as a banner.
    /// </summary>
    public static Action<string>? ErrorHandler { get; set; }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    /// <summary>
    /// Returns before the delegate finishes; ExecuteAsync catches the delegate's exceptions, so
    /// they do not surface here.
    /// </summary>
    public async void Execute(object? parameter) => await ExecuteAsync(parameter);

    public async Task ExecuteAsync(object? parameter)
    {
        try
        {
            // The delegate always receives CancellationToken.None, so any cancellation it reports
            // comes from its own tokens, and such cancellation ends quietly with no message.
            await _execute(parameter, CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
        }
        catch (DomainException ex)
        {
            // With no ErrorHandler set, the failure is dropped; non-domain exceptions get a
            // generic message naming their type.
            ErrorHandler?.Invoke(ErrorTranslator.ToMessage(ex));
        }
        catch (Exception ex)
        {
            ErrorHandler?.Invoke(ErrorTranslator.UnexpectedMessage(ex));
        }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

public sealed class InverseBooleanConverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// Non-bool input, null included, yields false in both directions instead of throwing.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is bool b ? !b : false;

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is bool b ? !b : false;
}

public sealed class PresenceToVisibilityConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Presence is decided by type, and any other object counts as present. For example, "  ",
        // 0 and an empty list give Collapsed, while a long 0 falls through to true.
        var present = value switch
        {
            null => false,
            bool b => b,
            string s => !string.IsNullOrWhiteSpace(s),
            int i => i > 0,
            System.Collections.ICollection c => c.Count > 0,
            _ => true,
        };

        // An "invert" parameter in any letter case flips the result, so an empty string then shows
        // as Visible.
        if (string.Equals(parameter as string, "invert", StringComparison.OrdinalIgnoreCase))
        {
            present = !present;
        }

        return present ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}

public sealed partial class ToneToBrushConverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// Conversion is one-way; binding back from a brush throws.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}

public static class PasswordBoxAssistant
{
    /// <summary>
    /// Two-way by default, so a binding writes the box's edits back to the source without stating
    /// Mode.
    /// </summary>
    public static readonly System.Windows.DependencyProperty BoundPasswordProperty =
        System.Windows.DependencyProperty.RegisterAttached(
            "BoundPassword", typeof(string), typeof(PasswordBoxAssistant),
            new System.Windows.FrameworkPropertyMetadata(string.Empty, System.Windows.FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnBoundPasswordChanged));

    /// <summary>
    /// Private flag that is true while an edit is written out, so that OnBoundPasswordChanged
    /// ignores the echo of the same value.
    /// </summary>
    private static readonly System.Windows.DependencyProperty UpdatingProperty =
        System.Windows.DependencyProperty.RegisterAttached("Updating", typeof(bool), typeof(PasswordBoxAssistant), new System.Windows.PropertyMetadata(false));

    public static string GetBoundPassword(System.Windows.DependencyObject d) => (string)d.GetValue(BoundPasswordProperty);
    public static void SetBoundPassword(System.Windows.DependencyObject d, string value) => d.SetValue(BoundPasswordProperty, value);

    private static void OnBoundPasswordChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        if (d is not System.Windows.Controls.PasswordBox box || (bool)box.GetValue(UpdatingProperty))
        {
            return;
        }

        // Detaching around the assignment keeps the Password setter from firing OnPasswordChanged
        // and writing the value straight back; the handler is then attached again.
        box.PasswordChanged -= OnPasswordChanged;
        box.Password = e.NewValue as string ?? string.Empty;
        box.PasswordChanged += OnPasswordChanged;
    }

    private static void OnPasswordChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        var box = (System.Windows.Controls.PasswordBox)sender;
        // Set before SetBoundPassword and cleared after, because the change callback runs
        // synchronously inside that call.
        box.SetValue(UpdatingProperty, true);
        SetBoundPassword(box, box.Password);
        box.SetValue(UpdatingProperty, false);
    }

    public static readonly System.Windows.DependencyProperty AttachProperty =
        System.Windows.DependencyProperty.RegisterAttached("Attach", typeof(bool), typeof(PasswordBoxAssistant), new System.Windows.PropertyMetadata(false, OnAttachChanged));

    public static bool GetAttach(System.Windows.DependencyObject d) => (bool)d.GetValue(AttachProperty);
    public static void SetAttach(System.Windows.DependencyObject d, bool value) => d.SetValue(AttachProperty, value);

    private static void OnAttachChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        if (d is System.Windows.Controls.PasswordBox box)
        {
            // Removing first keeps the handler from being subscribed twice when Attach is set to
            // true again.
            box.PasswordChanged -= OnPasswordChanged;
            if ((bool)e.NewValue)
            {
                box.PasswordChanged += OnPasswordChanged;
            }
        }
    }
}
