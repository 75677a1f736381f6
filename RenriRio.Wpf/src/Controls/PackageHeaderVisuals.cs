/*
 * Builds the header row for a pricing package in code: a rounded, gradient border around a
 * five-column grid. The grid holds an optional three-state checkbox with a chevron button, a drawn
 * folder icon, the title and metadata text, a Show/Hide switch and a second chevron. The caller
 * passes the current shown, collapsed and selected state plus async callbacks, and the checkbox,
 * switch and chevrons forward their clicks to those callbacks. The chevron glyphs and tooltips are
 * fixed from `collapsed` when the header is built. PackageFolderIcon paints a folder in a 38 by 34
 * design space scaled to its actual size.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace RenriRio.Wpf.Controls;

internal static class PackageHeaderVisuals
{
    /// <summary>
    /// Parses a hex string such as "#09255E" and returns a new brush on every call;
    /// ConvertFromString throws on text it cannot parse.
    /// </summary>
    private static SolidColorBrush Brush(string color) => new((Color)ColorConverter.ConvertFromString(color));

    /// <summary>
    /// `selected` is nullable so the three-state checkbox can show indeterminate. The checkbox
    /// exists only when `select` is given, and the source-name interaction is attached only when
    /// `sourceVisibility` is given. `nested` widens the left margin from 3 to 19.
    /// </summary>
    internal static FrameworkElement Create(string title, string metadata, bool shown, bool collapsed,
        Func<bool, Task> show, Func<Task> collapse, bool? selected = false,
        Func<bool, Task>? select = null, bool arabic = false, Action<FrameworkElement>? sourceVisibility = null,
        bool mainPackage = false, bool nested = false)
    {
        var grid = new Grid { Margin = new Thickness(12, 6, 14, 6), MinHeight = 44 };
        // Column 0 holds the checkbox and chevron, column 1 the icon, column 2 the text, column 3
        // the switch and column 4 the trailing chevron. Only column 2 is star-sized, so it absorbs
        // the leftover width.
        foreach (var width in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        }

        var expansionControls = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        if (select is not null)
        {
            var checkbox = new CheckBox
            {
                IsThreeState = true,
                IsChecked = selected,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
                ToolTip = arabic ? "تحديد جميع بنود فرع التسعير" : "Select the complete pricing subtree"
            };
            // Only a final checked state sends true. Because WPF cycles a three-state box from
            // checked to indeterminate, clicking a checked box leaves it null and sends false.
            checkbox.Click += async (_, _) => await select(checkbox.IsChecked == true);
            expansionControls.Children.Add(checkbox);
        }
        expansionControls.Children.Add(ExpansionButton());
        grid.Children.Add(expansionControls);

        // The main package icon is 42 by 37 and any other is 37 by 33. Both are close to the 38 by
        // 34 design space, so the drawing barely distorts.
        var icon = new PackageFolderIcon
        {
            Width = mainPackage ? 42 : 37,
            Height = mainPackage ? 37 : 33,
            Margin = new Thickness(10, 0, 20, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        if (sourceVisibility is not null)
        {
            SourceFolderNameInteraction.Attach(icon, sourceVisibility, arabic, true);
        }
        Grid.SetColumn(icon, 1);
        grid.Children.Add(icon);

        var textBlock = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // The ellipsis trimming can take effect because column 2 is star-sized and limits the
        // title's width.
        var titleText = new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.Bold, Foreground = Brush("#09255E"), TextTrimming = TextTrimming.CharacterEllipsis };
        if (sourceVisibility is not null)
        {
            SourceFolderNameInteraction.Attach(titleText, sourceVisibility, arabic, false);
        }
        textBlock.Children.Add(titleText);
        textBlock.Children.Add(new TextBlock { Text = metadata, FontSize = 11.5, Foreground = Brush("#44618A"), Margin = new Thickness(0, 3, 0, 0) });
        Grid.SetColumn(textBlock, 2);
        grid.Children.Add(textBlock);

        var switchPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(20, 0, 16, 0) };
        var label = new TextBlock { Text = Label(shown), Foreground = Brush("#09255E"), FontSize = 12, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        switchPanel.Children.Add(label);
        var toggle = new ToggleButton
        {
            IsChecked = shown,
            Width = 44,
            Height = 24,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = arabic ? "تضمين الحزمة بالكامل في تحليل الأسعار والتصدير" : "Include the entire source package in Breakdown and exports"
        };
        // The Show/Hide switch is drawn by a custom template: a rounded track with a white knob
        // aligned left. The trigger setters below find these parts by the names "Track" and
        // "Knob", so renaming either one breaks the on-state styling.
        var track = new FrameworkElementFactory(typeof(Border));
        track.Name = "Track";
        track.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
        track.SetValue(Border.BackgroundProperty, Brush("#B6C3D2"));
        var knob = new FrameworkElementFactory(typeof(Ellipse));
        knob.Name = "Knob";
        knob.SetValue(Ellipse.WidthProperty, 20.0);
        knob.SetValue(Ellipse.HeightProperty, 20.0);
        knob.SetValue(Ellipse.FillProperty, Brushes.White);
        knob.SetValue(Ellipse.MarginProperty, new Thickness(2));
        knob.SetValue(Ellipse.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        track.AppendChild(knob);
        var template = new ControlTemplate(typeof(ToggleButton)) { VisualTree = track };
        // While IsChecked is true, the track turns blue and the knob moves to the right. For false
        // the template falls back to the grey track and left knob.
        var trigger = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
        trigger.Setters.Add(new Setter(Border.BackgroundProperty, Brush("#0866FF"), "Track"));
        trigger.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right, "Knob"));
        template.Triggers.Add(trigger);
        toggle.Template = template;
        // By the time Click fires, WPF has already flipped IsChecked. The label is updated before
        // awaiting `show`, so the text changes even while the callback is still running.
        toggle.Click += async (_, _) =>
        {
            label.Text = Label(toggle.IsChecked == true);
            await show(toggle.IsChecked == true);
        };
        switchPanel.Children.Add(toggle);
        Grid.SetColumn(switchPanel, 3);
        grid.Children.Add(switchPanel);

        var trailingExpansionButton = ExpansionButton();
        Grid.SetColumn(trailingExpansionButton, 4);
        grid.Children.Add(trailingExpansionButton);

        // Captures `arabic`. For example, Label(true) gives "Show" in English and "إظهار" in
        // Arabic.
        string Label(bool value) => arabic ? value ? "إظهار" : "إخفاء" : value ? "Show" : "Hide";

        // Builds a chevron that points right when collapsed and down when expanded. It is called
        // twice, so the leading and trailing buttons are separate controls with the same look and
        // handler.
        Button ExpansionButton()
        {
            var path = new Path
            {
                Data = Geometry.Parse(collapsed ? "M 3,1 L 9,7 L 3,13" : "M 1,4 L 7,10 L 13,4"),
                Stroke = Brush("#08275A"),
                StrokeThickness = 1.8,
                Width = 14,
                Height = 14,
                Stretch = Stretch.Uniform
            };
            var button = new Button
            {
                Content = path,
                Width = 30,
                Height = 30,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(7),
                ToolTip = arabic ? collapsed ? "توسيع الحزمة" : "طي الحزمة" : collapsed ? "Expand package" : "Collapse package"
            };
            button.Click += async (_, _) => await collapse();
            return button;
        }
        // The border is the returned root, so callers add the whole header through it.
        var border = new Border
        {
            Child = grid,
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(nested ? 19 : 3, 4, 3, 3),
            BorderThickness = new Thickness(1),
            BorderBrush = Brush("#C8E2FB"),
            Background = new LinearGradientBrush(Color.FromRgb(241, 249, 255), Color.FromRgb(231, 244, 255), 90)
        };
        return border;
    }
}

/// <summary>
/// A childless element that paints a folder icon directly in OnRender.
/// </summary>
internal sealed class PackageFolderIcon : FrameworkElement
{
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Maps the 38 by 34 design units to the actual size. For a 42 by 37 icon the factors are
        // about 1.105 and 1.088. The Pop at the end undoes this push.
        dc.PushTransform(new ScaleTransform(ActualWidth / 38, ActualHeight / 34));
        // Paint order matters because later shapes cover earlier ones: a faint shadow, the back
        // panel with its tab, a pale sheet, the outlined front face, then a highlight line.
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(24, 84, 58, 0)), null, new Rect(2, 7, 34, 26), 4, 4);
        dc.DrawGeometry(new LinearGradientBrush(Color.FromRgb(255, 208, 62), Color.FromRgb(238, 157, 10), 90), null, Geometry.Parse("M 2,8 Q 2,4 6,4 L 15,4 L 19,8 L 33,8 Q 36,8 36,12 L 36,28 Q 36,31 33,31 L 5,31 Q 2,31 2,28 Z"));
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(255, 238, 169)), null, new Rect(4, 10, 30, 16), 2, 2);
        dc.DrawRoundedRectangle(new LinearGradientBrush(Color.FromRgb(255, 204, 48), Color.FromRgb(255, 174, 13), 90), new Pen(new SolidColorBrush(Color.FromRgb(237, 167, 21)), .6), new Rect(2, 12, 34, 19), 3, 3);
        dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(170, 255, 242, 184)), 1), new Point(5, 13), new Point(33, 13));
        dc.Pop();
    }
}
