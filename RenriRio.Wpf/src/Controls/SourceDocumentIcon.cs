/*
 * Draws a spreadsheet document icon: a green-headed gridded page plus, unless Worksheet is set, a
 * green badge with a white X.
 */
using System.Windows;
using System.Windows.Media;

namespace RenriRio.Wpf.Controls;

internal sealed class SourceDocumentIcon : FrameworkElement
{
    public bool Worksheet { get; init; }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Draws in a 28×28 design grid; the scale stretches it to fill ActualWidth and
        // ActualHeight, non-uniformly if the element is not square.
        dc.PushTransform(new ScaleTransform(ActualWidth / 28d, ActualHeight / 28d));

        var darkGreen = new SolidColorBrush(Color.FromRgb(33, 115, 70));
        var border = new Pen(darkGreen, 1);
        dc.DrawRoundedRectangle(Brushes.White, border, new Rect(6, 2, 20, 24), 2, 2);
        dc.DrawRectangle(darkGreen, null, new Rect(6, 2, 20, 5));

        // Horizontal rules at y = 11, 15, 19, 23; the columns below fall at x = 13, 17, 21.
        for (var y = 11; y <= 23; y += 4)
        {
            dc.DrawLine(new Pen(new SolidColorBrush(Color.FromRgb(181, 201, 188)), .8), new Point(9, y), new Point(23, y));
        }

        for (var x = 13; x <= 21; x += 4)
        {
            dc.DrawLine(new Pen(new SolidColorBrush(Color.FromRgb(181, 201, 188)), .8), new Point(x, 8), new Point(x, 23));
        }

        if (!Worksheet)
        {
            dc.DrawRoundedRectangle(darkGreen, null, new Rect(1, 8, 14, 15), 1, 1);
            dc.DrawLine(new Pen(Brushes.White, 1.7), new Point(5, 12), new Point(11, 19));
            dc.DrawLine(new Pen(Brushes.White, 1.7), new Point(11, 12), new Point(5, 19));
        }

        dc.Pop();
    }
}
