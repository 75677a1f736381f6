/*
 * Opens the item cost analysis and cost factor popups, routes keyboard shortcuts and view-model
 * change events, and builds the worksheet's numeric columns. Both popups first commit any pending
 * edit in the BOQ grid and stay closed if that commit fails, so an invalid cell keeps focus
 * instead of being lost behind a form. The analysis popup moves the control's existing detail
 * surface, rail and rail actions into a new grid and detaches them again when it closes, which
 * lets them be reparented on the next open. _analysisPopup and _openingAnalysis together block a
 * second analysis popup while one is open or being built. Worksheet columns are recorded in
 * _worksheetColumns with a group number and relabelled whenever the view model raises a property
 * change.
 */
using System.Collections;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf;

public sealed partial class ComplexBreakdownWorkspaceControl : UserControl
{
    private static readonly DependencyProperty FormulaReferenceProperty = DependencyProperty.RegisterAttached(
        "FormulaReference",
        typeof(bool),
        typeof(ComplexBreakdownWorkspaceControl),
        new PropertyMetadata(false));

    /// <summary>
    /// Each entry pairs a rate property with the cost property it produces, English and Arabic
    /// labels, and English and Arabic notes on the base the rate applies to; the last argument is
    /// true for the first four entries (freight, site, overhead, margin) and false for the
    /// remaining seven.
    /// </summary>
    private static readonly Factor[] Factors =
    [
        new(nameof(BoqItem.TransportationRate), nameof(BoqItem.TransportationCost), "Freight %", "النقل %", "Applied to total material cost including material VAT", "على تكلفة المواد شاملة ضريبتها", true),
        new(nameof(BoqItem.HseQaQcBimRate), nameof(BoqItem.HseQaQcBimCost), "Site %", "الموقع %", "Applied to total direct cost", "على إجمالي التكلفة المباشرة", true),
        new(nameof(BoqItem.OverheadsRate), nameof(BoqItem.CorporateOverheadCost), "Overhead %", "عمومية %", "Applied to dry cost plus contingency", "على التكلفة الجافة مع الاحتياطي", true),
        new(nameof(BoqItem.TargetProfitMarginRate), nameof(BoqItem.TargetProfitAmount), "Margin %", "هامش %", "Margin on selling price, not markup", "هامش من سعر البيع", true),
        new(nameof(BoqItem.VatRate), nameof(BoqItem.VatCost), "VAT %", "ضريبة %", "Material and accessory supply inputs", "مدخلات توريد المواد والملحقات", false),
        new(nameof(BoqItem.StorageHandlingRate), nameof(BoqItem.StorageHandlingCost), "Storage %", "تخزين %", "Total material cost", "إجمالي تكلفة المواد", false),
        new(nameof(BoqItem.WastageRate), nameof(BoqItem.MaterialWastageCost), "Waste %", "هالك %", "Total material cost", "إجمالي تكلفة المواد", false),
        new(nameof(BoqItem.ToolsRate), nameof(BoqItem.ToolsAndEquipmentCost), "Tools %", "عدد %", "Total material cost", "إجمالي تكلفة المواد", false),
        new(nameof(BoqItem.PlantEquipmentRate), nameof(BoqItem.PlantEquipmentFactorCost), "Plant %", "معدات %", "Total material cost", "إجمالي تكلفة المواد", false),
        new(nameof(BoqItem.TestingRate), nameof(BoqItem.TestingAndCommissioningCost), "Testing %", "اختبار %", "Total direct cost; separate testing components cannot overlap", "التكلفة المباشرة؛ لا يتكرر مع مكون اختبار مستقل", false),
        new(nameof(BoqItem.RiskContingencyRate), nameof(BoqItem.RiskContingencyCost), "Risk %", "مخاطر %", "Dry cost", "التكلفة الجافة", false)
    ];

