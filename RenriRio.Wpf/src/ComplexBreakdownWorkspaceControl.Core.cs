using System.Collections.Specialized;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf;

// Members the workspace pieces call that stood in no piece; the closures of .Closures show several of them.
public sealed partial class ComplexBreakdownWorkspaceControl
{
    /// <summary>
    /// Bursts of register changes fold into one background family refresh; an item that left the
    /// register is no longer configured.
    /// </summary>
    private void OnRegisterChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (_familyRefreshQueued) return;
        _familyRefreshQueued = true;
        Dispatcher.BeginInvoke(() =>
        {
            _familyRefreshQueued = false;
            RefreshFamilies();
            SyncWorksheetSelection();
            var items = _discipline == MepDiscipline.Mechanical ? _vm.MechanicalItems : _vm.ElectricalItems;
            if (_item is not null && !items.Contains(_item)) Configure(null, _arabic);
        }, DispatcherPriority.Background);
    }

    /// <summary>The analysis body: item fields, direct summary, components, loadings, scope add-ons, with the component form over them.</summary>
    private void BuildAnalysisBody()
    {
        ConfigureComponentsGrid();
        var heading = new DockPanel { Margin = new Thickness(10, 8, 10, 4) };
        var assembly = LocalButton("Assembly drafts ▾", "مسودات المكونات ▾", ComponentMenu);
        DockPanel.SetDock(assembly, Dock.Right);
        heading.Children.Add(assembly);
        heading.Children.Add(_componentHeading);
        var parts = new UIElement[] { _metadata, _directSummary, heading, _components, _indirectSummary, _scope };
        for (var row = 0; row < parts.Length; row++)
        {
            _detail.RowDefinitions.Add(new RowDefinition { Height = parts[row] == _components ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            Grid.SetRow(parts[row], row);
            _detail.Children.Add(parts[row]);
        }
        Grid.SetRowSpan(_editSurface, parts.Length);
        _editSurface.Visibility = Visibility.Collapsed;
        _detail.Children.Add(_editSurface);
    }

    /// <summary>Item analysis and cost factors beside the family controls of the toolbar.</summary>
    private void AddEngineeringActions(Panel backbone)
    {
        backbone.Children.Add(LocalButton("Item analysis", "تحليل البند", OpenAnalysis));
        backbone.Children.Add(LocalButton("Cost factors", "عوامل التكلفة", () => OpenFactors()));
    }

    /// <summary>
    /// The item's working fields: size (an engineering size override when it parses as a size,
    /// otherwise the working variant label), quantity, unit, location and work stage.
    /// </summary>
    private void BuildMetadata()
    {
        _metadata.Children.Clear();
        _refreshMetadata = null;
        if (_item is not { } item) return;
        var fields = new Grid { Margin = new Thickness(10, 8, 10, 4) };
        void AddField(int column, string label, FrameworkElement editor)
        {
            fields.ColumnDefinitions.Add(new ColumnDefinition());
            var panel = new StackPanel { Margin = new Thickness(0, 0, 6, 0) };
            panel.Children.Add(EngineeringWorkspaceUi.Text(label, 9.5, false, "#667E99"));
            panel.Children.Add(editor);
            Grid.SetColumn(panel, column);
            fields.Children.Add(panel);
        }
        AddField(0, L("Size / variant", "المقاس / النوع"), Editor(L("Size / variant", "المقاس / النوع"), () => item.TenderSizeLabel, async value =>
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException(L("Enter a size or variant.", "أدخل المقاس أو النوع."));
            if (EngineeringSizeNormalizer.Parse(value).Count > 0)
                await _vm.ApplyEngineeringOverrideAsync(item, EngineeringOverrideField.Size, value, "Engineer edited the selected variant size", false);
            else
                _vm.ApplyTenderValues([new TenderValueEdit(item, "WorkingVariant", value, null)], "Edit working variant label");
            RefreshFamilies();
        }));
        AddField(1, L("Quantity", "الكمية"), Bound(nameof(BoqItem.Quantity), 12, true, "0.############################"));
        AddField(2, L("Unit", "الوحدة"), Editor(L("Unit", "الوحدة"), () => item.Unit,
            value => _vm.ApplyEngineeringOverrideAsync(item, EngineeringOverrideField.Unit, value, "Engineer unit correction", false)));
        AddField(3, L("Location", "الموقع"), Bound(nameof(BoqItem.Location), 11));
        var stages = new ComboBox { Style = TenderWorkspaceUi.Style("TenderComboBox"), SelectedValuePath = nameof(StageOption.Value),
            ItemsSource = Enum.GetValues<WorkStage>().Select(value => new StageOption(value, _arabic ? WorkStageDisplayNames.Arabic(value) : WorkStageDisplayNames.English(value))).ToArray() };
        void SyncStage()
        {
            // The selection is not overwritten while the user is in the combo or has it open.
            if (!stages.IsKeyboardFocusWithin && !stages.IsDropDownOpen) stages.SelectedValue = item.WorkStage;
        }
        SyncStage();
        stages.SelectionChanged += (_, _) =>
        {
            if (stages.SelectedValue is WorkStage stage && stage != item.WorkStage)
                _ = Run(() => _vm.ApplyEngineeringOverrideAsync(item, EngineeringOverrideField.WorkStage, stage.ToString(), "Engineer set the work stage", false));
        };
        AddField(4, L("Work stage", "مرحلة العمل"), stages);
        var sources = TenderWorkspaceUi.Button(L("Sources", "المصادر"), () => SourcesRequested?.Invoke(item, false));
        sources.VerticalAlignment = VerticalAlignment.Bottom;
        AddField(5, "", sources);
        _metadata.Children.Add(fields);
        _refreshMetadata = SyncStage;
    }

    private void AddSummary(Panel panel, string en, string ar, string property, bool bold)
    {
        var cell = new StackPanel { Margin = new Thickness(8, 4, 8, 4) };
        cell.Children.Add(EngineeringWorkspaceUi.Text(L(en, ar), 9.5, false, "#5A7393"));
        cell.Children.Add(Bound(property, bold ? 13 : 12, bold, "N2"));
        panel.Children.Add(cell);
    }

    private static Border GradientHeading(string text, string from, string to) => new()
    {
        Child = EngineeringWorkspaceUi.Text(text, 10.5, true, "#FFFFFF"),
        Background = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(from), (Color)ColorConverter.ConvertFromString(to), 0),
        Padding = new Thickness(10, 5, 10, 5)
    };

    /// <summary>
    /// An item value as its editor shows it: percentages (the factor rates and the margin) as whole
    /// percents, which ValueEditor divides by 100 again, other values with two decimals.
    /// </summary>
    private static string BoqMetricText(BoqItem item, string property)
    {
        var value = (decimal)typeof(BoqItem).GetProperty(property)!.GetValue(item)!;
        var percent = property == nameof(BoqItem.TargetProfitMarginRate) || Factors.Any(factor => factor.Property == property);
        return percent ? (value * 100m).ToString("0.####", CultureInfo.CurrentCulture) : value.ToString("0.00", CultureInfo.CurrentCulture);
    }

    /// <summary>A shared family title or description: Enter or leaving the box applies it to every item of the family; Escape restores it.</summary>
    private void WireFamilyEdit(TextBox box, TenderFamilyGroup family, string property, string original)
    {
        void Commit()
        {
            if (box.Text == original) return;
            original = box.Text;
            _ = Run(() => { _vm.ApplyTenderFamily(family, property, box.Text); return Task.CompletedTask; });
        }
        box.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { box.Text = original; e.Handled = true; }
            else if (e.Key == Key.Enter && !box.AcceptsReturn) { Commit(); e.Handled = true; }
        };
        box.LostKeyboardFocus += (_, _) => Commit();
    }

    /// <summary>
    /// Registers the item columns (display positions 0-3) as group 0 and adds the cost columns:
    /// direct inputs (group 1), loadings (group 2) and the selling rate (group 3), each group under one band.
    /// </summary>
    private void AddCostColumns()
    {
        foreach (var column in _boq.Columns.Where(column => column.DisplayIndex < 4 && column.Visibility == Visibility.Visible).OrderBy(column => column.DisplayIndex).ToArray())
            _worksheetColumns.Add((column, 0));
        AddWorksheetColumn("Material", "المواد", nameof(BoqItem.MaterialSupplyRate), 78, 1, readOnly: false);
        AddWorksheetColumn("Labour", "العمالة", nameof(BoqItem.InstallationLabour), 74, 1, readOnly: false);
        AddWorksheetColumn("Equipment", "المعدات", nameof(BoqItem.PlantAndEquipment), 74, 1, readOnly: false);
        AddWorksheetColumn("Accessories", "الملحقات", nameof(BoqItem.Accessories), 74, 1, readOnly: false);
        AddWorksheetColumn("Other direct", "مباشر آخر", "$otherDirect", 74, 1);
        AddWorksheetColumn("Direct", "مباشر", nameof(BoqItem.DirectBaseCost), 80, 1, bold: true);
        AddWorksheetColumn("Factors", "العوامل", "$factors", 74, 2);
        AddWorksheetColumn("Indirect", "غير مباشر", nameof(BoqItem.TotalIndirectCost), 78, 2);
        AddWorksheetColumn("Cost before profit", "التكلفة قبل الربح", nameof(BoqItem.CostBeforeProfit), 86, 2, bold: true);
        AddWorksheetColumn("Margin %", "هامش %", nameof(BoqItem.TargetProfitMarginRate), 62, 3, readOnly: false);
        AddWorksheetColumn("Unit rate", "سعر الوحدة", nameof(BoqItem.EditableFinalUnitRate), 86, 3, bold: true, readOnly: false);
        AddWorksheetColumn("Amount", "الإجمالي", nameof(BoqItem.FinalAmount), 96, 3, bold: true);
        foreach (var (column, _) in _worksheetColumns) _worksheetFitWidths[column] = column.Width.IsAbsolute ? column.Width.Value : column.ActualWidth;
        foreach (var (group, en, ar, color) in new[] { (0, "BOQ ITEM", "بند المقايسة", "#183E64"), (1, "DIRECT COST", "التكلفة المباشرة", "#0B55F5"),
            (2, "INDIRECT COST", "التكلفة غير المباشرة", "#087DF2"), (3, "SELLING RATE", "سعر البيع", "#0A7A55") })
        {
            var caption = EngineeringWorkspaceUi.Text(L(en, ar), 10.5, true, "#FFFFFF");
            caption.HorizontalAlignment = HorizontalAlignment.Center;
            caption.VerticalAlignment = VerticalAlignment.Center;
            _localizeControls.Add(() => caption.Text = L(en, ar));
            var band = new Border { Child = caption, Background = EngineeringWorkspaceUi.Brush(color), CornerRadius = new CornerRadius(5, 5, 0, 0), Height = 34, Margin = new Thickness(0, 5, 0, 0) };
            _costBands.Add((band, group));
            _bands.Children.Add(band);
        }
        _boq.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) => QueueBands()));
        _boq.SizeChanged += (_, _) => QueueBands();
        _boq.ColumnReordered += (_, _) => QueueBands();
    }

    /// <summary>The cost column header: the caption wrapped and centred.</summary>
    private static DataTemplate CostColumnHeaderTemplate()
    {
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding());
        text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        text.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
        return new DataTemplate { VisualTree = text };
    }

    private void QueueBands()
    {
        if (_bandsQueued) return;
        _bandsQueued = true;
        Dispatcher.BeginInvoke(UpdateBands, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Places each band over the visible headers of its column group; a header inside the frozen
    /// area is left out (group 0 excepted), and a group with no visible header hides its band.
    /// </summary>
    private void UpdateBands()
    {
        _bandsQueued = false;
        var frozenWidth = _boq.Columns.Where(column => column.DisplayIndex < _boq.FrozenColumnCount && column.Visibility == Visibility.Visible).Sum(column => column.ActualWidth);
        var rtl = _boq.FlowDirection == FlowDirection.RightToLeft;
        var headers = Descendants<DataGridColumnHeader>(_boq).Where(header => header.Column is not null && header.IsVisible).ToArray();
        foreach (var (band, group) in _costBands)
        {
            var edges = headers.Where(header => _worksheetColumns.Any(entry => entry.Column == header.Column && entry.Group == group))
                .Select(header => (Left: header.TranslatePoint(new Point(0, 0), _bands).X, Right: header.TranslatePoint(new Point(header.ActualWidth, 0), _bands).X))
                .Select(edge => (Min: Math.Min(edge.Left, edge.Right), Max: Math.Max(edge.Left, edge.Right)))
                .Where(edge => group == 0 || edge.Max > (rtl ? 0 : frozenWidth) + .5 && edge.Min < (rtl ? _bands.ActualWidth - frozenWidth : _bands.ActualWidth) - .5)
                .ToArray();
            band.Visibility = edges.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            if (edges.Length == 0) continue;
            Canvas.SetLeft(band, edges.Min(edge => edge.Min) + 1);
            band.Width = Math.Max(0, edges.Max(edge => edge.Max) - edges.Min(edge => edge.Min) - 2);
        }
    }

    /// <summary>Gives every worksheet column its fit width: 36 for the selection column, 158 for the actions, the stored width for text columns.</summary>
    private void FitWorksheetColumns()
    {
        foreach (var (column, _) in _worksheetColumns)
            column.Width = ClampColumnWidth(column, column is DataGridTemplateColumn
                ? (column.SortMemberPath == "$selection" ? 36 : 158)
                : _worksheetFitWidths.GetValueOrDefault(column, 60));
        FitTextToWorksheetBreakdownColumns();
    }

    /// <summary>The item title column takes the width the other visible worksheet columns leave in the viewport.</summary>
    private void FitTextToWorksheetBreakdownColumns()
    {
        var title = _worksheetColumns.Select(entry => entry.Column).OfType<DataGridTextColumn>()
            .FirstOrDefault(column => column.Binding is Binding { Path.Path: nameof(BoqItem.TenderVariant) });
        if (title is null || _boq.ActualWidth <= 0) return;
        var others = _worksheetColumns.Where(entry => entry.Column != title && entry.Column.Visibility == Visibility.Visible).Sum(entry => entry.Column.ActualWidth);
        title.Width = ClampColumnWidth(title, Math.Max(title.MinWidth, _boq.ActualWidth - others - 24));
        QueueBands();
    }

    /// <summary>Worksheet columns are not user-sortable (rows follow the family order); their headers show no sort arrow.</summary>
    private void RefreshWorksheetSortState()
    {
        foreach (var (column, _) in _worksheetColumns)
        {
            column.CanUserSort = false;
            column.SortDirection = null;
        }
    }
}
