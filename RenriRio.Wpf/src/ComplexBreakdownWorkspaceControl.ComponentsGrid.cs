/*
 * Sets up and drives the components grid of the complex breakdown workspace: its columns, its
 * editing rules, how edits are committed, its context menu, and how rows are rebuilt from the
 * current BOQ item. RefreshRows fills the shared _rows collection in one of two modes. In the
 * included mode it lists the base-rate inputs that the allocation does not replace, followed by
 * the included engineering components. In the draft mode it lists the other components. Cell edits
 * are committed in a deferred dispatcher callback that writes a tender value or a changed
 * component through _vm and then queues a refresh. Every localized header also registers a lambda
 * in _localizeControls that reassigns it through L.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf;

public sealed partial class ComplexBreakdownWorkspaceControl : UserControl
{
    /// <summary>
    /// Columns, handlers and menu entries are appended to the grid's existing collections rather
    /// than replacing them.
    /// </summary>
    private void ConfigureComponentsGrid()
    {
        _components.AutoGenerateColumns = false;
        _components.CanUserAddRows = false;
        _components.CanUserDeleteRows = false;
        // The grid binds to the same _rows instance that RefreshRows clears and refills, so the
        // grid follows each rebuild without being rebound.
        _components.ItemsSource = _rows;
        _components.RowHeight = 30;
        _components.ColumnHeaderHeight = 29;
        _components.FontSize = 11;
        _components.EnableRowVirtualization = true;
        _components.EnableColumnVirtualization = true;
        _components.HeadersVisibility = DataGridHeadersVisibility.Column;
        _components.SelectionUnit = DataGridSelectionUnit.FullRow;
        _components.SelectionMode = DataGridSelectionMode.Single;
        _components.BorderThickness = new Thickness(0);
        _components.Background = Brushes.White;
        _components.GridLinesVisibility = DataGridGridLinesVisibility.Vertical;
        _components.HorizontalGridLinesBrush = EngineeringWorkspaceUi.Brush("#E2EAF4");
        _components.RowStyle = TenderWorkspaceUi.Style("TenderGridRow");
        _components.CellStyle = TenderWorkspaceUi.Style("TenderGridCell");
        _components.ColumnHeaderStyle = TenderWorkspaceUi.Style("TenderGridHeader");
        VirtualizingPanel.SetIsVirtualizing(_components, true);
        // Recycling reuses cell containers while scrolling, so anything a cell shows must come
        // from its binding rather than be stored on the cell.
        VirtualizingPanel.SetVirtualizationMode(_components, VirtualizationMode.Recycling);
        (string Path, string English, string Arabic, double Width, bool ReadOnly)[] columns =
        [
            (nameof(ComplexComponentRow.Number), "#", "#", 36, true),
            (nameof(ComplexComponentRow.Category), "Category", "الفئة", 96, true),
            (nameof(ComplexComponentRow.Name), "Component", "المكون", -1, false),
            (nameof(ComplexComponentRow.Quantity), "Qty / basis", "كمية / أساس", 92, false),
            (nameof(ComplexComponentRow.Unit), "Unit", "الوحدة", 43, false),
            (nameof(ComplexComponentRow.Rate), "Rate", "السعر", 125, false),
            (nameof(ComplexComponentRow.Amount), "Cost / BOQ unit", "تكلفة / وحدة", 140, true),
            (nameof(ComplexComponentRow.Basis), "Basis", "الأساس", 65, true)
        ];
        // A width of -1 marks the star-sized column, which is the Component name here. It takes
        // the remaining space with a 105-pixel minimum, while the other columns get fixed widths
        // with a 25-pixel minimum.
        foreach (var (path, en, ar, width, readOnly) in columns)
        {
            // Quantity and Rate use a format that drops trailing zeros, so 12.50 is shown as 12.5.
            // Amount is centered but left unformatted.
            bool numeric = path is nameof(ComplexComponentRow.Quantity) or nameof(ComplexComponentRow.Rate);
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(MarginProperty, new Thickness(5, 0, 4, 0)));
            style.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
            style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
            if (numeric || path == nameof(ComplexComponentRow.Amount))
                style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
            // Read-only columns bind one-way. Editable ones bind two-way and push on every
            // keystroke, and a failed conversion marks the TextBox invalid, which CellEditEnding
            // checks.
            _components.Columns.Add(new DataGridTextColumn
            {
                Header = L(en, ar), SortMemberPath = path, CanUserSort = false, IsReadOnly = readOnly,
                Width = width < 0 ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(width),
                MinWidth = width < 0 ? 105 : 25,
                Binding = new Binding(path)
                {
                    Mode = readOnly ? BindingMode.OneWay : BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                    StringFormat = numeric ? "0.############################" : null,
                    ValidatesOnExceptions = true
                },
                ElementStyle = style,
                EditingElementStyle = TenderWorkspaceUi.Style("ComplexCellEditor"),
                CellStyle = TenderWorkspaceUi.Style("TenderGridCell"),
                HeaderStyle = TenderWorkspaceUi.Style("TenderGridHeader")
            });
            // Capturing the column just added lets each localize lambda relabel its own column.
            var added = _components.Columns[^1];
            _localizeControls.Add(() => added.Header = L(en, ar));
        }
        // Rows built from a base BOQ property allow only the Rate column to be edited. Component
        // rows whose quantity comes from the analysis keep their Quantity cell locked.
        _components.BeginningEdit += (_, e) =>
        {
            if (e.Row.Item is ComplexComponentRow row
                && ((row.BaseProperty is not null && e.Column.SortMemberPath != nameof(ComplexComponentRow.Rate))
                    || row.Component?.UsesAnalysisQuantity == true && e.Column.SortMemberPath == nameof(ComplexComponentRow.Quantity)))
                e.Cancel = true;
        };
        // Makes a single click start editing: the walk goes up the visual tree from the clicked
        // element to the enclosing DataGridCell. Editing begins only when that cell is editable
        // and not already editing.
        _components.PreviewMouseLeftButtonDown += (_, e) =>
        {
            DependencyObject? source = e.OriginalSource as DependencyObject;
            while (source is not null && source is not DataGridCell)
                source = VisualTreeHelper.GetParent(source);
            if (source is DataGridCell { IsReadOnly: false, IsEditing: false } cell)
            {
                _components.CurrentCell = new DataGridCellInfo(cell.DataContext, cell.Column);
                cell.Focus();
                _components.BeginEdit();
            }
        };
        // Nothing is committed when the row is not a component row or no item is loaded. A
        // cancelled edit puts the row back through Restore.
        _components.CellEditEnding += (_, e) =>
        {
            if (e.Row.Item is not ComplexComponentRow row || _item is not { } target) return;
            if (e.EditAction == DataGridEditAction.Cancel) { row.Restore(); return; }
            if (e.EditingElement is TextBox editing)
            {
                // The binding is pushed explicitly so any conversion error shows up before the
                // check below. An invalid value cancels the end of the edit and leaves the editor
                // open.
                editing.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                if (Validation.GetHasError(editing)) { e.Cancel = true; return; }
            }
            // The write is deferred to DataBind priority, so it runs after the grid has finished
            // ending the edit, not inside the event.
            Dispatcher.BeginInvoke(async () =>
            {
                // _applying stays true for the whole write and is reset in finally, even when the
                // write throws.
                _applying = true;
                try
                {
                    // Commit precisely the changed cell. A direct input edits its
                    // governing project rate; an owned component edits that source.
                    if (row.BaseProperty is { } baseProperty)
                    {
                        // Only the rate is sent for a direct input, as a single TenderValueEdit
                        // against the row's base property.
                        _vm.ApplyTenderValues(new[] { new TenderValueEdit(target, baseProperty,
                            row.Rate, null) }, "Edit saved direct input");
                    }
                    else if (row.Component is { } component)
                    {
                        // A component that uses the analysis quantity keeps its own FixedQuantity,
                        // because its grid value was never editable. The engineer and approval
                        // time are stamped on every commit.
                        var changed = component with
                        {
                            Name = row.Name, FixedQuantity = component.UsesAnalysisQuantity ? component.FixedQuantity : row.Quantity,
                            Unit = row.Unit, UnitRate = row.Rate,
                            Engineer = Environment.UserName, ApprovedAtUtc = DateTimeOffset.UtcNow
                        };
                        // The view model is called only when the name, quantity, unit or rate
                        // differ. A commit that changes only the stamp still reaches row.Accept
                        // but writes nothing.
                        if (changed.Name != component.Name || changed.FixedQuantity != component.FixedQuantity
                            || changed.Unit != component.Unit || changed.UnitRate != component.UnitRate)
                            await _vm.ApplyEngineeringAnalysisAsync(target, item =>
                                EngineeringPriceAnalysisService.AddComponent(item, changed), "Inline component edit");
                        row.Accept(changed);
                    }
                    _message.Visibility = Visibility.Collapsed;
                    _renderedAnalysis = target.EngineeringAnalysis;
                }
                catch (Exception ex) { row.Restore(); ShowError(ex); }
                finally { _applying = false; QueueRefresh(); }
            }, System.Windows.Threading.DispatcherPriority.DataBind);
        };
        // Each entry acts on the row of the grid's current cell at click time, not on the row
        // under the mouse. It also registers a relabel lambda like the column headers do.
        void Entry(string x, string ar, Action<ComplexComponentRow> action)
        {
            MenuItem item = new();
            item.Header = L(x, ar);
            var entry = item;
            _localizeControls.Add(() => entry.Header = L(x, ar));
            entry.Click += (_, _) =>
            {
                if (_components.CurrentCell.Item is ComplexComponentRow row)
                    action(row);
            };
            _components.ContextMenu!.Items.Add(entry);
        }
        // The menu must be assigned before the first Entry call, because Entry adds to ContextMenu
        // with a null-forgiving access.
        _components.ContextMenu = new ActionContextMenu();
        Entry("Quantity basis / category / source", "أساس الكمية / الفئة / المصدر",
            row => { if (row.Component is null) return; OpenComponentForm(row.Component, null); });
        Entry("Move up", "تحريك لأعلى", row => MoveComponent(row, -1));
        Entry("Move down", "تحريك لأسفل", row => MoveComponent(row, 1));
        Entry("Duplicate as draft", "نسخ كمسودة", row =>
        {
            if (row.Component is not { } c || _item is not { } target) return;
            Run(() => DuplicateComponentAsync(c));
        });
        Entry("Remove component", "إزالة المكون", row =>
        {
            if (row.Component is not { } c || _item is not { } target) return;
            Run(() => RemoveComponentAsync(c));
        });
    }

    /// <summary>
    /// True while any realized cell in the components grid is in edit mode.
    /// </summary>
    private bool IsComponentEditing() => Descendants<DataGridCell>(_components)
        .Any(cell => cell.IsEditing);

    /// <summary>
    /// Clears the rows, records the analysis being rendered, and sets the heading for the current
    /// mode before anything else. With no item loaded the grid is left empty.
    /// </summary>
    private void RefreshRows()
    {
        _rows.Clear();
        _renderedAnalysis = _item?.EngineeringAnalysis;
        _componentHeading.Text = _showDrafts
            ? L("Assembly drafts · excluded", "مسودات المكونات · غير مشمولة")
            : L("DIRECT COST — INCLUDED RESOURCES", "التكلفة المباشرة — المكونات المعتمدة");
        if (_item is null) return;
        // The allocation reports which base rates the analysis replaces. Replaced inputs are not
        // listed, and civil works, excavation and backfill are passed as never replaced.
        var allocation = EngineeringPriceAnalysisService.Allocate(_item, null);
        if (!_showDrafts)
            foreach (var (property, english, arabic, rate, replaced) in new[]
            {
                (nameof(BoqItem.MaterialSupplyRate), "Base material input", "مدخل المواد الأساسي",
                 _item.MaterialSupplyRate, allocation.ReplaceMaterial),
                (nameof(BoqItem.Accessories), "Base accessories", "الملحقات الأساسية",
                 _item.Accessories, allocation.ReplaceAccessories),
                (nameof(BoqItem.InstallationLabour), "Base labour input", "مدخل العمالة الأساسي",
                 _item.InstallationLabour, allocation.ReplaceLabour),
                (nameof(BoqItem.PlantAndEquipment), "Base equipment", "المعدات الأساسية",
                 _item.PlantAndEquipment, allocation.ReplacePlant),
                (nameof(BoqItem.CivilWorks), "Civil works", "أعمال مدنية", _item.CivilWorks, false),
                (nameof(BoqItem.Excavation), "Excavation", "الحفر", _item.Excavation, false),
                (nameof(BoqItem.Backfilling), "Backfill", "الردم", _item.Backfilling, false)
            })
                if (!replaced)
                    _rows.Add(new ComplexComponentRow(_item, L(english, arabic), property,
                        rate, _arabic));
        foreach (var component in _item.EngineeringAnalysis?.Components
            ?? Array.Empty<EngineeringCostComponent>())
        {
            // A component counts as included when it is Additional, or when it is IncludedInBoq
            // and replaces the base rate. Draft mode shows exactly the components that fail this
            // test.
            bool included = component.Participation == EngineeringCostParticipation.Additional
                || component.Participation == EngineeringCostParticipation.IncludedInBoq && component.ReplacesBaseRate;
            if (_showDrafts ? !included : included) _rows.Add(new ComplexComponentRow(_item, component, _arabic));
        }
        // Numbers are two-digit and run across both base inputs and components: row 1 becomes
        // "01", row 12 becomes "12", and row 100 becomes "100".
        for (int i = 0; i < _rows.Count; i++) _rows[i].Number = (i + 1).ToString("D2");
    }

    /// <summary>
    /// Builds the reordered id list locally. For example, moving C up in [A, B, C] gives from = 2
    /// and to = 1, so C is removed and reinserted as [A, C, B].
    /// </summary>
    private void MoveComponent(ComplexComponentRow row, int delta)
    {
        if (row.Component is not { } component || _item is not { } item
            || item.EngineeringAnalysis is not { } analysis) return;
        var ids = analysis.Components.Select(value => value.Id).ToList();
        int from = ids.IndexOf(component.Id);
        int to = Math.Clamp(from + delta, 0, ids.Count - 1);
        // Clamping turns a move past either end into from == to, so nothing is sent.
        if (from == to) return;
        ids.RemoveAt(from);
        ids.Insert(to, component.Id);
        // The full reordered id list is passed, together with the current Windows user name.
        Run(() => _vm.ApplyEngineeringAnalysisAsync(item, target => EngineeringPriceAnalysisService.ReorderComponents(target, ids, Environment.UserName), "Reorder components"));
    }

    /// <summary>
    /// Builds a fresh popup on each call and opens it right away, taking the control's flow
    /// direction.
    /// </summary>
    private void ComponentMenu()
    {
        ActionContextMenu menu = new();
        menu.FlowDirection = FlowDirection;
        MenuItem draft = new();
        draft.Header = _showDrafts ? L("Show included components", "عرض المكونات المعتمدة")
            : L("Edit assembly drafts", "تحرير مسودات المكونات");
        // Switching modes only rebuilds the rows; the analysis is left as it is.
        draft.Click += (_, _) => { _showDrafts = !_showDrafts; RefreshRows(); };
        menu.Items.Add(draft);
        // Outlines for the current discipline are offered, along with outlines marked Unknown.
        foreach (var outline in ComplexAssemblyOutlines.All.Where(value =>
            value.Discipline == _discipline || value.Discipline == MepDiscipline.Unknown))
        {
            MenuItem item = new();
            item.Header = L("Draft outline: ", "مسودة مكونات: ") + L(outline.En, outline.Ar);
            item.Click += (_, _) =>
            {
                if (_item is null) return;
                Run(() => _vm.ApplyEngineeringAnalysisAsync(_item, analysis =>
                {
                    // An outline is applied only to an analysis that has no components yet;
                    // otherwise the callback returns without adding anything.
                    if (analysis.EngineeringAnalysis?.Components.Count > 0) return;
                    foreach (var draft in outline.Draft) EngineeringPriceAnalysisService.AddComponent(analysis, draft);
                }, "Apply assembly outline draft"));
            };
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// These read-only accessors expose the loaded item, the grid, the family groups and the
    /// full-screen state to the hosting code.
    /// </summary>
    public BoqItem? Item => _item;
    public DataGrid ComponentsGrid => _components;
    public IReadOnlyList<TenderFamilyGroup> Families => _families;
    public bool IsDetailFullScreen => _detailFull;
    public event Action<BoqItem, bool>? SourcesRequested;
    public event Action<BoqItem>? EngineeringFieldsRequested;
    public event Action<MepDiscipline>? DisciplineRequested;
    public event Action? FamilyChanged;
}
