/*
 * Builds and restyles the tender workspace's WPF controls from named application resources and
 * EngineeringWorkspaceUi helpers. Factory methods create styled buttons, menu items and text boxes
 * and attach their click handlers and automation names. Pricing states map to English or Arabic
 * labels and colors, and a value converter feeds those labels to bindings. Modernize walks an
 * existing visual tree and swaps in the tender styles, and Reveal runs a short fade-in unless
 * system settings turn it off.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using RenriRio.Core.Domain;
using RenriRio.Wpf.Controls;
using RenriRio.Wpf.Services;
using System.Globalization;
using System.Linq;
namespace RenriRio.Wpf;
internal static class TenderWorkspaceUi
{
    /// <summary>
    /// FindResource throws if the key is missing, and the cast throws if the resource is not a
    /// Style, so every key passed in must be defined in application resources.
    /// </summary>
    public static Style Style(string key) => (Style)Application.Current.FindResource(key);

    /// <summary>A menu entry that runs the action when clicked.</summary>
    public static MenuItem Item(string header, Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => action();
        return item;
    }

    public static void EmphasizeAction(Button button, bool destructive = false)
    {
        button.FontWeight = FontWeights.SemiBold;
        button.Background = EngineeringWorkspaceUi.Brush(destructive ? "#FFF1F0" : "#EAF2FF");
        button.BorderBrush = EngineeringWorkspaceUi.Brush(destructive ? "#E7ABA6" : "#93B8EF");
        button.Foreground = EngineeringWorkspaceUi.Brush(destructive ? "#A12C27" : "#164A96");
        button.BorderThickness = new Thickness(1);
        // Only panel content holds TextBlocks. A text-only button gets its weight and color from
        // the button itself.
        if (button.Content is not Panel panel) return;
        foreach (var text in panel.Children.OfType<TextBlock>())
        {
            text.FontWeight = FontWeights.SemiBold;
            // Copying the button's foreground keeps labels that were colored on their own in step
            // with the emphasis colors.
            text.Foreground = button.Foreground;
        }
    }

    public static Button Button(string label, Action action, EngineeringIconKind? icon = null,
        bool primary = false) =>
        new Button
        {
            Style = Style(primary ? "TenderPrimaryButton" : "TenderButton"),
            Margin = new Thickness(0, 0, 6, 0),
            Content = icon is { } glyph
                ? new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        EngineeringWorkspaceUi.Icon(glyph, 15)
                            .Also(i =>
                            {
                                i.Foreground = primary ? Brushes.White : EngineeringWorkspaceUi.Brush("#6381A0");
                                // The 7-unit gap after the icon is dropped for an empty label, so
                                // an icon-only button stays centered.
                                i.Margin = new Thickness(0, 0, label.Length > 0 ? 7 : 0, 0);
                            }),
                        EngineeringWorkspaceUi.Text(label, 12, primary, primary ? "#FFFFFF" : "#365777")
                    }
                }
                : label
        }.Also(button =>
        {
            // The automation name is bound to the localized label, so screen readers get readable
            // text even when the content is an icon panel.
            button.SetBinding(AutomationProperties.NameProperty, LocalizationService.UiBinding(label));
            button.Click += (_, _) => action();
        });

    public static TextBox Input(string value = "", string? name = null) =>
        new TextBox { Style = Style("TenderTextBox"), Text = value }.Also(box =>
        { if (name is not null) AutomationProperties.SetName(box, name); });

    public static string Status(TenderPricingState state, bool arabic) => state switch
    {
        TenderPricingState.Priced    => EngineeringWorkspaceUi.L(arabic, "Priced", "مسعّر"),
        TenderPricingState.Unpriced  => EngineeringWorkspaceUi.L(arabic, "Unpriced", "غير مسعّر"),
        TenderPricingState.NeedsReview => EngineeringWorkspaceUi.L(arabic, "Needs review", "يحتاج مراجعة"),
        _                            => EngineeringWorkspaceUi.L(arabic, "Outside base scope", "خارج النطاق الأساسي")
    };

    public static string StatusColor(TenderPricingState state) => state switch
    {
        TenderPricingState.Priced        => "#16835C",
        TenderPricingState.NeedsReview   => "#966F2A",
        _                              => "#7C8DA0"
    };

    /// <summary>Short fade-in using eased animation — disabled when Windows animations are off.</summary>
    public static void Reveal(UIElement element, double milliseconds = 150)
    {
        // Removing the old animation first stops a running fade from overriding the local opacity
        // set on the next line.
        element.BeginAnimation(UIElement.OpacityProperty, null);
        // With animations disabled the element stays fully visible at opacity 1.
        element.Opacity = 1;
        if (!SystemParameters.ClientAreaAnimation || SystemParameters.HighContrast) return;
        // The fade runs from 0.88 to 1. FillBehavior.Stop then hands control back to the local
        // value of 1, so nothing stays held by the animation.
        element.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0.88, 1, TimeSpan.FromMilliseconds(milliseconds))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.Stop
            }, HandoffBehavior.SnapshotAndReplace);
    }

    public static void Modernize(DependencyObject root)
    {
        // Buttons already using the primary style keep it. Every other button is reset to the
        // plain tender style.
        if (root is Button button && button.Style != Style("TenderPrimaryButton"))
            button.Style = Style("TenderButton");
        if (root is DataGrid grid)
        {
            grid.RowStyle = Style("TenderGridRow");
            grid.CellStyle = Style("TenderGridCell");
            grid.ColumnHeaderStyle = Style("TenderGridHeader");
            grid.Background = Brushes.White;
            grid.BorderThickness = new Thickness(0);
            grid.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
            grid.HorizontalGridLinesBrush = EngineeringWorkspaceUi.Brush("#E6EDF5");
            // Column-level styles take precedence over the grid-level ones, so each existing
            // column is restyled as well.
            foreach (var column in grid.Columns)
            {
                column.HeaderStyle = Style("TenderGridHeader");
                column.CellStyle = Style("TenderGridCell");
            }
        }
        if (root is TextBox text) text.Style = Style("TenderTextBox");
        if (root is ComboBox combo) combo.Style = Style("TenderComboBox");
        // The walk only reaches children that already exist in the visual tree, so it needs a
        // loaded, templated root.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            Modernize(VisualTreeHelper.GetChild(root, i));
    }
}

/// <summary>
/// The arabic delegate is read on every conversion, so bindings show the current language whenever
/// they refresh.
/// </summary>
internal sealed class TenderStatusTextConverter(Func<bool> arabic) : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) =>
        value is TenderPricingState state ? TenderWorkspaceUi.Status(state, arabic()) : "";

    /// <summary>
    /// Binding.DoNothing leaves the source unchanged, so the label is display-only.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
