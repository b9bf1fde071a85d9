/*
 * Only loads the XAML markup for the consent view; holds no logic.
 */
using System.Windows.Controls;

namespace Garnorix.MailAi.Windows.Views;

public partial class ConsentView : UserControl
{
    public ConsentView() => InitializeComponent();
}
