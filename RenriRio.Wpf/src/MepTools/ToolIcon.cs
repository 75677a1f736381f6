using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RenriRio.Wpf.MepTools;

/// <summary>
/// A small glyph of the MEP tools screens, drawn from Segoe MDL2 Assets. It is a Control so that
/// callers can set its Foreground.
/// </summary>
internal sealed class ToolIcon : ContentControl
{
    public ToolIcon() : this("tools") { }

    public ToolIcon(string name)
    {
        IsTabStop = false;
        Focusable = false;
        HorizontalContentAlignment = HorizontalAlignment.Center;
        VerticalContentAlignment = VerticalAlignment.Center;
        Content = new Viewbox
        {
            Child = new TextBlock
            {
                Text = Glyph(name),
                FontFamily = new FontFamily("Segoe MDL2 Assets")
            }
        };
    }

    private static string Glyph(string name) => name switch
    {
        "pin" => "\uE718",
        "minimize" => "\uE921",
        "close" => "\uE8BB",
        "margin" => "\uE94C",
        "rate" => "\uE8EF",
        "arrow" => "\uE72A",
        "star" => "\uE734",
        _ => "\uE90F"
    };
}
