namespace Garnorix.MailAi.Windows.Infrastructure;

/// <summary>
/// Marks a view model the shell shows in its overlay slot.
/// </summary>
public interface IOverlay
{
}

/// <summary>
/// A view model that resolves once with a result.
/// </summary>
public abstract class OverlayViewModel<TResult> : ObservableObject, IOverlay
{
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Completion does not run inline inside the
    /// command that completes it.
    /// </summary>
    private readonly TaskCompletionSource<TResult> _completion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public Task<TResult> Completion => _completion.Task;

    /// <summary>
    /// Only the first call takes effect, and repeated confirm or cancel clicks are ignored.
    /// </summary>
    protected void Complete(TResult result) => _completion.TrySetResult(result);
}

/// <summary>
/// Completes with true when confirmed and false when cancelled.
/// </summary>
public sealed class ConfirmViewModel : OverlayViewModel<bool>
{
    public ConfirmViewModel(string title, string message, string confirmText, bool danger)
    {
        Title = title;
        Message = message;
        ConfirmText = confirmText;
        IsDanger = danger;
        ConfirmCommand = new RelayCommand(() => Complete(true));
        CancelCommand = new RelayCommand(() => Complete(false));
    }

    public string Title { get; }

    public string Message { get; }

    public string ConfirmText { get; }

    public bool IsDanger { get; }

    public RelayCommand ConfirmCommand { get; }

    public RelayCommand CancelCommand { get; }
}
