/*
 * Forwards each new window width to the bound MainViewModel, if one is set.
 */
using System.Windows;
using Garnorix.MailAi.Windows.ViewModels;

namespace Garnorix.MailAi.Windows;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        SizeChanged += (_, e) => (DataContext as MainViewModel)?.OnWindowWidthChanged(e.NewSize.Width);
    }
}
