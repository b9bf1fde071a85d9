/*
 * Declares the shell services that view models call to talk to the user: overlays awaited for a
 * typed result, banners, confirmation dialogs, opening folders, moving between the listed
 * sections, and exiting.
 */
namespace Garnorix.MailAi.Windows.Infrastructure;

public enum BannerKind
{
    Info,
    Success,
    Warning,
    Error
}

public enum Section
{
    Mail,
    Usage,
    Account,
    Privacy,
    Diagnostics,
    Service,
    Help
}

public interface IUiHost
{
    Task<TResult> ShowAsync<TResult>(OverlayViewModel<TResult> overlay);
    void Notify(string message, BannerKind kind = BannerKind.Info);
    Task<bool> ConfirmAsync(string title, string message, string confirmText = "OK", bool danger = false);
    void OpenFolder(string path);
    void Navigate(Section section);
    void Exit();
}
