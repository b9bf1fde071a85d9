/*
 * Keeps the view model's IsSandbox the inverse of ImapChoice: checking it clears sandbox,
 * unchecking sets it.
 */
using System.Windows.Controls;
using Garnorix.MailAi.Windows.ViewModels;

namespace Garnorix.MailAi.Windows.Views;

public partial class AddMailboxView : UserControl
{
    public AddMailboxView()
    {
        InitializeComponent();
        ImapChoice.Checked += (_, _) => SetSandbox(false);
        ImapChoice.Unchecked += (_, _) => SetSandbox(true);
    }

    /// <summary>
    /// Ignored when no AddMailboxViewModel is bound yet.
    /// </summary>
    private void SetSandbox(bool value)
    {
        if (DataContext is AddMailboxViewModel m)
        {
            m.IsSandbox = value;
        }
    }
}
