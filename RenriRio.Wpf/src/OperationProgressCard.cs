using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace RenriRio.Wpf;

/// <summary>
/// The card that shows a long operation of the main view model (its DataContext): title,
/// subtitle, progress, counts, detail and the details, pause, cancel and dismiss buttons. It is
/// visible only while IsLongOperationBusy is true and the estimator has not dismissed it.
/// </summary>
public sealed class OperationProgressCard : Border
{
    public OperationProgressCard(RoutedEventHandler details, RoutedEventHandler dismiss)
    {
        Width = 420;
        Padding = new Thickness(18, 14, 18, 14);
        CornerRadius = new CornerRadius(12);
        Background = Brushes.White;
        BorderBrush = new SolidColorBrush(Color.FromRgb(201, 220, 240));
        BorderThickness = new Thickness(1);
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Top;
        Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Color.FromRgb(6, 25, 66), BlurRadius = 18, ShadowDepth = 3, Opacity = .18 };
        var shown = new DataTrigger { Binding = new Binding("IsLongOperationBusy"), Value = true };
        shown.Setters.Add(new Setter(VisibilityProperty, Visibility.Visible));
        var dismissed = new DataTrigger { Binding = new Binding("IsOperationCardDismissed"), Value = true };
        dismissed.Setters.Add(new Setter(VisibilityProperty, Visibility.Collapsed));
        Style = new Style(typeof(OperationProgressCard)) { Setters = { new Setter(VisibilityProperty, Visibility.Collapsed) }, Triggers = { shown, dismissed } };
        var progress = new ProgressBar { Height = 6, Maximum = 100, Margin = new Thickness(0, 10, 0, 6) };
        progress.SetBinding(RangeBase.ValueProperty, new Binding("ProgressValue") { Mode = BindingMode.OneWay });
        progress.SetBinding(ProgressBar.IsIndeterminateProperty, new Binding("IsProgressIndeterminate") { Mode = BindingMode.OneWay });
        var counts = new DockPanel();
        var percent = Text("ProgressPercentText", 12, FontWeights.SemiBold);
        DockPanel.SetDock(percent, Dock.Right);
        counts.Children.Add(percent);
        counts.Children.Add(Text("ProgressCountText", 12, FontWeights.Normal));
        var cancel = new Button { Content = "Cancel", Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
        cancel.SetBinding(Button.CommandProperty, new Binding("CancelCommand"));
        var pause = new Button { Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 10, 6, 0) };
        pause.SetBinding(ContentControl.ContentProperty, new Binding("PauseGlyph"));
        pause.SetBinding(ToolTipProperty, new Binding("PauseToolTip"));
        pause.SetBinding(Button.CommandProperty, new Binding("PauseOperationCommand"));
        var detailsButton = new Button { Content = "Details", Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 10, 6, 0) };
        detailsButton.Click += details;
        var dismissButton = new Button { Content = "×", Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(6, 10, 0, 0) };
        dismissButton.Click += dismiss;
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var button in new[] { detailsButton, pause, cancel, dismissButton }) actions.Children.Add(button);
        var body = new StackPanel();
        body.Children.Add(Text("OperationTitle", 16, FontWeights.SemiBold));
        body.Children.Add(Text("OperationSubtitle", 12, FontWeights.Normal));
        body.Children.Add(progress);
        body.Children.Add(counts);
        body.Children.Add(Text("ProgressDetail", 11, FontWeights.Normal));
        body.Children.Add(Text("OperationHelperText", 11, FontWeights.Normal));
        body.Children.Add(actions);
        Child = body;
    }

    private static TextBlock Text(string path, double size, FontWeight weight)
    {
        var text = new TextBlock { FontSize = size, FontWeight = weight, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(8, 43, 88)) };
        text.SetBinding(TextBlock.TextProperty, new Binding(path) { Mode = BindingMode.OneWay });
        return text;
    }
}
