/*
 * Builds and maintains the quantity-survey worksheet for one discipline. It sets up grid
 * virtualization and swaps row templates by QsViewportKind, then keeps a SQLite worksheet store in
 * step with the view model's items. Rebuilds, filter passes and incremental item updates are each
 * coalesced behind a queued flag and a Background-priority Dispatcher.BeginInvoke, and all three
 * wait on qsIndexGate before touching the store. While a breakdown edit is busy, rebuilds are
 * deferred and then run once when the flag clears. A queued rebuild suppresses filter queuing, and
 * an item whose organization evidence changed turns an update into a full rebuild.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using RenriRio.Core.Analysis;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure;
using RenriRio.Infrastructure.Persistence;
using RenriRio.Wpf.Controls;
using RenriRio.Wpf.ViewModels;
using Microsoft.Win32;

namespace RenriRio.Wpf;

public sealed partial class ComplexBreakdownWorkspaceControl : UserControl
{
    private void InitializeQsWorksheet()
    {
        InitializeOrdering();
        // While a breakdown edit is busy, any running index build is cancelled and a rebuild is
        // remembered. When the flag drops, exactly one rebuild is queued and the reminder is
        // cleared.
        PropertyChangedEventManager.AddHandler(_vm, (_, _) =>
        {
            if (_vm.IsBreakdownEditBusy)
            {
                qsIndexCancellation?.Cancel();
                qsRebuildAfterEdit = true;
            }
            else if (qsRebuildAfterEdit)
            {
                qsRebuildAfterEdit = false;
                QueueQsRebuild();
            }
        }, nameof(MainViewModel.IsBreakdownEditBusy));
        _boq.ItemsSource = null; _boq.GroupStyle.Clear();
        _boq.EnableRowVirtualization = true;
        _boq.EnableColumnVirtualization = true;
        VirtualizingPanel.SetIsVirtualizing(_boq, true);
        // Recycling reuses row containers, so LoadingRow fires each time a container is rebound.
        // That is why qsView is told about every realized item there, not just once per row.
        VirtualizingPanel.SetVirtualizationMode(_boq, VirtualizationMode.Recycling);
        VirtualizingPanel.SetIsVirtualizingWhenGrouping(_boq, true);
        VirtualizingPanel.SetScrollUnit(_boq, ScrollUnit.Item);
        ScrollViewer.SetCanContentScroll(_boq, true);
        var rowStyle = new Style(typeof(DataGridRow), TenderWorkspaceUi.Style("WorksheetRow"));
        // For QsViewportKind values 1 to 7, a DataTrigger replaces the row template with a
        // QsFamilyRowControl hosted in a SelectiveScrollingGrid. Kind 4 is sized to the viewport
        // width and scrolls only vertically, so it stays put horizontally. The other kinds span
        // the full content width. Rows with kind 0 keep the plain WorksheetRow style.
        foreach (var kind in new[] { 1, 2, 3, 4, 5, 6, 7 })
        {
            var row = new FrameworkElementFactory(typeof(QsFamilyRowControl));
            row.SetBinding(QsFamilyRowControl.OwnerProperty, new Binding { Source = this });
            row.SetBinding(WidthProperty, new Binding(kind == 4 ? nameof(WorksheetViewportWidth) : nameof(WorksheetContentWidth)) { Source = this });
            row.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Left);
            var root = new FrameworkElementFactory(typeof(SelectiveScrollingGrid));
            if (kind == 4) row.SetValue(SelectiveScrollingGrid.SelectiveScrollingOrientationProperty, SelectiveScrollingOrientation.Vertical);
            root.AppendChild(row);
            var template = new ControlTemplate(typeof(DataGridRow)) { VisualTree = root };
            var trigger = new DataTrigger { Binding = new Binding("QsViewportKind"), Value = kind };
            trigger.Setters.Add(new Setter(TemplateProperty, template));
            trigger.Setters.Add(new Setter(FocusableProperty, false));
            rowStyle.Triggers.Add(trigger);
        }
        _boq.RowStyle = rowStyle;
        // The profile button is added only when the layout's first child is a Panel. It is
        // inserted at index 0, docked right, and registered under "Profile". Saving in the editor
        // closes the popup with true.
        if (_layout.Children[0] is Panel toolbar)
        {
            var profile = LocalButton("Project profile", "إعدادات المشروع", () =>
            {
                if (Window.GetWindow(this) is not { } owner) return;
                var editor = new QsProjectProfileControl(_vm, _arabic);
                var popup = new ModernWorkspacePopup(owner, L("Project profile", "إعدادات المشروع"),
                    L("Approved Phase A pricing context", "سياق تسعير المرحلة A المعتمد"), editor, _arabic, 960, 870);
                popup.Card.Background = Brushes.White;
                editor.Saved += () => popup.Close(true);
            });
            profile.MinHeight = 27;
            profile.FontSize = 10.5;
            profile.Margin = new Thickness(3, 0, 3, 0);
            DockPanel.SetDock(profile, Dock.Right);
            toolbar.Children.Insert(0, profile);
            _ribbonControls["Profile"] = profile;
        }
        _boq.LoadingRow += (_, e) => qsView?.Realized(e.Row.Item);
        // A click that lands inside any DataGridCell, found by walking up the visual tree, drops
        // the logical selection and clears the grid selection before resyncing. Clicks outside
        // cells leave the logical selection in place.
        _boq.PreviewMouseDown += (_, e) =>
        {
            if (qsLogicalSelection is null) return;
            for (DependencyObject? item = e.OriginalSource as DependencyObject; item is not null; item = VisualTreeHelper.GetParent(item))
                if (item is DataGridCell)
                {
                    qsLogicalSelection = null;
                    _boq.UnselectAll();
                    SyncWorksheetSelection();
                    break;
                }
        };
        // Grouping is removed from the discipline's collection view. Only Reset notifications
        // trigger a refilter; other collection actions are ignored here.
        var view = _discipline == MepDiscipline.Mechanical ? _vm.MechanicalView : _vm.ElectricalView;
        view.GroupDescriptions.Clear();
        ((INotifyCollectionChanged)view).CollectionChanged += (_, e) => { if (e.Action == NotifyCollectionChangedAction.Reset) QueueQsFilter(); };
        _vm.QsItemsChanged += QueueQsUpdates;
        _boq.PreviewKeyDown += async (_, e) =>
        {
            // Ctrl+A is taken over unless focus is in a TextBox, where it keeps its normal text
            // meaning. Marking it handled stops the DataGrid's own select-all.
            if (e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control && e.OriginalSource is not TextBox)
            {
                e.Handled = true;
                await SelectFilteredWorksheetRowsAsync();
            }
        };
        _boq.BeginningEdit += (_, e) => { if (e.Row.Item is BoqItem item && item.QsViewportKind > 0) e.Cancel = true; };
    }
    private void QueueQsRebuild()
    {
        // Requests made during a busy edit only set the reminder. Requests made while one is
        // already queued collapse into that one.
        if (_vm.IsBreakdownEditBusy) { qsRebuildAfterEdit = true; return; }
        if (qsRebuildQueued) return;
        qsRebuildQueued = true;
        // The in-flight build is cancelled right away, so its results are dropped rather than
        // installed after the newer request.
        qsIndexCancellation?.Cancel();
        Dispatcher.BeginInvoke(async () =>
        {
            qsRebuildQueued = false;
            // Checked again because an edit may have started between queuing and dispatch.
            if (_vm.IsBreakdownEditBusy) { qsRebuildAfterEdit = true; return; }
            var cancel = new CancellationTokenSource();
            qsIndexCancellation = cancel;
            // Items and state are copied into arrays before any await, so the background tasks
            // below never enumerate the live collections.
            var source = (_discipline == MepDiscipline.Mechanical ? _vm.MechanicalItems : _vm.ElectricalItems).ToArray();
            var projectId = _vm.State.ProjectId;
            var currentState = _vm.State;
            var allItems = _vm.MechanicalItems.Concat(_vm.ElectricalItems).ToArray();
            var store = new QsWorksheetStore(Path.Combine(AppStorageOptions.CreateDefault().RootFolder, "Cache", "Worksheets", $"{projectId}-{_discipline}.sqlite"));
            try
            {
                await qsIndexGate.WaitAsync(cancel.Token);
                try
                {
                var presentationOnly = qsPresentationOnlyRebuild;
                qsPresentationOnlyRebuild = false;
                IReadOnlyList<TenderFamilyGroup> families;
                // The fast path reuses cached automatic families and reapplies only manual
                // ordering. It requires the same state instance, the same profile key, and stored
                // evidence equal to current evidence for every source item. For example, adding
                // one item changes the count, and editing one item's evidence fails the All check;
                // either case forces the full path.
                if (presentationOnly && ReferenceEquals(qsAutomaticProject, currentState) && qsAutomaticProfileKey == FamilyProfileKey(currentState)
                    && qsAutomaticFamilies is not null && qsOrganizationEvidence.Count == source.Length
                    && source.All(i => qsOrganizationEvidence.TryGetValue(i.Id, out var e) && e == BreakdownFamilyOrganization.Evidence(i)))
                    families = BreakdownManualOrdering.Apply(qsAutomaticFamilies, currentState);
                else
                {
                    families = await Task.Run(() => CanonicalBreakdownOrganization.Bind(
                        CanonicalBreakdownOrganization.Prepare(currentState, cancel.Token, allItems), source, _discipline, false), cancel.Token);
                    var automatic = await PrepareFamilyProjectionAsync(SourceFamilies(families), currentState, source, cancel.Token);
                    // A null projection schedules another rebuild and returns. qsRebuildQueued was
                    // already reset, so the new request is not swallowed, and the finally still
                    // releases the gate.
                    if (automatic is null) { QueueQsRebuild(); return; }
                    qsAutomaticFamilies = automatic; qsAutomaticProject = currentState; qsAutomaticProfileKey = FamilyProfileKey(currentState);
                    families = BreakdownManualOrdering.Apply(qsAutomaticFamilies, currentState);
                }
                var partition = selectedSourcePartition is null ? null : _vm.State.SourcePartitions.SingleOrDefault(p => p.Id == selectedSourcePartition);
                // Package rows are computed off the UI thread. There is one "H" row per distinct
                // package key taken from each non-empty family's first item. There is one "P" row
                // per parent path, grouped case-insensitively and hashed in upper case. A parent
                // row's title is the last path segment, e.g. "Plant/Chillers" gives "Chillers",
                // and its items are de-duplicated by Id.
                var packageRows = await Task.Run(() =>
                {
                    var parents = AdaptivePackageHierarchy.ParentsForItems(allItems, cancel.Token);
                    var index = allItems.ToLookup(i => BreakdownPackagePresentation.Resolve(i).Key);
                    var sections = families.Where(f => f.Items.Count > 0)
                        .Select(f => BreakdownPackagePresentation.Resolve(f.Items[0]))
                        .DistinctBy(p => p.Key).ToArray();
                    var rows = new Dictionary<string, QsPackageState>();
                    foreach (var section in sections)
                        rows["H" + QsAnalysisMatcher.Hash(section.Key)] = CreatePackageState(
                            section.Title, index[section.Key].ToArray(), false, parents.ContainsKey(section.Key));
                    foreach (var group in sections.Where(p => parents.ContainsKey(p.Key)).GroupBy(p => parents[p.Key], StringComparer.OrdinalIgnoreCase))
                        rows["P" + QsAnalysisMatcher.Hash(group.Key.ToUpperInvariant())] = CreatePackageState(
                            group.Key.Split('/').Last(), group.SelectMany(p => index[p.Key]).DistinctBy(i => i.Id).ToArray(), true, false);
                    return (parents, rows);
                }, cancel.Token);
                await store.BuildAsync(families, cancel.Token, partition,
                    partition is null ? null : SourcePartitionPresentation.Title(_vm.State, partition),
                    packageRows.parents);
                cancel.Token.ThrowIfCancellationRequested();
                // If the view model's state was replaced during the build, nothing is installed
                // and the previous store and indexes stay active.
                if (!ReferenceEquals(currentState, _vm.State)) return;
                _families = families;
                qsFamilies.Clear();
                foreach (var f in families) qsFamilies[QsAnalysisMatcher.Hash(f.Key)] = f;
                qsOrganizationEvidence.Clear();
                foreach (var item in source) qsOrganizationEvidence[item.Id] = BreakdownFamilyOrganization.Evidence(item);
                // Collapsed main packages survive rebuilds of the same project and are reset only
                // when the project changes.
                if (hierarchyProject != projectId) { collapsedMainPackages.Clear(); hierarchyProject = projectId; }
                qsPackages.Clear();
                foreach (var row in packageRows.rows) qsPackages.Add(row.Key, row.Value);
                qsStore = store;
                await ApplyQsFilterAsync(cancel.Token);
                if (presentationOnly)
                    Dispatcher.BeginInvoke(() => Focus(), DispatcherPriority.Input);
                FamilyChanged?.Invoke();
                }
                finally { qsIndexGate.Release(); }
            }
            catch (OperationCanceledException) { }
            catch when (cancel.IsCancellationRequested) { }
            catch (Exception exception) { _vm.ReportBreakdownInputIssue(exception.Message); }
            finally { if (ReferenceEquals(qsIndexCancellation, cancel)) qsIndexCancellation = null; cancel.Dispose(); }
        }, DispatcherPriority.Background);
    }
    internal async Task SelectFilteredWorksheetRowsAsync()
    {
        // All filtered pricing rows are fetched, from offset 0 with no limit. If qsView changed
        // during the await, the result belongs to a stale view and is discarded.
        if (qsView is not { } view) return;
        var rows = await view.PricingRowsAsync(0, int.MaxValue);
        if (view != qsView) return;
        await SetWorksheetRfqAsync(rows, true); SyncWorksheetSelection();
    }
    private void QueueQsFilter()
    {
        // The filter is skipped when a rebuild is queued, because the rebuild applies the filter
        // itself, and when no store has been built yet.
        if (qsFilterQueued || qsRebuildQueued || qsStore is null) return;
        qsFilterQueued = true;
        Dispatcher.BeginInvoke(async () =>
        {
            qsFilterQueued = false;
            // The filter runs uncancellable but still behind the gate, so it cannot overlap a
            // build or update.
            try { await qsIndexGate.WaitAsync(); try { await ApplyQsFilterAsync(CancellationToken.None); } finally { qsIndexGate.Release(); } }
            catch (Exception exception) { _vm.ReportBreakdownInputIssue(exception.Message); }
        }, DispatcherPriority.Background);
    }

    private void QueueQsUpdates(IReadOnlyList<BoqItem> items)
    {
        if (qsStore is null) return;
        // Only items already indexed with different evidence force a rebuild. Items without
        // recorded evidence fall through to the incremental path.
        if (items.Any(i => qsOrganizationEvidence.TryGetValue(i.Id, out var old) && old != BreakdownFamilyOrganization.Evidence(i)))
        {
            QueueQsRebuild();
            return;
        }
        // Pending updates are keyed by Id, so repeated changes to one item before dispatch
        // collapse into its latest instance. Items from the other discipline are ignored.
        foreach (var item in items.Where(i => i.Discipline == _discipline)) qsPendingUpdates[item.Id] = item;
        if (qsUpdateQueued || qsPendingUpdates.Count == 0) return;
        qsUpdateQueued = true;
        Dispatcher.BeginInvoke(async () =>
        {
            qsUpdateQueued = false;
            var updates = qsPendingUpdates.Values.ToArray(); qsPendingUpdates.Clear();
            var store = qsStore;
            try
            {
                await qsIndexGate.WaitAsync();
                try
                {
                // If a rebuild swapped the store after these updates were drained, they are
                // dropped rather than written to the new store.
                if (store is null || !ReferenceEquals(qsStore, store)) return;
                await store.UpdateItemsAsync(updates);
                var filters = _vm.CurrentBreakdownFilters(_discipline);
                // Requerying happens only when search text, a column filter or a non-"All" pricing
                // filter is active. Otherwise the store update alone is applied, without a filter
                // pass.
                var needsQuery = (_discipline == MepDiscipline.Mechanical ? _vm.MechanicalSearchText : _vm.ElectricalSearchText).Length > 0 ||
                    filters.RfqStatus.Length > 0 || filters.System.Length > 0 || filters.Location.Length > 0 || filters.BuildingType.Length > 0 || filters.Unit.Length > 0 ||
                    _vm.TenderPricingFilter(_discipline) != "All";
                if (needsQuery) await ApplyQsFilterAsync(CancellationToken.None);
                }
                finally { qsIndexGate.Release(); }
            }
            catch (Exception exception) { _vm.ReportBreakdownInputIssue(exception.Message); }
        }, DispatcherPriority.Background);
    }
}
