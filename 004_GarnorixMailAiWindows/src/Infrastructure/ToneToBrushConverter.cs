using System.Globalization;
using System.Windows.Media;

namespace Garnorix.MailAi.Windows.Infrastructure;

/// <summary>
/// Maps the view models' tone keys (success, warning, danger, info, muted) to a brush.
/// </summary>
public sealed partial class ToneToBrushConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        "success" => Brushes.ForestGreen,
        "warning" => Brushes.DarkOrange,
        "danger" => Brushes.Firebrick,
        "info" => Brushes.SteelBlue,
        _ => Brushes.Gray,
    };
}
