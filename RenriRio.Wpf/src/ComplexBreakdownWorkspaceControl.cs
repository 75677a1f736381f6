/*
 * Rebuilds the filtered worksheet view over `qsStore` and builds the visual row for each worksheet
 * entry according to its `QsViewportKind`. `ApplyQsFilterAsync` gathers discipline-specific
 * filters, folded package keys and hidden source items, then replaces the grid's `ItemsSource`
 * with a fresh `QsWorksheetView`. The fold, select and expand controls built by `BuildQsFamilyRow`
 * change shared state (`collapsedMainPackages`, `qsCollapsed`, `selectedEmptyFamilies`, item
 * flags). They then call `QueueQsFilter` so the view is filtered again. `RefreshRateMode` only
 * forwards to an optional callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RenriRio.Wpf.ViewModels;
using RenriRio.Infrastructure.Persistence;
using RenriRio.Core.Domain; using RenriRio.Core.UseCases;namespace RenriRio.Wpf;
public sealed partial class ComplexBreakdownWorkspaceControl : UserControl
{
    private async Task ApplyQsFilterAsync(CancellationToken token)
    {
        if (qsStore is null) return;
        var filters = _vm.CurrentBreakdownFilters(_discipline);
        var filter = new QsWorksheetFilter(
            _discipline == MepDiscipline.Mechanical ? _vm.MechanicalSearchText : _vm.ElectricalSearchText,
            filters.System, filters.Location, filters.BuildingType, filters.Unit, filters.RfqStatus,
            (int?)(_discipline == MepDiscipline.Mechanical ? _vm.MechanicalWorkStageFilter : _vm.ElectricalWorkStageFilter),
            _vm.TenderPricingFilter(_discipline));
        // Pending cell and row edits are committed before the view is replaced; if either commit
        // fails, the method returns and the current view stays in place.
        if (!_boq.CommitEdit(DataGridEditingUnit.Cell, true) || !_boq.CommitEdit(DataGridEditingUnit.Row, true)) return;
        // A non-main package counts as folded when any item is collapsed or no item is included in
        // export; because `All` is true on an empty list, a non-main package with no items is also
        // folded.
        var folded = qsPackages.Where(p => !p.Value.Main && (p.Value.Items.Any(i => i.ScopePackageCollapsed) || p.Value.Items.All(i => !i.ScopePackageIncludedInExport))).Select(p => p.Key).ToHashSet(StringComparer.Ordinal);
        // Main packages keep their fold state only in `collapsedMainPackages`, not on their items,
        // so they are merged in here.
        folded.UnionWith(collapsedMainPackages);
        var hiddenSources = SourcePartitionRegistry.HiddenIds(_vm.State);
        // Items hidden by source folder visibility are passed to the store as exclusions and also
        // left out of the counts below.
        var excluded = _families.SelectMany(f => f.Items).Where(i => !SourceFolderVisibility.Evaluate(_vm.State, i, hiddenSources).IsVisible).Select(i => i.Id).ToHashSet();
        var count = await qsStore.FilterAsync(filter, qsCollapsed, folded, token, excluded);
        // The cancellation check after the await stops a superseded filter run from swapping in
        // its view over a newer one.
        token.ThrowIfCancellationRequested();
        qsLogicalSelection = null;
        // The previous view is disposed before it is replaced, so only one view stays attached to
        // the store.
        qsView?.Dispose();
        qsView = new Controls.QsWorksheetView(qsStore, count, id => _vm.FindQsItem(id), Dispatcher);
        qsView.LoadFailed += error => _vm.ReportBreakdownInputIssue(error.Message);
        _boq.ItemsSource = qsView;
        var selectedFamilies = _families.Where(f => f.Items.Any(i => i.ScopePackageIncludedInExport && !excluded.Contains(i.Id))).ToArray();
        // Items are de-duplicated by `Id` across families, so an item listed in two selected
        // families counts once; for example, 3 families with 4, 4 and 2 included items, sharing
        // one `Id`, give "9 active items · 3 families".
        var activeItems = selectedFamilies.SelectMany(f => f.Items).Where(i => i.ScopePackageIncludedInExport && !excluded.Contains(i.Id)).DistinctBy(i => i.Id).Count();
        _worksheetCount!.Text = L($"{activeItems:N0} active items · {selectedFamilies.Length} families", $"{activeItems:N0} بند نشط · {selectedFamilies.Length} عائلة");
    }

    internal UIElement BuildQsFamilyRow(BoqItem row, double width)
    {
        // Kind 3 is a fixed 34-unit blank spacer row.
        if (row.QsViewportKind == 3) return new Border { Height = 34, Background = Brushes.White };
        // Kind 4 becomes an interactive package header only when the package key is known;
        // otherwise it falls through to the plain header styling below.
        if (row.QsViewportKind == 4 && qsPackages.TryGetValue(row.QsViewportFamilyKey, out var package))
        {
            var title = package.Title; var subtitle = L($"{package.SourceFiles} files · {package.Items.Count:N0} items", $"{package.SourceFiles} ملفات · {package.Items.Count:N0} بند");
            var included = package.Items.Any(i => i.ScopePackageIncludedInExport);
            var folded = !package.Main ? package.Items.Any(i => i.ScopePackageCollapsed) : collapsedMainPackages.Contains(row.QsViewportFamilyKey);
            Func<bool, Task> setIncluded = async value => { await _vm.SetPackageItemsIncludedAsync(package.Items, value); QueueQsFilter(); };
            Func<Task> toggleFolded = async () =>
        {
            if (package.Main)
            {
                // `Add` returns false when the key is already present, so this pair toggles the
                // main package's fold state.
                if (!collapsedMainPackages.Add(row.QsViewportFamilyKey)) collapsedMainPackages.Remove(row.QsViewportFamilyKey);
            }
            else
            {
                // Non-main packages fold all-or-nothing: if any item is collapsed, all are
                // expanded; otherwise all are collapsed. The flags are then persisted.
                var value = !package.Items.Any(i => i.ScopePackageCollapsed);
                foreach (var item in package.Items) item.ScopePackageCollapsed = value;
                await _vm.SaveStateAsync();
            }
            QueueQsFilter();
        };
            // The tri-state is true when every item is selected, null when only some are, and
            // false when none are; a package with no items reads as true.
            bool? checkedState = package.Items.All(i => i.SelectedForRfq) ? true : package.Items.Any(i => i.SelectedForRfq) ? null : false;
            return Controls.PackageHeaderVisuals.Create(title, subtitle, included, folded,
            setIncluded, toggleFolded,
            checkedState,
            value => SelectCombineFolderAsync(package.Items, value),
            _arabic, package.Main ? null : anchor => OpenSourceFolderVisibility(anchor, package), package.Main,
            package.Nested);
        }
        // Kinds 4 to 7 are plain headers; kind 4 gets the darkest band, white text and a left
        // indent of 12, kind 5 an indent of 24, and kinds 6 and 7 an indent of 40.
        if (row.QsViewportKind is 4 or 5 or 6 or 7)
        {
            var t = EngineeringWorkspaceUi.Text(row.QsViewportTitle,
            row.QsViewportKind == 4 ? 13 : 11.5, true, "#082B58");
            t.FontWeight = FontWeights.Bold;
            t.Foreground = row.QsViewportKind == 4
            ? Brushes.White : EngineeringWorkspaceUi.Brush("#163B60");
            t.Margin = new Thickness(
            row.QsViewportKind == 4 ? 12 :
            row.QsViewportKind == 5 ? 24 : 40,
            row.QsViewportKind == 4 ? 9 : 6,
            10,
            row.QsViewportKind == 4 ? 9 : 6);
            var header = new Border { Background = EngineeringWorkspaceUi.Brush(row.QsViewportKind == 4 ? "#183E64" : row.QsViewportKind == 5 ? "#D8E5F1" : "#F0F4F8"), BorderBrush = EngineeringWorkspaceUi.Brush("#C8D8E6"), BorderThickness = new Thickness(0, 0, 0, 1), Child = t };
            return header;
        }
        // A row whose family key is not in `qsFamilies` renders as empty text rather than failing.
        if (!qsFamilies.TryGetValue(row.QsViewportFamilyKey, out var family)) return EngineeringWorkspaceUi.Text("", 11);
        if (row.QsViewportKind == 1)
        {
            var panel = new DockPanel { Margin = new Thickness(8, 3, 8, 3) };
            panel.Children.Add(OrderGrip(family.Key, null));
            var selected = family.Items.Count(i => i.SelectedForRfq);
            var box = new CheckBox
            {
                IsThreeState = true,
                IsChecked = selected == 0 ? false : selected == family.Items.Count ? true : null,
                ToolTip = L("Select this family", "تحديد هذه العائلة"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(1, 0, 7, 0)
            };
            // An empty family has no items to carry a selection, so its check state comes from
            // `selectedEmptyFamilies` instead of the item count.
            if (family.Items.Count == 0) box.IsChecked =
                    selectedEmptyFamilies.Contains(family.Key);
            box.Click += async (_, _) =>
        {
            // Empty families change only the local set and resync the worksheet selection;
            // families with items push the new state to every item.
            if (family.Items.Count == 0)
            {
                if (box.IsChecked == true) selectedEmptyFamilies.Add(family.Key);
                else selectedEmptyFamilies.Remove(family.Key);
                SyncWorksheetSelection();
            }
            else
            {
                await SelectCombineFolderAsync(family.Items, box.IsChecked == true);
            }
        };
            panel.Children.Add(box);
            // The button toggles the family key in `qsCollapsed` and re-queues the filter, which
            // passes `qsCollapsed` to `FilterAsync`.
            var expand = TenderWorkspaceUi.Button(
            qsCollapsed.Contains(row.QsViewportFamilyKey) ? "›" : "⌄",
            () => { if (!qsCollapsed.Add(row.QsViewportFamilyKey)) qsCollapsed.Remove(row.QsViewportFamilyKey); QueueQsFilter(); });
            expand.Padding = new Thickness(5, 0, 5, 0);
            expand.MinHeight = 24;
            panel.Children.Add(expand);
            var number = EngineeringWorkspaceUi.Text(family.Number, 11.5, true, "#082B58");
            number.Width = 48;
            number.Margin = new Thickness(5, 0, 5, 0);
            panel.Children.Add(number);
            // When a planned family's row title differs from the family title, a read-only label
            // is shown with no editable title box, and the method returns early.
            if (family.IsPlanned && row.QsViewportTitle != family.Title)
            {
                panel.Children.Add(EngineeringWorkspaceUi.Text(row.QsViewportTitle == "Scope" && _arabic ? "نطاق الأعمال" : row.QsViewportTitle, 11.5,
                true, "#082B58"));
                return new Border { Background = EngineeringWorkspaceUi.Brush("#F0F4F8"), Child = panel };
            }
            var title = new TextBox
            {
                ToolTip = string.Join("\n", family.OrganizationWarnings),
                Text = family.Title,
                FontWeight = FontWeights.Bold,
                FontSize = 11.5,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                TextWrapping = TextWrapping.Wrap,
                Padding = new Thickness(3),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            WireFamilyEdit(title, family, "WorkingFamilyTitle", family.Title);
            panel.Children.Add(title);
            return new Border { Background = EngineeringWorkspaceUi.Brush("#DFEAF3"), BorderBrush = EngineeringWorkspaceUi.Brush("#C8D8E6"), BorderThickness = new Thickness(0, 1, 0, 1), Child = panel };
        }
        // A description row uses the context whose description matches the row, falling back to
        // the family itself.
        family = family.Contexts.FirstOrDefault(c => c.Description == row.QsViewportDescription) ?? family;
        var description = new TextBox
        {
            Text = family.Description,
            FontSize = 11.5,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            Padding = new Thickness(12, 6, 12, 6),
            VerticalContentAlignment = VerticalAlignment.Center,
            MinHeight = QsDescriptionMeasure.Height(family.Description, Math.Max(120, width - 28), _arabic)
        };
        WireFamilyEdit(description, family, "WorkingFamilyScope", family.Description);
        var cell = new StackPanel();
        cell.Children.Add(description);
        // Item notes and organization warnings are merged with ordinal de-duplication and shown
        // only if at least one remains.
        var sourceNotes = family.Items.SelectMany(SourceItemNotes.Texts).Concat(family.OrganizationWarnings).Distinct(StringComparer.Ordinal).ToArray();
        if (sourceNotes.Length > 0) cell.Children.Add(new TextBlock
        {
            Text = string.Join("\n", sourceNotes), FontWeight = FontWeights.Bold, Foreground = EngineeringWorkspaceUi.Brush("#A65B00"), TextWrapping = TextWrapping.Wrap, FontSize = 11.5,
            Margin = new Thickness(12, 0, 12, 6)
        });
        return new Border { Background = EngineeringWorkspaceUi.Brush("#FBFCFE"), Child = cell, BorderBrush = EngineeringWorkspaceUi.Brush("#D9E4EE"), BorderThickness = new Thickness(0, 0, 0, 1) };
    }

    private void RefreshRateMode()
    {
        // When no callback is assigned, this does nothing.
        _refreshRateMode?.Invoke();
    }
}
