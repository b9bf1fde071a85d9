/*
 * Only loads the XAML markup for the confirm view; holds no logic.
 */
using System.Windows.Controls;

namespace Garnorix.MailAi.Windows.Views;

public partial class ConfirmView : UserControl
{
    public ConfirmView() => InitializeComponent();
}
