using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace RenriRio.Wpf.Controls;

/// <summary>
/// Display-side single-line clamp. When multiple lines are explicitly not
/// allowed, each line break (CRLF, LF or CR) becomes a single space, so
/// "A\r\nB" reads "A B"; other whitespace is preserved.
/// Values: Text, MultiLineAllowed.
/// </summary>
public sealed class QsTextDisplay : IMultiValueConverter
{
    public static QsTextDisplay Instance { get; } = new();

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        var text = values.ElementAtOrDefault(0) as string ?? "";
        // Text passes unchanged unless the flag is a bool that is false; a missing or unset flag
        // leaves line breaks alone.
        if (values.ElementAtOrDefault(1) is not bool multiline || multiline)
        {
            return text;
        }
        // CRLF is replaced first so it becomes one space rather than two.
        return text
            .Replace("\r\n", " ", StringComparison.Ordinal)
            .Replace('\n', ' ')
            .Replace('\r', ' ');
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
