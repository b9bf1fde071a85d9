/*
 * Only loads the XAML markup for the help view; holds no logic.
 */
using System.Windows.Controls;

namespace Garnorix.MailAi.Windows.Views;

public partial class HelpView : UserControl
{
    public HelpView() => InitializeComponent();
}
