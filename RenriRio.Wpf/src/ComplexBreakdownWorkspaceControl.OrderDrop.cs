/*
 * Handles drag-and-drop reordering of worksheet items and whole families in the breakdown grid,
 * prepares a background family projection, and opens the unit rate builder window. OrderOver
 * checks each drag position and records an orderTarget. It also sets the auto-scroll direction and
 * positions an adorner that marks where the drop will land. OrderDrop reruns OrderOver, then
 * either performs the move through the view model or, for an item with no resolved target, opens a
 * menu of families in the same package. PrepareFamilyProjectionAsync organizes families on a
 * worker thread and returns null if the project, profile or items changed meanwhile.
 * OpenQsAnalysis and CloseQsAnalysis share qsEditor and uniteRateWindow, so at most one builder
 * window exists at a time.
 */
#pragma warning disable CA1416

namespace RenriRio.Wpf;

using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using RenriRio.Core.Analysis;
using RenriRio.Core.Diagnostics;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Export;
using RenriRio.Wpf.Controls;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.ViewModels;

public sealed partial class ComplexBreakdownWorkspaceControl : UserControl
{
	internal QsWorksheetView? WorksheetView => qsView;
	private void OrderOver(object sender, DragEventArgs e)
	{
		// Drags in other formats are left to other handlers. From here the event is handled and
		// starts as refused, and the previous target is cleared so a stale target can't be dropped
		// on.
		if (!e.Data.GetDataPresent(OrderFormat)) return;
		e.Handled = true;
		e.Effects = DragDropEffects.None;
		orderTarget = null;
		// Only drags that this same control started are accepted.
		if (e.Data.GetData(OrderFormat) is not OrderSource source || source.Owner != this || !CanOrder()) return;
		var point = e.GetPosition(_boq);
		// Within 30 pixels below the column header gives -1 (scroll up), and within 35 pixels of
		// the bottom gives 1 (scroll down). For example, with a 40-pixel header, Y = 60 is under
		// 70, so the value is -1.
		orderScrollDirection = point.Y < _boq.ColumnHeaderHeight + 30 ? -1
			: point.Y > _boq.ActualHeight - 35 ? 1 : 0;
		var row = ParentRow(e.OriginalSource as DependencyObject);
		// Off any row, or on a row of another kind, the adorner hides. An item drag still shows
		// Move but leaves orderTarget null, which OrderDrop turns into the family menu.
		if (row?.Item is not BoqItem target || target.QsViewportKind is not (0 or 1 or 2))
		{ orderAdorner?.Hide(); if (source.Item.HasValue) e.Effects = DragDropEffects.Move; return; }
		// Kind 0 rows find their family by item id, and the other kinds by their family key.
		var familyId = target.QsViewportKind == 0 ? orderFamilies.GetValueOrDefault(target.Id) : qsFamilies.GetValueOrDefault(target.QsViewportFamilyKey!)?.Key;
		var family = _families.FirstOrDefault(f => f.Key == familyId);
		var origin = _families.FirstOrDefault(f => f.Key == source.Family);
		static string? Package(TenderFamilyGroup f) => f.Items.FirstOrDefault() is { } one
			? BreakdownPackagePresentation.Resolve(one).Key : f.PresentationPackageId;
		// A move is allowed only between families that resolve to the same package, taken from the
		// first item or else from the family's presentation package id.
		if (family is null || origin is null || Package(family) != Package(origin)) { orderAdorner?.Hide(); return; }
		// A whole-family drag can land only on kind 1 rows.
		if (source.Item is null && target.QsViewportKind != 1) { orderAdorner?.Hide(); return; }
		var rowPoint = e.GetPosition(row);
		// A pointer in the lower half of the row means insert after it.
		var after = rowPoint.Y > row.ActualHeight / 2;
		// Only an item dropped on a kind 0 row gets an anchor item; any other drop targets the
		// family as a whole.
		orderTarget = new(family.Key, source.Item.HasValue && target.QsViewportKind == 0 ? target.Id : null, after);
		// The hover timer restarts whenever the hovered family key changes.
		if (orderHoverFamily != target.QsViewportFamilyKey) { orderHoverFamily = target.QsViewportFamilyKey; orderHoverSince = DateTime.UtcNow; }
		// Holding an item over a kind 1 row for more than 650 ms expands it. The filter is
		// requeued only when the key was actually removed from qsCollapsed.
		if (source.Item.HasValue && target.QsViewportKind == 1 && DateTime.UtcNow - orderHoverSince > TimeSpan.FromMilliseconds(650)
			&& qsCollapsed.Remove(target.QsViewportFamilyKey!)) QueueQsFilter();
		// The layer and adorner are created once and reused until ClearOrderFeedback removes them.
		orderLayer ??= AdornerLayer.GetAdornerLayer(_boq);
		if (orderAdorner is null && orderLayer is not null)
		{ orderAdorner = new(_boq, _arabic); orderLayer.Add(orderAdorner); }
		var y = row.TranslatePoint(new(0, after ? row.ActualHeight : 0), _boq).Y;
		// For a family dropped after, the marker moves to the bottom of the lowest visible row of
		// that family. It falls back to the hovered row's edge when no row matches.
		if (!source.Item.HasValue && after)
			y = Descendants<DataGridRow>(_boq).Where(r => r.Item is BoqItem o && (o.QsViewportKind != 0
					? o.QsViewportFamilyKey == target.QsViewportFamilyKey
					: orderFamilies.GetValueOrDefault(o.Id) == family.Key))
				.Select(r => r.TranslatePoint(new(0, r.ActualHeight), _boq).Y).DefaultIfEmpty(y).Max();
		orderAdorner?.Show(y, row.TranslatePoint(new(), _boq).Y, row.ActualHeight,
			L(!source.Item.HasValue ? "Move family: " : "Insert in family: ",
			!source.Item.HasValue ? "نقل العائلة: " : "إدراج داخل العائلة: ") + family.Title);
		e.Effects = DragDropEffects.Move;
	}
	private void OrderDrop(object sender, DragEventArgs e)
	{
		if (!e.Data.GetDataPresent(OrderFormat)) return;
		OrderOver(sender, e);
		// OrderOver has just run, so orderTarget reflects the drop point.
		orderSource = e.Data.GetData(OrderFormat) as OrderSource;
		if (orderSource is { } source && orderTarget is { } target && CanOrder())
		{
			// Failures from the move are reported through the view model instead of escaping the
			// drag handler.
			try { ExecuteOrder(source, target); }
			catch (Exception ex) { _vm.ReportBreakdownInputIssue(ex.Message); }
		}
		else if (orderSource is { } hiddenSource && hiddenSource.Item.HasValue && CanOrder())
		{
			// An item dropped with no resolved target gets a menu listing each pricing family in
			// its origin's package.
			var menu = new ActionContextMenu { PlacementTarget = _boq, FlowDirection = FlowDirection };
			var origin = _families.Single(f => f.Key == hiddenSource.Family);
			var familyList = _discipline == MepDiscipline.Mechanical ? _vm.State.MechanicalItems : _vm.State.ElectricalItems;
			foreach (var family in BreakdownPackagePresentation.PricingFamilies(
				CanonicalBreakdownOrganization.Bind(_vm.State, _discipline, familyList, false), _vm.State)
				.Where(f => f.PresentationPackageId == origin.PresentationPackageId))
			{
				var item = new MenuItem { Header = family.Title };
				// The chosen entry moves the item into that family with no anchor and after set to
				// true.
				item.Click += (_, _) => _vm.MoveBreakdownPresentation(_families, _discipline, hiddenSource.Family, hiddenSource.Item, family.Key, null, true);
				menu.Items.Add(item);
			}
			menu.IsOpen = true;
		}
		e.Handled = true;
	}
	private void ExecuteOrder(OrderSource source, OrderTarget target)
	{
		// If the dragged item is among the selected worksheet items, the whole selection moves;
		// otherwise only that item moves.
		if (source.Item is { } id) { var selected = SelectedWorksheetItems.Select(i => i.Id).ToArray();
			_vm.MoveBreakdownItems(_discipline, selected.Contains(id) ? selected : [id], target.Family, target.Anchor, target.After); return; }
		_vm.MoveBreakdownPresentation(_families, _discipline, source.Family, null, target.Family, null, target.After);
	}
	private static DataGridRow? ParentRow(DependencyObject? value)
	{
		// Walks up through visual parents, switching to logical parents for non-visual nodes,
		// until it reaches a DataGridRow or the root.
		for (var current = value; current is not null; current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
			if (current is DataGridRow row) return row;
		return null;
	}
	private void ClearOrderFeedback()
	{
		// Resets every drag field so the next drag starts with no scroll, target, hover or
		// adorner.
		orderScroll?.Stop(); orderScroll = null; orderScrollDirection = 0; orderTarget = null; orderHoverFamily = null;
		if (orderAdorner is not null) orderLayer?.Remove(orderAdorner);
		orderAdorner = null; orderLayer = null;
	}
	private static string FamilyProfileKey(ProjectState project)
		=> JsonSerializer.Serialize(new { Profile = project.QsProfile, project.PricingCurrency });
	private async Task<IReadOnlyList<TenderFamilyGroup>?> PrepareFamilyProjectionAsync(
		IReadOnlyList<TenderFamilyGroup> families, ProjectState project, BoqItem[] source, CancellationToken token)
	{
		ProjectState snapshot;
		using (PipelineTiming.Measure("Worksheet family snapshot"))
		{
			// The snapshot comes from a new ProjectState holding only the given items, split by
			// discipline, with the profile and currency but without the quantity survey.
			snapshot = RenriRio.Infrastructure.Export.ExportWorkspaceInventory.Capture(new ProjectState
			{
				MechanicalItems = [.. source.Where(i => i.Discipline == MepDiscipline.Mechanical)],
				ElectricalItems = [.. source.Where(i => i.Discipline == MepDiscipline.Electrical)],
				QsProfile = project.QsProfile, PricingCurrency = project.PricingCurrency }, includeQuantitySurvey: false);
		}
		var profileKey = FamilyProfileKey(snapshot);
		var detached = snapshot.MechanicalItems.Concat(snapshot.ElectricalItems).ToDictionary(i => i.Id);
		// Evidence for each item is recorded before the worker runs, so it can be checked against
		// the live items afterwards.
		var evidence = detached.ToDictionary(p => p.Key, p => BreakdownFamilyOrganization.Evidence(p.Value));
		var inputs = families.Select(f => RebindFamily(f, detached)).ToArray();
		var organized = await Task.Run(() =>
		{
			token.ThrowIfCancellationRequested();
			using var timing = PipelineTiming.Measure("Worksheet family organization worker");
			var result = BreakdownFamilyOrganization.Build(inputs, snapshot);
			token.ThrowIfCancellationRequested();
			return result;
		}, token);
		token.ThrowIfCancellationRequested();
		// Returns null when the state object was replaced or the profile or currency changed
		// during the await.
		if (!ReferenceEquals(project, _vm.State) || profileKey != FamilyProfileKey(project)) return null;
		var current = (_discipline == MepDiscipline.Mechanical ? _vm.MechanicalItems : _vm.ElectricalItems).ToDictionary(i => i.Id);
		// Also returns null when the item count differs, or any live item is new or has changed
		// evidence; for example, 10 items before and 11 now gives null. Otherwise the families are
		// rebound to the current item objects.
		return current.Count != evidence.Count || current.Any(p =>
			!evidence.TryGetValue(p.Key, out var known) || known != BreakdownFamilyOrganization.Evidence(p.Value)) ? null
			: [.. organized.Select(f => RebindFamily(f, current))];
	}
	public void OpenQsAnalysis()
	{
		// Pending cell and row edits must commit first; if either commit fails, no window opens.
		if (_item is null || !_boq.CommitEdit(DataGridEditingUnit.Cell, true) ||
			!_boq.CommitEdit(DataGridEditingUnit.Row, true)) return;
		// Asking again for the same item only activates the open window.
		if (qsEditor?.Item.Id == _item.Id) { uniteRateWindow?.Activate(); return; }
		CloseQsAnalysis();
		qsEditor = new QsAnalysisEditor(_vm, _item, _arabic);
		var editor = qsEditor;
		var owner = Window.GetWindow(this);
		var dialog = new Window
		{
			Title = LocalizationService.Ui("Unit Rate Builder") + " — " + _item.ItemAnalysisTitle,
			Owner = owner,
			Content = editor, Width = 780,
			Height = Math.Min(980, SystemParameters.WorkArea.Height - 40),
			MinWidth = 640, MinHeight = 540,
			WindowStartupLocation = WindowStartupLocation.CenterOwner,
			Background = Brushes.White, Icon = owner?.Icon,
			ResizeMode = ResizeMode.CanResize, ShowInTaskbar = true
		};
		uniteRateWindow = dialog;
		editor.CloseRequested += CloseQsAnalysis;
		editor.EngineeringReviewRequested += () => { CloseQsAnalysis(); OpenAnalysis(); };
		// Fields are cleared only if this dialog is still the current one, so an older window that
		// closes late can't wipe a newer editor.
		dialog.Closed += (_, _) => { if (ReferenceEquals(uniteRateWindow, dialog)) { uniteRateWindow = null; qsEditor = null; editor.Dispose(); } };
		dialog.Show();
	}
	private void CloseQsAnalysis()
	{
		// The field is cleared before Close so the Closed handler's reference check fails, leaving
		// disposal to the next line.
		if (uniteRateWindow is { } dialog) { uniteRateWindow = null; dialog.Close(); }
		qsEditor?.Dispose(); qsEditor = null;
	}
}
