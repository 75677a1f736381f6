/*
 * Builds the package-file toolbar in code and connects its buttons, search box, filter and grid
 * input to one action dispatcher. InitializePackageTools creates a button for each action key
 * through PackageButton, which records it in _packageButtons and sends its click to
 * PackageActionAsync. Only keys in PackageVisibleActions go onto the toolbar, while the dock,
 * context menu and shortcuts look up the other buttons by key. Search and filter changes both
 * refresh the view through UpdatePresentation. FitPackageToolbar runs on each resize of the
 * toolbar host and splits the spare width between the search box and the button padding.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure;
using RenriRio.Infrastructure.Export;
using RenriRio.Wpf.Controls;
using RenriRio.Wpf.Services;
namespace RenriRio.Wpf;

public partial class ExportPackageControl
{
    private void InitializePackageTools()
    {
        // The filter button is made icon-only by removing the label TextBlock that PackageButton
        // puts at index 1 of its content panel.
        var refreshPackages = PackageButton("Filter", EngineeringIconKind.Filter);
        refreshPackages.Width = 34;
        refreshPackages.Padding = new Thickness(7, 0, 7, 0);
        refreshPackages.Margin = new Thickness(0);
        ((StackPanel)refreshPackages.Content).Children.RemoveAt(1);
        _packageSearch.Style = (Style)FindResource("PackageToolbarSearch");
        var searchContent = new Grid();
        searchContent.ColumnDefinitions.Add(new() { Width = new(25) });
        searchContent.ColumnDefinitions.Add(new());
        searchContent.Children.Add(new EngineeringIcon { Kind = EngineeringIconKind.Search, Width = 16, Height = 16, Foreground = new SolidColorBrush(Color.FromRgb(104, 133, 176)), Margin = new(7, 0, 2, 0) });
        // Column 0 holds the search glyph. The text box and its hint share column 1, so the hint
        // sits over the empty box.
        Grid.SetColumn(_packageSearch, 1); Grid.SetColumn(_packageSearchHint, 1); searchContent.Children.Add(_packageSearch); searchContent.Children.Add(_packageSearchHint);
        _packageSearchFrame.Child = searchContent;
        var search = new Style(typeof(Border));
        search.Setters.Add(new Setter(Border.BorderBrushProperty, _packageSearchFrame.BorderBrush));
        // The current brush moves into a style setter and the local value is cleared, because a
        // local value would override the focus trigger below.
        _packageSearchFrame.ClearValue(Border.BorderBrushProperty);
        var url = new Trigger { Property = IsKeyboardFocusWithinProperty, Value = true };
        url.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(0, 99, 247))));
        search.Triggers.Add(url); _packageSearchFrame.Style = search;

        var icons = new (string Key, EngineeringIconKind Icon)[]
        {
            ("AddFile", EngineeringIconKind.Add), ("AddFolder", EngineeringIconKind.Projects), ("Remove", EngineeringIconKind.Delete),
            ("Merge", EngineeringIconKind.RibbonLink), ("Rename", EngineeringIconKind.Edit), ("Duplicate", EngineeringIconKind.RibbonLayers),
            ("Move", EngineeringIconKind.RibbonTransfer), ("Undo", EngineeringIconKind.Undo), ("Preview", EngineeringIconKind.Review),
            ("SyncExports", EngineeringIconKind.Refresh), ("More", EngineeringIconKind.More), ("Up", EngineeringIconKind.Back),
            ("IncludeFolder", EngineeringIconKind.ImportBoq), ("Redo", EngineeringIconKind.Redo)
        };
        // Every key gets a button, so _packageButtons holds them all, and only the keys in
        // PackageVisibleActions are placed on the toolbar.
        foreach (var (key, kind) in icons)
        {
            var button = PackageButton(key, kind);
            if (PackageVisibleActions.Contains(key))
            {
                _packageTools.Children.Add(button);
            }
            // The separator goes right after the Remove position, whether or not Remove itself was
            // added.
            if (key == "Remove")
            {
                _packageTools.Children.Add(new Border { Width = 1, Height = 18, Background = new SolidColorBrush(Color.FromRgb(211, 224, 241)), Margin = new(3, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center });
            }
        }
        // The search frame, filter and filter button sit in the Auto column on the right. The
        // action buttons fill the remaining star column.
        var companyGroup = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Top
        };
        companyGroup.Children.Add(_packageSearchFrame);
        companyGroup.Children.Add(_packageFilter);
        companyGroup.Children.Add(refreshPackages);

        var tools = new Grid();
        tools.ColumnDefinitions.Add(new());
        tools.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        tools.Children.Add(_packageTools);
        Grid.SetColumn(companyGroup, 1);
        tools.Children.Add(companyGroup);
        PackageToolbarHost.Content = new Border
        {
            Child = tools,
            Padding = new Thickness(5),
            CornerRadius = new(8),
            Background = new SolidColorBrush(Color.FromRgb(249, 250, 252)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(214, 223, 234)),
            BorderThickness = new(1),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Color.FromRgb(94, 110, 132), BlurRadius = 7, ShadowDepth = 2, Opacity = .12 }
        };
        // This runs after the loop, so every key in icons already has its entry in
        // _packageButtons.
        InitializePackageSelection();
        // The SyncExports button, created in the loop, is shown in the dock host.
        DockSyncHost.Content = _packageButtons["SyncExports"];
        _packageSearch.TextChanged += (_, _) => { _packageSearchHint.Visibility = _packageSearch.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; UpdatePresentation(); };
        _packageFilter.SelectionChanged += (_, _) => UpdatePresentation();
        FilesGrid.PreviewKeyDown += PackageKey;
        FileWorkspace.PreviewKeyDown += (_, e) =>
        {
            // Keys pressed anywhere in the workspace are forwarded only when
            // PackageHistoryShortcut returns a non-empty result, so other keys keep their normal
            // handling.
            if (PackageHistoryShortcut(e.Key, Keyboard.Modifiers, e.OriginalSource as DependencyObject).Length > 0)
            {
                PackageKey(FileWorkspace, e);
            }
        };
        // Opens a preview only for double-clicks inside a row that are not on a row checkbox, so
        // toggling a checkbox does not open a file.
        FilesGrid.MouseDoubleClick += async (_, e) => { if (e.OriginalSource is DependencyObject s && Ancestor<DataGridRow>(s) is not null && Ancestor<CheckBox>(s) is null) await PackageActionAsync("Preview"); };
        FilesGrid.ContextMenuOpening += (_, _) =>
        {
            // The menu is rebuilt on each opening, so enabled states match the current selection
            // and history.
            var menu = new ContextMenu { FlowDirection = FlowDirection };
            foreach (var action in new[] { "AddFile", "AddFolder", "Remove", "Merge", "Rename", "Duplicate", "Move", "Preview", "IncludeFolder", "Up", "Copy", "Cut", "Paste", "Undo", "Redo" })
            {
                // Undo and Redo copy the enabled state of their toolbar buttons. Every other item
                // asks PackageSelectionAllows.
                var item = new MenuItem { Header = T(action), IsEnabled = action == "Undo" ? _packageButtons["Undo"].IsEnabled : action == "Redo" ? _packageButtons["Redo"].IsEnabled : PackageSelectionAllows(action) };
                item.Click += async (_, _) => await PackageActionAsync(action); menu.Items.Add(item);
            }
            FilesGrid.ContextMenu = menu;
        };
        // A placeholder menu until the first opening handler replaces it.
        FilesGrid.ContextMenu = new ContextMenu();
        PackageToolbarHost.SizeChanged += (_, _) => FitPackageToolbar();
        // The feedback text collapses while its text is empty, so it takes no space until a
        // message is set.
        var feedback = new Style(typeof(TextBlock)); var hide = new Trigger { Property = TextBlock.TextProperty, Value = "" };
        hide.Setters.Add(new Setter(VisibilityProperty, Visibility.Collapsed)); feedback.Triggers.Add(hide); _packageFeedback.Style = feedback;
        ((Panel)BackToFilesButton.Parent).Children.Add(_packageFeedback);
        LocalizePackageTools();
        // The selector style is applied only when the resource can be found, and otherwise the
        // filter keeps its default look.
        if (TryFindResource("CompanySelector") is Style selectorStyle) _packageFilter.Style = selectorStyle;
    }
    private Button PackageButton(string key, EngineeringIconKind icon)
    {
        // The Tag carries the action key. SyncExports gets its own style and every other key
        // shares the toolbar style.
        var button = new Button { Tag = key, Style = (Style)FindResource(key == "SyncExports" ? "PackageToolbarSync" : "PackageToolbarButton") };
        var content = new StackPanel { Orientation = Orientation.Horizontal }; content.Children.Add(PackageToolbarIcon(key, icon)); content.Children.Add(new TextBlock { Text = T(key), Margin = new(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center }); button.Content = content;
        // Assigning by key replaces any earlier button stored under the same key.
        button.Click += async (_, _) => await PackageActionAsync(key); _packageButtons[key] = button; return button;
    }
    private FrameworkElement PackageToolbarIcon(string key, EngineeringIconKind fallback)
    {
        // Keys not listed here get an empty string, which selects the EngineeringIcon fallback
        // below.
        var pathData = key switch
        {
            "AddFile" => "M5,2 H14 L19,7 V13 M14,2 V7 H19 M12,21 H5 V2 M17,14 V22 M13,18 H21",
            "AddFolder" => "M3,7 V4 H10 L12,7 H21 V20 H3 Z M15,10 V17 M11.5,13.5 H18.5",
            "Merge" => "M6,5 A2,2 0 1 1 2,5 A2,2 0 1 1 6,5 M6,19 A2,2 0 1 1 2,19 A2,2 0 1 1 6,19 M22,12 A2,2 0 1 1 18,12 A2,2 0 1 1 22,12 M6,5 L16,12 H18 M6,19 L16,12",
            "Duplicate" => "M8,8 H21 V22 H8 Z M16,8 V2 H3 V16 H8",
            "Move" => "M3,12 H21 M14,5 L21,12 L14,19",
            "Undo" => "M8,4 L3,9 L8,14 M3,9 H14 A6,6 0 0 1 14,21 H10",
            "Preview" => "M2,12 Q12,-1 22,12 Q12,25 2,12 Z M15,12 A3,3 0 1 1 9,12 A3,3 0 1 1 15,12",
            "SyncExports" => "M4,10 A8,8 0 0 1 18,6 L20,8 M20,3 V8 H15 M20,14 A8,8 0 0 1 6,18 L4,16 M4,21 V16 H9",
            _ => ""
        };
        var color = new SolidColorBrush(Color.FromRgb(17, 44, 99));
        if (pathData.Length == 0)
        {
            return new EngineeringIcon { Kind = fallback, Width = 16, Height = 16, Foreground = color, AccentOpacity = 0 };
        }

        // Path data is drawn in a 24 by 24 space, and the Viewbox scales it to 16 by 16 so drawn
        // icons match the fallback size.
        var path = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(pathData),
            Stroke = color,
            StrokeThickness = 1.9,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round
        };
        var canvas = new Canvas { Width = 24, Height = 24 };
        canvas.Children.Add(path);
        var icon = new Viewbox { Width = 16, Height = 16, Child = canvas };
        // Clicks pass through the icon to the button underneath.
        icon.IsHitTestVisible = false;
        return icon;
    }
    private void FitPackageToolbar()
    {
        // Before the first layout pass ActualWidth is 0, and sizing then would clamp everything to
        // its minimum.
        if (PackageToolbarHost.ActualWidth <= 0) return;
        var visibleWidth = 0.0;
        foreach (var key in PackageVisibleActions)
        {
            var button = _packageButtons[key];
            var content = (FrameworkElement)button.Content;
            // Content is measured with unlimited space, so the sum covers labels, borders and
            // margins but not the padding set below.
            content.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
            visibleWidth += content.DesiredSize.Width + button.BorderThickness.Left + button.BorderThickness.Right +
                button.Margin.Left + button.Margin.Right;
        }

        // For example, a host 1000 wide with buttons totalling 600 leaves 330.
        var available = PackageToolbarHost.ActualWidth - visibleWidth - 54 - 16;

        // With 330 available, the search box is clamp(150, 124, 160) = 150 wide, which leaves 180
        // for the buttons.
        _packageSearchFrame.Width = Math.Clamp(available - 180, 124, 160);
        var buttonSpace = available - _packageSearchFrame.Width;
        // When less than 72 is left, the search box drops to 112 and gives up the difference. For
        // example, 66 left with a 124-wide box becomes 78.
        if (buttonSpace / 18 < 4)
        {
            buttonSpace += _packageSearchFrame.Width - 112;
            _packageSearchFrame.Width = 112;
        }
        // Each side gets buttonSpace / 18, kept between 4 and 10. So 180 gives 10, and 78 gives
        // about 4.33.
        var buttonPadding = Math.Clamp(buttonSpace / 18, 4, 10);
        foreach (var action in PackageVisibleActions)
        {
            _packageButtons[action].Padding = new(buttonPadding, 0, buttonPadding, 0);
        }
    }
}
