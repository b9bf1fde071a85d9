using System.Threading.Tasks;

namespace Garnorix.MailAi.Windows.ViewModels;

/// <summary>A view model shown on top of the shell.</summary>
public abstract class OverlayViewModel<TResult> : ObservableObject, IOverlay
{
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Completion does not run inline inside
    /// Complete, which is called from a command handler.
    /// </summary>
    private readonly TaskCompletionSource<TResult> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Completes when the overlay closes with a result.</summary>
    public Task<TResult> Completion => _completion.Task;

    /// <summary>
    /// Only the first result is kept, and later calls are ignored.
    /// </summary>
    protected void Complete(TResult result) => _completion.TrySetResult(result);
}
