/*
 * A row control for the quantity-survey view. It asks its owner workspace to build content for a
 * BOQ item and shows a fixed-height blank for a token row. It stores a signature of the last
 * build, so repeated load, size and data-context events only rebuild when something shown has
 * changed. A static helper measures wrapped description text and caches the resulting row heights.
 */
using System.Windows;
using System.Windows.Controls;
using RenriRio.Core.Domain;
using RenriRio.Wpf.Controls;

namespace RenriRio.Wpf;

public sealed class QsFamilyRowControl : ContentControl
{
    public static readonly DependencyProperty OwnerProperty =
        DependencyProperty.Register(nameof(Owner), typeof(ComplexBreakdownWorkspaceControl), typeof(QsFamilyRowControl));

    public ComplexBreakdownWorkspaceControl? Owner
    {
        get => (ComplexBreakdownWorkspaceControl?)GetValue(OwnerProperty);
        set => SetValue(OwnerProperty, value);
    }

    /// <summary>
    /// Signature of the last built row; an empty value forces the next BOQ item to rebuild.
    /// </summary>
    private string signature = "";

    public QsFamilyRowControl()
    {
        DataContextChanged += (_, _) => Refresh();
        Loaded += (_, _) => Refresh();
        SizeChanged += (_, _) => Refresh();
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
    }

    private void Refresh()
    {
        if (DataContext is QsRowToken)
        {
            // A token row gets a 34-pixel empty border. Clearing the signature makes the next real
            // item rebuild even if its values match the previous one.
            Content = new Border { Height = 34 }; signature = ""; return;
        }

        if (DataContext is not BoqItem boq || Owner is null || IsKeyboardFocusWithin) return;
        // Rounds the width to whole pixels, so widths of 412.3 and 412.4 both give 412 and do not
        // cause a rebuild.
        var newSignature = string.Join("|", boq.QsViewportKind, boq.QsViewportFamilyKey,
            boq.QsViewportTitle, boq.QsViewportDescription, Math.Round(ActualWidth));
        if (newSignature == signature) return;
        signature = newSignature;
        Content = Owner.BuildQsFamilyRow(boq, ActualWidth);
    }
}

internal static class QsDescriptionMeasure
{
    /// <summary>
    /// Caches heights keyed by text, width rounded to whole pixels, and direction.
    /// </summary>
    private static readonly Dictionary<(string Text, double Width, bool Arabic), double> Heights = [];

    public static double Height(string text, double width, bool arabic)
    {
        var key = (text, Math.Round(width), arabic);
        if (Heights.TryGetValue(key, out var cached)) return cached;
        var formatted = new System.Windows.Media.FormattedText(
            text,
            System.Globalization.CultureInfo.CurrentCulture,
            arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
            new System.Windows.Media.Typeface("Segoe UI"),
            11.5,
            System.Windows.Media.Brushes.Black,
            1.0) { MaxTextWidth = width };
        // Adds 16 of padding to the rounded-up text height, with a minimum of 32. A text height of
        // 15.2 gives 32, and 30.1 gives 47.
        cached = Math.Max(32, Math.Ceiling(formatted.Height) + 16);
        // Empties the whole cache once it holds more than 4000 entries, which keeps its size
        // bounded.
        if (Heights.Count > 4000) Heights.Clear();
        Heights[key] = cached;
        return cached;
    }
}
