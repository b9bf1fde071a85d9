/*
 * Holds a confirmation prompt whose two commands close the overlay with true or false.
 */
namespace Garnorix.MailAi.Windows.ViewModels;

/// <summary>Confirmation of an operation.</summary>
public sealed class ConfirmViewModel : OverlayViewModel<bool>
{
    public ConfirmViewModel(string title, string message, string confirmText, bool danger)
    {
        Title = title;
        Message = message;
        ConfirmText = confirmText;
        IsDanger = danger;
        // Complete uses TrySetResult, so only the first of the two commands to run sets
        // Completion; later clicks change nothing.
        ConfirmCommand = new RelayCommand(() => Complete(true));
        CancelCommand = new RelayCommand(() => Complete(false));
    }

    public string Title { get; }

    public string Message { get; }

    public string ConfirmText { get; }

    /// <summary>
    /// Passed in as the danger flag; nothing in this class reads it.
    /// </summary>
    public bool IsDanger { get; }

    public RelayCommand ConfirmCommand { get; }

    public RelayCommand CancelCommand { get; }
}
