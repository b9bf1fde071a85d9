/*
 * Only loads the XAML markup for the draft view; holds no logic.
 */
using System.Windows.Controls;

namespace Garnorix.MailAi.Windows.Views;

public partial class DraftView : UserControl
{
    public DraftView() => InitializeComponent();
}
