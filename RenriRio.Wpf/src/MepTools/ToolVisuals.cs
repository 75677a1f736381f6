using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RenriRio.Wpf.MepTools;

/// <summary>Shared brushes and element factories of the MEP tools pages and windows.</summary>
internal static class ToolVisuals
{
    public static readonly SolidColorBrush Navy = Frozen(Color.FromRgb(8, 43, 88));
    public static readonly SolidColorBrush Blue = Frozen(Color.FromRgb(8, 108, 255));
    public static readonly SolidColorBrush Muted = Frozen(Color.FromRgb(91, 112, 138));

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    public static TextBlock Label(string text, double size = 13, Brush? foreground = null) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = foreground ?? Navy,
        FontFamily = new FontFamily("Segoe UI"),
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 6)
    };

    public static Button Button(string text, Action click)
    {
        var button = new Button
        {
            Content = text,
            Padding = new Thickness(14, 7, 14, 7),
            Margin = new Thickness(0, 0, 8, 8),
            MinHeight = 34,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        button.Click += (_, _) => click();
        return button;
    }

    public static ToolIcon Icon(string name, double size) => new(name) { Width = size, Height = size, Margin = new Thickness(0, 0, 8, 0) };

    public static Border Surface(UIElement child) => new()
    {
        Child = child,
        Background = Brushes.White,
        BorderBrush = Frozen(Color.FromRgb(214, 228, 243)),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(12),
        Padding = new Thickness(16)
    };

    public static TextBlock Section(string text)
    {
        var label = Label(text, 11, Muted);
        label.FontWeight = FontWeights.SemiBold;
        label.Margin = new Thickness(2, 0, 0, 8);
        return label;
    }
}
