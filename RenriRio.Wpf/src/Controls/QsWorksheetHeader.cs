/*
 * Builds a two-row worksheet header from the QuantitySurveyViewModel found in DataContext. Row 0
 * holds a blank button over the gutter and letter buttons A to F. Row 1 holds a "1" in the gutter,
 * a three-state tick box, and five titled cells, each with a sort and filter button and a resize
 * grip. Column widths and the overall width are bound to the model, so the header follows resizes
 * without being rebuilt. The whole grid is rebuilt on a context change and on certain model
 * notifications. Clicks leave through events carrying a column index: -2 for the blank button, -1
 * for the tick column, and 0 to 4 for the data fields.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf.Controls;

/// <summary>
/// Header of the virtualized worksheet grid, mirroring its layout exactly
/// (gutter + the same column widths), so it scrolls horizontally in lock-step
/// with the rows and stays visible while scrolling vertically. Click a letter
/// to inspect that column; drag its right edge to resize it.
/// </summary>
public sealed class QsWorksheetHeader : UserControl
{
    /// <summary>
    /// This is the model this header is currently subscribed to. It is kept so the handler can be
    /// removed when the context changes.
    /// </summary>
    private QuantitySurveyViewModel? _model;

    /// <summary>
    /// The index is -2 for the blank select-all button, -1 for column A (the tick column), and 0 to
    /// 4 for columns B to F.
    /// </summary>
    public event Action<int>? ColumnChosen;
    /// <summary>
    /// The handler receives the field index together with the filter button that was clicked.
    /// </summary>
    public event Action<int, FrameworkElement>? FilterRequested;
    public event Action? SelectAllRequested;

    /// <summary>
    /// Letter buttons keyed by column index from -1 to 4, which MarkActiveColumn recolours. The map
    /// is refilled on every Build because the buttons are recreated each time.
    /// </summary>
    private readonly Dictionary<int, Button> _letters = new();

    public QsWorksheetHeader()
    {
        Focusable = false;
        DataContextChanged += (_, _) =>
        {
            // Unsubscribing the previous model first prevents it from rebuilding this header after
            // it is no longer the DataContext.
            if (_model is not null)
            {
                _model.PropertyChanged -= ModelChanged;
            }
            _model = DataContext as QuantitySurveyViewModel;
            if (_model is not null)
            {
                _model.PropertyChanged += ModelChanged;
            }
            // When the new context is not a QuantitySurveyViewModel, Build returns at once and the
            // previous grid stays displayed.
            Build();
        };
    }

    // Rebuild on a full refresh, a mode switch or a changed column filter/sort.
    private void ModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null or empty property name means "everything changed" under INotifyPropertyChanged,
        // so it also forces a rebuild.
        if (string.IsNullOrEmpty(e.PropertyName)
            || e.PropertyName is nameof(QuantitySurveyViewModel.IsSources)
                or nameof(QuantitySurveyViewModel.ColumnFilterRevision))
        {
            Build();
        }
    }

    /// <summary>
    /// Each call creates a new brush from a hex string.
    /// </summary>
    private static Brush Brush(string hex) =>
        new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));

    private void Build()
    {
        if (_model is null)
        {
            return;
        }

        _letters.Clear();

        var model = _model;
        // The header takes its flow direction from the model, so the whole grid mirrors together
        // with the rows.
        FlowDirection = model.Direction;
        SetBinding(WidthProperty, new System.Windows.Data.Binding(nameof(QuantitySurveyViewModel.WorksheetWidth)) { Source = model });

        var grid = new Grid { Background = Brush("#F6F8FB") };
        // The letter row is 23 high and the title row is 29.
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(23) });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(29) });
        // The gutter and tick columns have a fixed width of 38 each.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) }); // gutter
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) }); // tick
        // These five width bindings must stay in the same order as the title array below, because
        // both are indexed by field position.
        foreach (var property in new[]
        {
            nameof(QuantitySurveyViewModel.CodeWidth),
            nameof(QuantitySurveyViewModel.DescriptionWidth),
            nameof(QuantitySurveyViewModel.UnitWidth),
            nameof(QuantitySurveyViewModel.QuantityWidth),
            nameof(QuantitySurveyViewModel.LocationWidth),
        })
        {
            var column = new ColumnDefinition();
            column.SetBinding(ColumnDefinition.WidthProperty, new System.Windows.Data.Binding(property) { Source = model });
            grid.ColumnDefinitions.Add(column);
        }

        // "Select all" = blank header above the row-number gutter (Excel recipe);
        // A = tick column; B..F = the five fields.
        for (var c = 0; c < 7; c++)
        {
            // The grid position c maps to the event index: c = 1 gives -1 and c = 2 to 6 give 0 to
            // 4.
            var column = c - 2;
            var button = new Button
            {
                Content = c == 0 ? "" : ((char)('A' + c - 1)).ToString(),
                Background = Brush("#F1F4F8"),
                BorderBrush = Brush("#C8D5E5"),
                BorderThickness = new Thickness(0, 0, 1, 1),
                Padding = new Thickness(2),
                FontSize = 11,
                Focusable = false,
            };
            // A resource reference, unlike a fixed value, picks up style changes while the header
            // is shown.
            button.SetResourceReference(StyleProperty, "QsRowNumber");
            if (c > 0)
            {
                // Each pass of the loop declares a fresh column variable, so every lambda reports
                // its own index.
                button.Click += (_, _) => ColumnChosen?.Invoke(column);
                _letters[column] = button;
            }
            else
            {
                // The blank corner button is left out of _letters, so MarkActiveColumn never
                // highlights it.
                button.Click += (_, _) => ColumnChosen?.Invoke(-2);
            }

            void Place(UIElement child, int row, int column)
            {
                Grid.SetRow(child, row);
                Grid.SetColumn(child, column);
                grid.Children.Add(child);
            }
            Place(button, 0, c);

            var cell = new Grid { Background = Brush("#E4EEFC") };
            var border = new Border { Child = cell, BorderBrush = Brush("#BDCEE5"), BorderThickness = new Thickness(0, 0, 1, 1) };
            Place(border, 1, c);

            if (c == 0)
            {
                // The gutter cell in the title row shows the row number 1.
                cell.Children.Add(new TextBlock { Text = "1", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, FontSize = 11 });
                continue;
            }

            // Tick column: no heading text; the cell hosts the box that
            // selects or clears all visible items.
            if (c == 1)
            {
                // Three states let a null VisibleItemsChecked appear as indeterminate. The binding
                // is OneWay, so a click only raises SelectAllRequested and the model decides what
                // happens.
                var toggle = new CheckBox
                {
                    IsThreeState = true,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = model.L("Select / clear visible items", "تحديد / إلغاء البنود الظاهرة"),
                };
                toggle.SetResourceReference(StyleProperty, "QsItemCheck");
                toggle.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                    new System.Windows.Data.Binding(nameof(QuantitySurveyViewModel.VisibleItemsChecked)) { Source = model, Mode = System.Windows.Data.BindingMode.OneWay });
                toggle.Click += (_, _) => SelectAllRequested?.Invoke();
                cell.Children.Add(toggle);
                continue;
            }

            // For example, c = 2 selects CodeLabel and c = 6 selects LocationLabel.
            var title = new string?[] { model.CodeLabel, model.ItemLabel, model.UnitLabel, model.QuantityLabel, model.LocationLabel }[c - 2]!;
            // The right margin of 24 equals the filter button's width of 17 plus its margin of 7,
            // so a trimmed title never runs under the button.
            var label = RenriRio.Wpf.Services.ArabicHeaderTypography.Apply(new TextBlock
            {
                Text = title,
                FontWeight = FontWeights.SemiBold,
                FontSize = 14,
                Margin = new Thickness(9, 0, 24, 0),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = title,
            }, model.Arabic);
            cell.Children.Add(label);

            // The glyph shows a dot when the column is filtered, otherwise an arrow when it is
            // sorted, otherwise ▾. A rebuild on ColumnFilterRevision keeps it current.
            var filter = new Button
            {
                Content = model.ColumnFiltered(column) ? "●" : model.ColumnSorted(column) ? (model.SortDescending ? "↓" : "↑") : "▾",
                MinWidth = 0,
                MinHeight = 0,
                Width = 17,
                Height = 18,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 7, 0),
                Padding = new Thickness(0),
                ToolTip = model.L("Sort / filter ", "ترتيب / تصفية ") + title,
            };
            filter.SetResourceReference(StyleProperty, "QsAction");
            filter.Click += (_, _) => FilterRequested?.Invoke(column, filter);
            cell.Children.Add(filter);

            // Excel-style resize grip on the right edge (drag to resize).
            var grip = new Thumb { Width = 6, HorizontalAlignment = HorizontalAlignment.Right, Cursor = System.Windows.Input.Cursors.SizeWE, Background = Brushes.Transparent };
            // Six pixels of the cell's right edge serve as the drag handle.
            grip.SetResourceReference(StyleProperty, "QsColumnGrip");
            // In Arabic the layout is mirrored; the thumb reports the change in the same mirrored
            // coordinates, so it is applied as-is.
            grip.DragDelta += (_, e) => model.ResizeColumn(column, e.HorizontalChange);
            // Double-click the grip = AutoFit this column to its widest visible
            // value (Microsoft Excel double-click column border semantics).
            grip.PreviewMouseLeftButtonDown += (_, e) =>
            {
                // Marking the preview as handled also marks the matching bubbling press as
                // handled, so a double-click auto-fits the column without starting a drag.
                if (e.ClickCount == 2)
                {
                    model.AutoFitColumn(column);
                    e.Handled = true;
                }
            };
            cell.Children.Add(grip);
        }

        Content = grid;
    }

    /// <summary>Accent-colours just the column the keyboard is on.</summary>
    public void MarkActiveColumn(int? column)
    {
        // Passing null, or an index that has no letter button, resets every letter to the plain
        // background.
        foreach (var (bound, letter) in _letters)
        {
            letter.Background = Brush(bound == column ? "#CCE0FC" : "#F1F4F8");
        }
    }
}
