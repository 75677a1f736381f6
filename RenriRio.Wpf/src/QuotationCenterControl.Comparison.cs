/*
 * Builds and maintains the comparison stage of the quotation center. It shows a matrix with one
 * row per RFQ item and one column per supplier quotation, and a line-details grid in the same
 * table slot, toggled against the matrix. InstallComparisonPresentationStage lays out the parts
 * once, and BuildComparisonMatrix regenerates columns and rows from _comparison whenever
 * QueueComparisonMatrix schedules it. Selection is shared through ComparisonGrid.SelectedItem:
 * matrix cell clicks set it, the cell background converter reads it, and UpdateComparisonSelection
 * turns it into the summary text, kept current by PropertyChanged subscriptions on the observed
 * lines.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RenriRio.Wpf.ViewModels;
using RenriRio.Wpf.Controls;
using RenriRio.Core.Domain;
using System.Windows.Data;
using System.Windows.Input;

namespace RenriRio.Wpf;

public sealed partial class QuotationCenterControl
{
    /// <summary>
    /// Composes the tab: a three-row stage in row 1 of the surface layout and the decision panel in
    /// row 2.
    /// </summary>
    private void InstallComparisonPresentationStage()
    {
        var comparison = CommercialSurface(ComparisonTab, "QcComparisonSurface", "Comparison",
            "المقارنة", "Compare supplier offers and select a rate for engineer approval",
            "مقارنة عروض الموردين واختيار السعر لاعتماد المهندس");
        comparison.Actions.Children.Add(ItemButton("QcRefreshComparison", "Refresh",
            "تحديث", EngineeringIconKind.Refresh, BuildComparison, false));
        comparison.Actions.Children.Add(ItemButton("QcComparisonDetails", "Line details",
            "تفاصيل البنود", EngineeringIconKind.Review, ToggleComparisonDetails, false));
        comparison.Actions.Children.Add(StageMore("QcComparisonMore",
            [], ("Expand", "تكبير", () => FocusQuotationTab(ComparisonTab, "Comparison", "المقارنة")),
            ("History & Audit", "السجل والتدقيق",
                () => CenterTabs.SelectedItem = HistoryTab)));
        // Row 0 holds the metrics, row 1 the RFQ selector and hint, and the star-sized row 2 holds
        // both the matrix and the details grid.
        var p = StageRows(GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star));
        Put(comparison.Layout, p, 1, 0);
        // The four metric slots are read from _comparisonMetrics by index 0 to 3, so that array
        // needs at least four entries.
        Put(p, Metrics("QcComparisonMetric", ( _comparisonMetrics[0], "Quoted items", "بنود مسعّرة",
                EngineeringIconKind.RibbonLayers),
            (_comparisonMetrics[1], "Supplier offers", "عروض الموردين",
                EngineeringIconKind.Vendor), (_comparisonMetrics[2], "Currencies", "عملات",
                EngineeringIconKind.Currency), (_comparisonMetrics[3], "Selected RFQ",
                "طلب الأسعار المختار", EngineeringIconKind.Rfq)), 0, 0);
        var selector = new DockPanel
        {
            Margin = new Thickness(0, 0, 0, 10)
        };
        // A WPF element can have only one logical parent, so the selector is detached before it is
        // added to the new panel; adding it while still attached would throw.
        Unparent(ComparisonRfqSelector);
        ComparisonRfqSelector.Style = QStyle("QuotationSelect");
        ComparisonRfqSelector.Width = 250;
        ComparisonRfqSelector.MinHeight = 36;
        ComparisonRfqSelector.HorizontalAlignment = HorizontalAlignment.Left;
        ComparisonRfqSelector.Margin = new Thickness(0, 2, 12, 2);
        ItemId(ComparisonRfqSelector, "QcComparisonRfq");
        selector.Children.Add(ComparisonRfqSelector);
        var hint = ItemLabel("Select a supplier cell. Use Line details to review or adjust the rate.",
            "اختر خلية المورد. استخدم تفاصيل البنود لمراجعة السعر أو تعديله.", 11, false);
        hint.Foreground = ItemBrush("#52627B");
        selector.Children.Add(hint);
        Put(p, selector, 1, 0);
        // Selection is per cell and sorting is off; rows come only from BuildComparisonMatrix.
        CommercialGrid(_comparisonMatrix, true);
        _comparisonMatrix.SelectionUnit = DataGridSelectionUnit.Cell;
        _comparisonMatrix.CanUserSortColumns = false;
        ItemId(_comparisonMatrix, "QcComparisonMatrix");
        // The empty-state label shares the matrix's Grid cell, so it is drawn over the matrix
        // area.
        var matrixGrid = new Grid();
        matrixGrid.Children.Add(_comparisonMatrix);
        _comparisonEmpty = ItemLabel("Choose an RFQ with imported supplier quotations to compare offers.",
            "اختر طلب أسعار له عروض موردين مستوردة لبدء المقارنة.", 14, false);
        _comparisonEmpty.Margin = new Thickness(35);
        _comparisonEmpty.HorizontalAlignment = HorizontalAlignment.Center;
        matrixGrid.Children.Add(_comparisonEmpty);
        _comparisonMatrixSurface = StageTable(matrixGrid);
        Put(p, _comparisonMatrixSurface, 2, 0);
        CommercialGrid(ComparisonGrid, false);
        ItemId(ComparisonGrid, "QcComparisonLineDetails");
        foreach (var column in ComparisonGrid.Columns) column.MinWidth = 85;
        // Columns 0 and 1 get wider minimums than the 85 applied to every column; this indexing
        // assumes the details grid has at least two columns.
        ComparisonGrid.Columns[0].MinWidth = 230;
        ComparisonGrid.Columns[1].MinWidth = 160;
        _comparisonDetailsSurface = StageTable(ComparisonGrid);
        _comparisonDetailsSurface.Visibility = Visibility.Collapsed;
        // Both surfaces occupy row 2; details start collapsed, and ToggleComparisonDetails keeps
        // exactly one of them visible.
        Put(p, _comparisonDetailsSurface, 2, 0);
        // Selection changes in the details grid, including those made by clicking matrix cells,
        // refresh the decision summary.
        ComparisonGrid.SelectionChanged += delegate { UpdateComparisonSelection(); };
        // Row 0 is the selection summary, row 1 the apply command with its wrapping warning.
        var decision = StageRows(GridLength.Auto, GridLength.Auto);
        decision.Margin = new Thickness(0, 10, 0, 0);
        _comparisonSelection.FontSize = 12;
        _comparisonSelection.FontWeight = FontWeights.SemiBold;
        _comparisonSelection.TextWrapping = TextWrapping.Wrap;
        _comparisonSelection.Margin = new Thickness(0, 0, 0, 6);
        Put(decision, _comparisonSelection, 0, 0);
        var apply = new DockPanel();
        Unparent(ApplyRateButton);
        StageButton(ApplyRateButton, "QcApplySupplierRate");
        // Keep the command docked on the right while the warning wraps beside it.
        DockPanel.SetDock(ApplyRateButton, Dock.Right);
        apply.Children.Add(ApplyRateButton);
        Unparent(SelectionWarning);
        SelectionWarning.TextWrapping = TextWrapping.Wrap;
        SelectionWarning.FontSize = 11;
        apply.Children.Add(SelectionWarning);
        Put(decision, apply, 1, 0);
        Put(comparison.Layout, decision, 2, 0);
    }

    /// <summary>
    /// Returns early until the install step has created both surfaces. From the matrix view,
    /// details is true: details show, the matrix collapses, and the details grid gets focus; the
    /// next call reverses this.
    /// </summary>
    private void ToggleComparisonDetails()
    {
        if (_comparisonDetailsSurface is null || _comparisonMatrixSurface is null) return;
        var details = _comparisonDetailsSurface.Visibility != Visibility.Visible;
        _comparisonDetailsSurface.Visibility = details ? Visibility.Visible : Visibility.Collapsed;
        _comparisonMatrixSurface.Visibility = details ? Visibility.Collapsed : Visibility.Visible;
        if (details) ComparisonGrid.Focus();
        else
        {
            // Close any uncommitted cell editor before the grid is collapsed.
            ComparisonGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            ComparisonGrid.CommitEdit(DataGridEditingUnit.Row, true);
            _comparisonMatrix.Focus();
        }
    }

    /// <summary>
    /// Coalesces requests: any number of calls before the dispatcher runs give a single rebuild at
    /// DataBind priority. The flag is cleared before building, so a request raised during the build
    /// queues another.
    /// </summary>
    private void QueueComparisonMatrix()
    {
        if (_matrixQueued) return;
        _matrixQueued = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.DataBind, () =>
        {
            _matrixQueued = false;
            BuildComparisonMatrix();
        });
    }

    private void BuildComparisonMatrix()
    {
        // Handlers are removed from the previously observed lines first, so dropped lines stop
        // notifying and repeated builds never subscribe a line twice.
        foreach (var line in _observedComparisonLines)
            line.PropertyChanged -= ComparisonPresentationChanged;
        _observedComparisonLines.Clear();
        foreach (var line in _comparison)
        {
            _observedComparisonLines.Add(line);
            line.PropertyChanged += ComparisonPresentationChanged;
        }
        // The selection is captured before the columns and rows are replaced, and is restored
        // below only if the line still exists.
        var selected = ComparisonGrid.SelectedItem as ComparisonLineView;
        _comparisonMatrix.Columns.Clear();
        _comparisonMatrix.Columns.Add(new DataGridTextColumn
        {
            Header = Lq("Item / Description", "البند / الوصف"),
            Binding = new Binding("Description"),
            Width = new DataGridLength(1.5, DataGridLengthUnitType.Star),
            MinWidth = 240,
            ElementStyle = QStyle("QcItemsCellText")
        });
        _comparisonMatrix.Columns.Add(new DataGridTextColumn
        {
            Header = Lq("Qty", "الكمية"),
            Binding = new Binding("Quantity") { StringFormat = "N2" },
            Width = 85,
            MinWidth = 85,
            ElementStyle = QStyle("QcItemsCellText")
        });
        // Each group is one supplier quotation, in first-seen order; its first line supplies the
        // header text.
        foreach (var supplier in _comparison.GroupBy(l => l.QuotationId))
        {
            var line = supplier.First();
            var cellFactory = new FrameworkElementFactory(typeof(Button));
            cellFactory.SetValue(FrameworkElement.StyleProperty, QStyle("QcMatrixCell"));
            cellFactory.SetValue(FrameworkElement.TagProperty, "QcKeepStyle");
            // Binds the cell to the row's Offers entry keyed by QuotationId in "N" format (32 hex
            // digits, no hyphens); the row dictionary below must use the same format or no cell
            // finds its offer.
            cellFactory.SetBinding(FrameworkElement.DataContextProperty, new Binding($"Offers[{supplier.Key:N}]"));
            // The background depends on both the cell's offer and ComparisonGrid.SelectedItem, so
            // a cell restyles when selection changes anywhere.
            MultiBinding cellBackground = new() { Converter = new QuotationMatrixSelectionConverter() };
            cellBackground.Bindings.Add(new Binding());
            cellBackground.Bindings.Add(new Binding("SelectedItem") { Source = ComparisonGrid });
            cellFactory.SetBinding(Control.BackgroundProperty, cellBackground);
            cellFactory.SetBinding(IsEnabledProperty, new Binding { Converter = new QuotationOfferExistsConverter() });
            var cell = new FrameworkElementFactory(typeof(StackPanel));
            var rate = new FrameworkElementFactory(typeof(TextBlock));
            rate.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            rate.SetValue(TextBlock.FontSizeProperty, 13.0);
            rate.SetBinding(TextBlock.TextProperty, new Binding("NormalizedRate")
            { StringFormat = Lq("Rate  {0:N2}", "السعر  {0:N2}") });
            cell.AppendChild(rate);
            var total = new FrameworkElementFactory(typeof(TextBlock));
            total.SetValue(TextBlock.FontSizeProperty, 11.0);
            total.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 3, 0, 0));
            total.SetBinding(TextBlock.TextProperty, new Binding("NormalizedTotal")
            { StringFormat = Lq("Total  {0:N2}", "الإجمالي  {0:N2}") });
            cell.AppendChild(total);
            cellFactory.AppendChild(cell);
            // Clicking an offer cell selects its line for the decision panel.
            cellFactory.AddHandler(Button.ClickEvent, new RoutedEventHandler((sender, _) =>
            {
                // Cells with no offer for that item have no ComparisonLineView context and ignore
                // clicks.
                if (sender is Button { DataContext: ComparisonLineView clicked })
                {
                    ComparisonGrid.SelectedItem = clicked;
                    // Called explicitly because assigning the already selected item raises no
                    // SelectionChanged.
                    UpdateComparisonSelection();
                }
            }));

            // If no matching quotation is in state, the reference shows as empty text in the
            // header and tooltip.
            var quotation = _viewModel.State.SupplierQuotations.FirstOrDefault(q => q.Id == line.QuotationId);
            StackPanel header = new()
            {
                Margin = new Thickness(5),
                ToolTip = $"{line.SupplierName}\n{quotation?.QuotationReference}\nR{line.QuotationRevision} · {line.Currency}"
            };
            // The three header lines are supplier, revision with currency, and reference; the
            // third, at index 2, is the one ResizeComparisonHeader hides.
            foreach (var lineText in new[] { line.SupplierName, $"R{line.QuotationRevision} · {line.Currency}",
                         quotation?.QuotationReference ?? "" })
                header.Children.Add(new TextBlock
                {
                    Text = lineText,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = System.Windows.Media.Brushes.White,
                    TextWrapping = TextWrapping.NoWrap,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = 170
                });
            _comparisonMatrix.Columns.Add(new DataGridTemplateColumn
            {
                Header = header,
                CellTemplate = new DataTemplate { VisualTree = cellFactory },
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                MinWidth = 185,
                IsReadOnly = true
            });
        }
        // Run after the supplier columns exist so their new headers pick up the current compact
        // state.
        ResizeComparisonHeader();
        // One row per RfqItemId, taking description and quantity from the item's first line.
        // Offers maps each quotation key to its first line for that item, so a duplicate line for
        // the same item and quotation is not shown.
        _comparisonMatrix.ItemsSource = _comparison.GroupBy(l => l.RfqItemId)
            .Select(g => new QuotationMatrixRow(g.First().ItemDescription, g.First().Quantity,
                g.GroupBy(l => l.QuotationId.ToString("N")).ToDictionary(x => x.Key, x => x.First())))
            .ToArray();
        // If the previous line is no longer in _comparison, nothing is reselected.
        if (selected is not null && _comparison.Contains(selected))
            ComparisonGrid.SelectedItem = selected;
        UpdateCommercialPresentation();
    }

    private void UpdateComparisonSelection()
    {
        // With a NormalizedRate of 1234.5, N2 formatting yields 1,234.50 under an English culture,
        // followed by the line's currency code.
        _comparisonSelection.Text = ComparisonGrid.SelectedItem is ComparisonLineView line
            ? Lq($"Selected: {line.SupplierName} · {line.NormalizedRate:N2} {line.Currency}",
                $"المحدد: {line.SupplierName} · {line.NormalizedRate:N2} {line.Currency}")
            : Lq("No supplier rate selected", "لم يتم اختيار سعر مورد");
    }

    /// <summary>
    /// When the pane is short, compact the supplier column headers and hide the quotation
    /// reference line; otherwise show the full headers.
    /// </summary>
    private void ResizeComparisonHeader()
    {
        // Compares the control's ActualHeight with 610: at 600 headers shrink from 64 to 44 with
        // no vertical margin; at 610 or more they stay full. Only StackPanel headers with more
        // than two children, the supplier columns, are touched; the Item and Qty headers are
        // skipped.
        var compact = ActualHeight < 610d;
        _comparisonMatrix.ColumnHeaderHeight = compact ? 44 : 64;
        foreach (var column in _comparisonMatrix.Columns)
            if (column.Header is StackPanel header && header.Children.Count > 2)
            {
                header.Margin = new Thickness(5, compact ? 0 : 5, 5, compact ? 0 : 5);
                header.Children[2].Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            }
    }

    private void ComparisonPresentationChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only NormalizedRate changes refresh the summary text; other property changes are ignored
        // here.
        if (e.PropertyName == nameof(ComparisonLineView.NormalizedRate))
            UpdateComparisonSelection();
    }

    private void ApplyCommercialPresentationLocalization()
    {
        // The converter receives Ar as a delegate, so each conversion uses the language current at
        // that moment.
        var label = new QuotationStatusTextConverter(() => Ar);
        // Show localized status labels in the status selectors.
        var stageFace = new FrameworkElementFactory(typeof(TextBlock));
        stageFace.SetBinding(TextBlock.TextProperty, new Binding { Converter = label });
        stageFace.SetValue(FrameworkElement.MarginProperty, new Thickness(4));
        var stageTemplate = new DataTemplate { VisualTree = stageFace };
        // OfType skips a filter that has not been created yet; both selectors share one template.
        foreach (var selector in new[] { _quotationFilter, QuotationStatusSelector }.OfType<ComboBox>())
        {
            selector.ItemTemplate = stageTemplate;
            BindLocalizedSelectionFace(selector);
        }
        var quotePill = new FrameworkElementFactory(typeof(Border));
        quotePill.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
        quotePill.SetValue(FrameworkElement.MarginProperty, new Thickness(7));
        quotePill.SetValue(Border.PaddingProperty, new Thickness(7, 4, 7, 4));
        quotePill.SetBinding(Border.BackgroundProperty, new Binding("Status") { Converter = new QuotationStatusBrushConverter() });
        var quoteLabel = new FrameworkElementFactory(typeof(TextBlock));
        quoteLabel.SetBinding(TextBlock.TextProperty, new Binding("Status") { Converter = label });
        quoteLabel.SetValue(TextBlock.FontSizeProperty, 11.0);
        quoteLabel.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        quoteLabel.SetValue(TextBlock.ForegroundProperty,
            ItemBrush("#233C50"));
        quotePill.AppendChild(quoteLabel);
        // Column 7 is restyled only when it is a template column; otherwise it is left as is.
        if (QuotationsGrid.Columns[7] is DataGridTemplateColumn statusColumn)
            statusColumn.CellTemplate = new DataTemplate { VisualTree = quotePill };
        (string English, string Arabic)[] columns =
        [
            ("Company", "الشركة"), ("VAT", "الضريبة"), ("Discount", "الخصم"),
            ("Payment terms", "شروط السداد"), ("Validity", "الصلاحية")
        ];
        // Renames from column 10 onward, stopping at the grid's column count or the five names,
        // whichever comes first: with 13 columns, 10 to 12 become Company, VAT and Discount.
        for (var i = 10; i < ComparisonGrid.Columns.Count && i - 10 < columns.Length; i++)
            ComparisonGrid.Columns[i].Header = Lq(columns[i - 10].English, columns[i - 10].Arabic);
        // Queues a rebuild so the matrix headers and cell formats are regenerated with the current
        // language.
        QueueComparisonMatrix();
    }
}
