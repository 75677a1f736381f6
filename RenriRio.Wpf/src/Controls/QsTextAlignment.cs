using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace RenriRio.Wpf.Controls;

/// <summary>
/// Display alignment = requested alignment corrected for the element's flow
/// direction, so a right alignment stays on the right in a right-to-left layout.
/// Values: RightToLeft flag, Align (Default/Left/Right/Center), FlowDirection.
/// </summary>
public sealed class QsTextAlignment : IMultiValueConverter
{
    public static QsTextAlignment Instance { get; } = new();

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // A missing or non-string alignment counts as Default.
        var align = values.ElementAtOrDefault(1) as string ?? "Default";
        if (align == "Center")
        {
            return TextAlignment.Center;
        }

        // Default follows the right-to-left flag; any unknown value means left.
        bool wantRight = align switch
        {
            "Right" => true,
            "Default" => values.ElementAtOrDefault(0) is bool rightToLeft && rightToLeft,
            _ => false,
        };

        bool isRight = values.ElementAtOrDefault(2) is FlowDirection dir
            && dir == FlowDirection.RightToLeft;

        // Text alignment is flipped by a right-to-left flow, so the request is inverted there:
        // Right in a right-to-left element returns Left, which displays on the right.
        return wantRight != isRight ? TextAlignment.Right : TextAlignment.Left;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
