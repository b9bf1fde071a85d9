/*
 * Only loads the XAML markup for the AI panel; holds no logic.
 */
using System.Windows.Controls;

namespace Garnorix.MailAi.Windows.Views;

public partial class AiPanelView : UserControl
{
    public AiPanelView() => InitializeComponent();
}