    public void OpenAnalysis()
    {
        // Returns without effect when no item is configured, a build is already in progress, a
        // popup is already open, or the control is not hosted in a window.
        if (_item is null || _openingAnalysis || _analysisPopup is not null
            || Window.GetWindow(this) is not { } owner)
        {
            return;
        }

        // The cell is committed before the row; if either commit fails validation, nothing opens
        // and the grid keeps the edit in progress.
        if (!_boq.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true)
            || !_boq.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true))
        {
            return;
        }

        // Guards against re-entry while the popup is built; the finally block resets it, so a
        // throw cannot leave it stuck.
        _openingAnalysis = true;
        try
        {
            // Disabling the horizontal scrollbar makes the detail surface lay out at the viewport
            // width instead of growing sideways.
            var scroll = new ScrollViewer
            {
                Content = _detailSurface,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            _analysisScroller = scroll;
            // A plain RowDefinition defaults to star height, so row 0 gives the scroller all
            // remaining space while rows 1 and 2 size to the rail and its actions.
            var content = new Grid();
            content.RowDefinitions.Add(new RowDefinition());
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            content.Children.Add(scroll);
            Grid.SetRow(_rail, 1);
            content.Children.Add(_rail);
            Grid.SetRow(_railActions, 2);
            content.Children.Add(_railActions);
            scroll.SizeChanged += (_, _) => Fit();

            _analysisPopup = new ModernWorkspacePopup(
                owner,
                L("Item Cost Analysis", "تحليل تكلفة البند"),
                $"{_item.TenderSequence} · {_families.FirstOrDefault(family => family.Items.Contains(_item))?.Title ?? _item.ItemType} · {_item.TenderSizeLabel}",
                content,
                _arabic,
                1210,
                840);
            // The popup refuses to close while an edit in the components grid cannot be committed,
            // in the same cell-then-row order as above.
            _analysisPopup.CanClose = () => _components.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true)
                && _components.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
            // Detaching the scroller content and grid children frees the shared elements for the
            // next popup, and clearing _analysisPopup lets the guard at the top pass again.
            _analysisPopup.Closed += () =>
            {
                scroll.Content = null;
                content.Children.Clear();
                _analysisScroller = null;
                _analysisPopup = null;
                _detailFull = false;
            };
            // The editors are cleared before the metadata, rail and scopes are rebuilt, then rows
            // are refreshed and the layout fitted once the content exists.
            _editors.Clear();
            BuildMetadata();
            BuildRail();
            BuildScopes();
            RefreshRows();
            Fit();
            _analysisPopup.Card.SizeChanged += (_, _) => Fit();
            _analysisPopup.PreviewKeyDown += (_, e) =>
            {
                // Escape is consumed only while the component edit surface is visible; otherwise
                // it continues to the popup.
                if (e.Key == Key.Escape && _editSurface.Visibility == Visibility.Visible)
                {
                    CloseComponentForm();
                    e.Handled = true;
                }
                // Modifiers must equal Control exactly, so Ctrl+Shift+Z does not match; a TextBox
                // source is excluded so it keeps its own text undo.
                if (Keyboard.Modifiers == ModifierKeys.Control
                    && e.Key is Key.Z or Key.Y
                    && e.OriginalSource is not TextBox)
                {
                    (e.Key == Key.Z ? _vm.UndoBreakdownEditCommand : _vm.RedoBreakdownEditCommand)
                        .Execute(null);
                    e.Handled = true;
                }
            };
        }
        catch (Exception ex)
        {
            // A failure closes any popup already created and reports the message through the view
            // model instead of propagating.
            _analysisPopup?.Close(commitEdit: true);
            _vm.ReportBreakdownInputIssue(ex.Message);
        }
        finally
        {
            _openingAnalysis = false;
        }
    }

    /// <summary>
    /// Returns the popup without showing it, or null when there is no owner window or a pending
    /// edit will not commit. While the analysis popup is open it becomes the owner, so the factors
    /// popup opens over it.
    /// </summary>
    public ModernWorkspacePopup? OpenFactors(bool itemOnly = false)
    {
        var owner = _analysisPopup is not null
            ? Window.GetWindow(_analysisPopup)
            : Window.GetWindow(this);
        if (owner is null)
        {
            return null;
        }
        if (!_boq.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true)
            || !_boq.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true))
        {
            return null;
        }
        if (_analysisPopup is not null
            && (!_components.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true)
                || !_components.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true)))
        {
            return null;
        }
        // With itemOnly set, the selection narrows to the current item and the discipline's
        // pricing scope switches to Selected; any discipline other than Mechanical uses the
        // electrical pricing model.
        if (itemOnly && _item is not null)
        {
            // Only change state after the previous form has committed.
            _vm.UpdateBreakdownSelection(_discipline, [_item]);
            (_discipline == MepDiscipline.Mechanical
                ? _vm.MechanicalPricing
                : _vm.ElectricalPricing
            ).ApplyScope = CostFactorApplyScope.Selected;
        }
        var factors = new CostFactorsWorkspaceControl(_vm, _discipline, _arabic);
        var popup = new ModernWorkspacePopup(
            owner,
            L("Cost Factors", "عوامل التكلفة"),
            L("Project allowances and commercial settings", "محمّلات المشروع وإعدادات التسعير"),
            factors,
            _arabic,
            970,
            780);
        // Applying closes without committing and queues a refresh of the workspace; cancelling
        // only closes.
        factors.Applied += () =>
        {
            popup.Close(commitEdit: false);
            QueueRefresh();
        };
        factors.Cancelled += () => popup.Close(commitEdit: false);
        return popup;
    }

    private void CollapseFamilies()
    {
        SetFamiliesExpanded(false);
    }

    private void ExpandFamilies()
    {
        SetFamiliesExpanded(true);
    }

    private void SaveProject()
    {
        _vm.SaveProjectCommand.Execute(null);
    }

    private void OnWorkspaceSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        Fit();
    }

    private void OnCurrentCellChanged(object? sender, EventArgs e)
    {
        // Only BoqItem rows reconfigure the control; a null item or other row objects, such as the
        // new-item placeholder, are ignored.
        if (_boq.CurrentCell.Item is BoqItem item)
        {
            Configure(item, _arabic);
        }
    }

    private void OnRefreshRequested(object? sender, EventArgs e)
    {
        QueueRefresh();
    }

    /// <summary>
    /// This handler and the two below all resynchronise the worksheet selection with the view
    /// model.
    /// </summary>
    private void OnSelectionPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        SyncWorksheetSelection();
    }

    private void OnPricingPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        SyncWorksheetSelection();
    }

    private void OnWorksheetPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        SyncWorksheetSelection();
    }

    private void OnFamiliesReset(object? sender, EventArgs e)
    {
        // Release runs before the families are rebuilt after a reset.
        Release();
        RefreshFamilies();
    }

    /// <summary>
    /// Caption defaults are "Location" and "Analysis"; the width properties below default to 0.
    /// </summary>
    public static readonly DependencyProperty WorksheetLocationCaptionProperty =
        DependencyProperty.Register(nameof(WorksheetLocationCaption), typeof(string),
            typeof(ComplexBreakdownWorkspaceControl),
            new PropertyMetadata("Location"));

    public static readonly DependencyProperty WorksheetAnalysisCaptionProperty =
        DependencyProperty.Register(nameof(WorksheetAnalysisCaption), typeof(string),
            typeof(ComplexBreakdownWorkspaceControl),
            new PropertyMetadata("Analysis"));

    public static readonly DependencyProperty WorksheetContentWidthProperty =
        DependencyProperty.Register(
            nameof(WorksheetContentWidth),
            typeof(double),
            typeof(ComplexBreakdownWorkspaceControl),
            new PropertyMetadata(0.0));

    public static readonly DependencyProperty WorksheetViewportWidthProperty =
        DependencyProperty.Register(
            nameof(WorksheetViewportWidth),
            typeof(double),
            typeof(ComplexBreakdownWorkspaceControl),
            new PropertyMetadata(0.0));

    private void OnWorkspacePreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape is marked handled only when HandleEscape reports it acted, so an unused Escape
        // keeps routing.
        if (e.Key == Key.Escape && e.OriginalSource is not TextBox && HandleEscape())
        {
            e.Handled = true;
        }
        if (Keyboard.Modifiers == ModifierKeys.Control
            && e.Key is Key.Z or Key.Y
            && e.OriginalSource is not TextBox)
        {
            (e.Key == Key.Z ? _vm.UndoBreakdownEditCommand : _vm.RedoBreakdownEditCommand).Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Adds a read-only or editable numeric column, or reuses the existing final rate column, then
    /// records it with its group number.
    /// </summary>
    private void AddWorksheetColumn(string en, string ar, string property, double width, int group, bool bold = false, bool readOnly = true)
    {
        var cellStyle = new Style(typeof(TextBlock));
        if (property == nameof(BoqItem.MaterialSupplyRate))
            cellStyle.Setters.Add(new Setter(ToolTipProperty, new Binding(nameof(BoqItem.SupplyScopeNote))));
        cellStyle.Setters.Add(new Setter(MarginProperty, new Thickness(5, 0, 5, 0)));
        cellStyle.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
        cellStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
        cellStyle.Setters.Add(new Setter(FlowDirectionProperty, FlowDirection.LeftToRight));
        cellStyle.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        if (bold) cellStyle.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
        BindingBase binding;
        // A property name starting with '$' is a computed contribution: "$otherDirect" combines
        // direct base cost with the four effective inputs, while any other '$' name combines the
        // six factor costs. The converter receives the name to choose its formula.
        if (property.StartsWith('$'))
        {
            var contribution = new MultiBinding
            {
                Converter = new WorksheetContributionConverter(property)
            };
            foreach (var path in property == "$otherDirect"
                ? new[]
                {
                    nameof(BoqItem.DirectBaseCost),
                    nameof(BoqItem.EffectiveMaterialSupplyRate),
                    nameof(BoqItem.EffectiveInstallationLabour),
                    nameof(BoqItem.EffectivePlantAndEquipment),
                    nameof(BoqItem.EffectiveAccessories)
                }
                : new[]
                {
                    nameof(BoqItem.TransportationCost),
                    nameof(BoqItem.StorageHandlingCost),
                    nameof(BoqItem.MaterialWastageCost),
                    nameof(BoqItem.ToolsAndEquipmentCost),
                    nameof(BoqItem.PlantEquipmentFactorCost),
                    nameof(BoqItem.TestingAndCommissioningCost)
                })
            {
                contribution.Bindings.Add(new Binding(path));
            }
            binding = contribution;
        }
        else
        {
            // Plain columns bind two-way only when editable and commit on lost focus. The margin
            // column uses "P1" (0.125 shows as 12.5%); all others use two decimals.
            binding = new Binding(property)
            {
                Mode = readOnly ? BindingMode.OneWay : BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
                StringFormat = property == nameof(BoqItem.TargetProfitMarginRate) ? "P1" : "N2",
                ValidatesOnExceptions = true
            };
        }
        // Only editable plain bindings get the non-negative rule; a MultiBinding contribution
        // never does.
        if (!readOnly && binding is Binding manualBinding)
            manualBinding.ValidationRules.Add(new NonNegativeDecimalValidationRule());

        DataGridBoundColumn column = new TenderNumericColumn
        {
            Header = L(en, ar),
            Binding = binding,
            SortMemberPath = property,
            Width = width,
            MinWidth = 52,
            IsReadOnly = readOnly,
            CanUserSort = false,
            ElementStyle = cellStyle,
            EditingElementStyle = TenderWorkspaceUi.Style("TenderCellEditor"),
            HeaderStyle = TenderWorkspaceUi.Style("WorksheetColumnHeader"),
            CellStyle = TenderWorkspaceUi.Style(bold ? "WorksheetTotalCell" : "WorksheetCell")
        };
        // The column is always a TenderNumericColumn here; the four raw input columns display
        // their effective values, and every other column has no display path.
        if (column is TenderNumericColumn numeric)
        {
            numeric.DisplayPath = property switch
            {
                nameof(BoqItem.MaterialSupplyRate) => nameof(BoqItem.EffectiveMaterialSupplyRate),
                nameof(BoqItem.InstallationLabour) => nameof(BoqItem.EffectiveInstallationLabour),
                nameof(BoqItem.PlantAndEquipment) => nameof(BoqItem.EffectivePlantAndEquipment),
                nameof(BoqItem.Accessories) => nameof(BoqItem.EffectiveAccessories),
                _ => null
            };
        }
        if (column is TenderNumericColumn percentageNumeric)
            percentageNumeric.IsPercentage = property == nameof(BoqItem.TargetProfitMarginRate);
        column.HeaderTemplate = CostColumnHeaderTemplate();
        // If a text column bound to the final unit rate already exists, its settings are
        // overwritten and it is reused instead of a second column being added.
        if (property == nameof(BoqItem.EditableFinalUnitRate)
            && _boq.Columns.OfType<DataGridTextColumn>()
                .FirstOrDefault(existing => existing.Binding is Binding { Path.Path: nameof(BoqItem.EditableFinalUnitRate) }) is { } primary)
        {
            primary.Header = column.Header;
            primary.Width = column.Width;
            primary.MinWidth = column.MinWidth;
            primary.ElementStyle = column.ElementStyle;
            primary.EditingElementStyle = column.EditingElementStyle;
            primary.HeaderStyle = column.HeaderStyle;
            primary.CellStyle = column.CellStyle;
            primary.Visibility = Visibility.Visible;
            column = primary;
            column.HeaderTemplate = CostColumnHeaderTemplate();
        }
        else
        {
            _boq.Columns.Add(column);
        }
        // The display index is the count before the add, so columns appear in the order this
        // method is called.
        column.DisplayIndex = _worksheetColumns.Count;
        _worksheetColumns.Add((column, group));

        void Localize() => column.Header = L(en, ar);

        Localize();
        _localizeControls.Add(Localize);
        // Each call adds another handler, so each column's header is recomputed on every
        // view-model property change.
        _vm.PropertyChanged += (_, _) => Localize();
    }

    /// <summary>
    /// Forces the width into the column's limits; with MinWidth 52, a requested width of 40 becomes
    /// 52. Math.Clamp throws if MinWidth exceeds MaxWidth.
    /// </summary>
    internal static double ClampColumnWidth(DataGridColumn column, double width)
        => Math.Clamp(width, column.MinWidth, column.MaxWidth);

    private sealed record StageOption(WorkStage Value, string Label)
    {
        /// <summary>
        /// Returning the label makes list controls display it without a template.
        /// </summary>
        public override string ToString() => Label;
    }

    private sealed class FamilyOrderComparer(IReadOnlyDictionary<Guid, int> positions)
        : IComparer
    {
        /// <summary>
        /// Items missing from the map sort last through int.MaxValue; with A at 0, B at 3 and C
        /// absent, the order is A, B, C. Any non-BoqItem pair compares as equal.
        /// </summary>
        public int Compare(object? x, object? y)
        {
            if (x is not BoqItem left || y is not BoqItem right) return 0;
            return positions.GetValueOrDefault(left.Id, int.MaxValue).CompareTo(
                positions.GetValueOrDefault(right.Id, int.MaxValue));
        }
    }

    internal static string ResolvePackageKey(TenderFamilyGroup group)
    {
        // The key comes from the first item's presentation; an empty group falls back to its
        // stored package id.
        var first = group.Items.FirstOrDefault();
        return first is null
            ? group.PresentationPackageId
            : BreakdownPackagePresentation.Resolve(first).Key;
    }

    /// <summary>
    /// Replaces every item, recursively through nested contexts, with the dictionary entry of the
    /// same Id; a missing Id throws KeyNotFoundException.
    /// </summary>
    internal static TenderFamilyGroup RebindFamily(TenderFamilyGroup group, IReadOnlyDictionary<Guid, BoqItem> items)
        => group with
        {
            Items = [.. group.Items.Select(item => items[item.Id])],
            Contexts = [.. group.Contexts.Select(child => RebindFamily(child, items))]
        };

    /// <summary>
    /// The third value counts distinct source files: an item with no occurrences contributes its
    /// own SourceFile, empty paths are dropped, and case is ignored. Occurrences "Plan.xlsx" and
    /// "plan.xlsx" plus an item with an empty SourceFile give 1.
    /// </summary>
    internal static QsPackageState CreatePackageState(
        string title,
        BoqItem[] members,
        bool main,
        bool nested) => new(
        title,
        members,
        members.SelectMany(item => item.SourceOccurrences.Count == 0
                ? new[] { item.SourceFile }
                : item.SourceOccurrences.Select(source => source.SourceFile))
            .Where(path => path.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count(),
        main,
        nested);
}
