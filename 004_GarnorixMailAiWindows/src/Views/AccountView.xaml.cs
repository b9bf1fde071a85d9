/*
 * Only loads the XAML markup for the account view; holds no logic.
 */
using System.Windows.Controls;

namespace Garnorix.MailAi.Windows.Views;

public partial class AccountView : UserControl
{
    public AccountView() => InitializeComponent();
}
