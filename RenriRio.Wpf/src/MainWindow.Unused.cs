// Kept out of the build (see the csproj's "duplicate of ... kept out" list): MainWindow bodies of another version
// of the tender workspace, moved out of the pieces that held them. They call members that exist nowhere in this
// program (a view model with SelectedItem/SelectedTender/TenderSortMode/WorkspaceActionStatus/UpdateStatusText/
// RecalculateDependents, ClipboardTableParser, BoqItemIdentity, CustomWorkStageCatalog, the workspace "client"
// commands, OpenLineRates, SettingsTab). The built pieces reach the same jobs through the program's own paths.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using RenriRio.Core.Domain;
using RenriRio.Wpf.Controls;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf;

public partial class MainWindow
{
    // From MainWindow.TenderEditing.cs: the tender version's paste (its own clipboard parser, busy message and replayed
    // dependent recalculation). MainWindow.TenderEditing pastes through ComplexBreakdownWorkspaceControl.PasteSpreadsheetTextAsync.
    private async Task PasteTenderCellsAsync(DataGrid grid)
    {
        // Runs before the grid items are read, so the snapshot below is taken after this call has
        // acted on any open cell edit.
        CompleteCellEditForRead(grid);
        // Snapshot of the grid's items; Cast throws InvalidCastException when it meets an item
        // that is not a BoqItem, and ToArray forces that at once.
        var rows = grid.Items.Cast<BoqItem>().ToArray();
        if (rows.Length == 0) return;
        // With no current column, or a current item outside the snapshot, the paste anchors at the
        // first row and first column; this assumes the grid has at least one column.
        if (grid.CurrentCell.Column is null || !rows.Contains(grid.CurrentCell.Item)) { grid.CurrentCell = new DataGridCellInfo(rows[0], grid.Columns[0]); grid.Focus(); }

        // The clipboard is read before the busy flag is raised, and Task.Yield gives the
        // dispatcher a turn so the busy message can show before the parse runs.
        var clipboard = System.Windows.Clipboard.GetText();
        _viewModel.WorkspaceBusyMessage = _localization.Text("WorkingOnDocument");
        _viewModel.IsBusy = true;
        await Task.Yield();
        IReadOnlyList<IReadOnlyList<string>> parsed;
        // The finally clears IsBusy even when Parse throws; that exception then leaves this method
        // through the returned Task.
        try { parsed = ClipboardTableParser.Parse(clipboard); }
        finally { _viewModel.IsBusy = false; }
        if (parsed.Count == 0) return;

        // Rows may be ragged, so the paste is treated as wide as its longest row: rows of 3 and 5
        // cells give width 5.
        var width = parsed.Max(row => row.Count);
        // The limit counts full width for every row: 400 rows by 50 columns is exactly 20,000 and
        // passes, while 401 by 50 is 20,050 and is refused.
        if (parsed.Count * width > 20_000)
        {
            _viewModel.UpdateStatusText("Paste is larger than 20,000 cells. Import the source file instead.", "أكبر من 20,000 خلية. استورد الملف بدل اللصق.", isError: true);
            return;
        }

        var startRow = Array.IndexOf(rows, grid.CurrentCell.Item as BoqItem ?? rows[0]);
        var startColumn = grid.Columns.IndexOf(grid.CurrentCell.Column);
        if (startRow < 0 || startColumn < 0) return;
        // Example: startColumn 3 and width 4 try columns 3 to 6; in a 6-column grid index 6 is
        // dropped, and if column 4 is read-only the writable set is [3, 5].
        var writable = Enumerable.Range(startColumn, width).Where(index => index < grid.Columns.Count && grid.Columns[index].IsReadOnly is false && grid.Columns[index] is TenderEditableTextColumn).ToArray();
        if (writable.Length == 0) { _viewModel.UpdateStatusText("No editable cell found at the paste target.", "لا توجد خلية قابلة للتعديل عند موضع اللصق.", isError: true); return; }

        // This path needs one parsed row and one writable column; if that row holds several cells,
        // only its first cell is used.
        if (parsed.Count * writable.Length == 1)
        {
            // Single-cell paste must commit the edited item as one undoable step,
            // including BOQ identity, presentation, unit, and collection order.
            var source = parsed[0][0].Trim();
            var originalCell = rows[startRow];
            var column = (TenderEditableTextColumn)grid.Columns[writable[0]];
            // WorkStageDisplay accepts a WorkStage name in any case or a listed stage, System
            // needs any non-empty text, and other columns must match their pattern when one is
            // set; a value that fails falls through to the multi-cell path below.
            if (!column.IsReadOnly
                && (column.SortMemberPath == "WorkStageDisplay"
                    ? Enum.TryParse<WorkStage>(source, true, out _) || _viewModel.WorkStages.Contains(source, StringComparer.OrdinalIgnoreCase)
                    : column.SortMemberPath == "System" ? source.Length > 0 : column.InputValidationPattern is null || System.Text.RegularExpressions.Regex.IsMatch(source, column.InputValidationPattern)))
            {
                // The same captured state is passed as both before and after of the single change;
                // the edit itself happens inside the action given to CommitTenderChanges.
                var before = TenderItemEditState.Capture(originalCell);
                try
                {
                    _viewModel.CommitTenderChanges([new TenderItemChange(originalCell, before, before)], "Paste cell", column.Header, source, () =>
                    {
                        // An ArgumentException thrown anywhere in this action reaches the catch
                        // below and is reported as a breakdown input issue instead of leaving the
                        // method.
                        if (column.ValidateEdit is not null && !column.ValidateEdit(originalCell, source)) throw new ArgumentException($"{column.Header} has an invalid value.");
                        switch (column.SortMemberPath)
                        {
                            case "WorkStageDisplay":
                                // A standard stage name is applied directly; any other text needs
                                // the custom stage editor to open, and then becomes both the draft
                                // and the row's stage.
                                if (Enum.TryParse<WorkStage>(source, true, out var paste)) _viewModel.ApplyActiveWorkStage(originalCell, paste);
                                else if (_viewModel.TryOpenCustomWorkStageEditor(source))
                                {
                                    _viewModel.WorkStageDraft = source;
                                    _viewModel.ApplyActiveWorkStage(originalCell, source);
                                }
                                else throw new ArgumentException("Use Open for a new work stage.");
                                break;
                            case "System":
                                _viewModel.EditTenderSystem(_viewModel.CurrentBreakdownDiscipline, originalCell, source);
                                break;
                            default:
                                // Only bill-of-quantities lines take free text here; any other row
                                // is rejected with an ArgumentException.
                                if (!BoqItemIdentity.IsBillOfQuantitiesLine(originalCell))
                                    throw new ArgumentException("Technical review rows are advisory only and cannot be pasted into Billable Items.");
                                column.WritableText(originalCell, source);
                                BoqItemIdentity.RefreshIfSourceEdited(originalCell, column.SortMemberPath);
                                // Totals are recalculated here only for manually added rows.
                                if (originalCell.IsManuallyAdded) _viewModel.RecalculateTotals();
                                break;
                        }
                    });
                }
                catch (ArgumentException ex) { _viewModel.ReportBreakdownInputIssue(ex.Message); }
                // The single-cell path ends here whether the commit succeeded or an issue was
                // reported.
                return;
            }
        }

        // The token ties this paste's dependent recalculation to its commit; replayPaste ignores
        // its redo flag and always reruns that recalculation.
        var redoToken = Guid.NewGuid();
        Action<bool> replayPaste = redo => _viewModel.RecalculateDependents([redoToken]);
        var pasted = 0;
        var skippedColumns = 0;
        var issue = "";
        var changes = new List<TenderItemChange>();
        var assignments = new List<(BoqItem Row, TenderEditableTextColumn Column, string Value)>();
        var sourceEdited = false;
        // Clipboard rows past the end of the grid are dropped: with 10 rows, a start at row 8 and
        // 5 parsed rows, only 2 rows are written.
        for (var row = 0; row < parsed.Count && startRow + row < rows.Length; row++)
        {
            for (var offset = 0; offset < parsed[row].Count; offset++)
            {
                // Each offset maps to the first writable column at or after its target, so
                // read-only columns push values right. With writable [3, 5] and start 3, offsets
                // 0, 1 and 2 land on 3, 5 and 5; offset 3 finds none, and FirstOrDefault returns
                // 0.
                var column = writable.FirstOrDefault(index => index >= startColumn + offset);
                // Index 0 counts as skipped here, so a value bound for a writable first column is
                // skipped as well.
                if (column == 0 || grid.Columns[column] is not TenderEditableTextColumn editableColumn) { skippedColumns++; continue; }
                var rememberedRow = rows[startRow + row];
                // State is captured per cell, so a row taking several cells adds one change for
                // each cell.
                var before = TenderItemEditState.Capture(rememberedRow);
                // A rejected value keeps the row unchanged; only the last rejection's header
                // survives in issue.
                if (!Set(rememberedRow, editableColumn, parsed[row][offset]))
                {
                    issue = $"{editableColumn.Header} expects a numeric value.";
                    continue;
                }
                // One column that refreshes presentation identity is enough to run the source
                // refresh after the commit.
                sourceEdited |= editableColumn.RefreshesPresentationIdentity;
                changes.Add(new(rememberedRow, before, TenderItemEditState.Capture(rememberedRow)));
                pasted++;
            }
        }
        // The commit records the per-cell changes together with the changes returned by the
        // dependent recalculation; the redo action replays every recorded assignment, refreshes
        // identity where the column asks for it, and recalculates again.
        var pasteState = _viewModel.CommitTenderChanges([
            ..changes,
            .._viewModel.RecalculateDependents([redoToken])], "Paste", null, null, () =>
        {
            foreach (var assignment in assignments)
            {
                assignment.Column.WritableText(assignment.Row, assignment.Value);
                if (assignment.Column.RefreshesPresentationIdentity)
                    BoqItemIdentity.RefreshIfSourceEdited(assignment.Row, assignment.Column.SortMemberPath);
            }
            _viewModel.RecalculateDependents([redoToken]);
        }, replayPaste);
        // Identity is refreshed for every changed item under the Description member, and the
        // source impact refresh gets the same token, replay action and commit result.
        if (sourceEdited)
        {
            foreach (var changed in changes.Select(change => change.After.Item))
                BoqItemIdentity.RefreshIfSourceEdited(changed, "Description");
            _viewModel.RefreshSourceImpact([redoToken], replayPaste, pasteState);
        }
        // Counts are formatted with #,##0, so 1234 pasted cells show as "1,234" in both the
        // English and the Arabic status.
        _viewModel.UpdateStatusText(
            $"Pasted {pasted:#,##0} engineering cell(s)." + (skippedColumns == 0 ? "" : $" {skippedColumns} cell(s) were outside writable columns."),
            $"تم لصق {pasted:#,##0} خلية هندسية." + (skippedColumns == 0 ? "" : $" {skippedColumns} خلية خارج الأعمدة القابلة للكتابة."));
        // The selection hint is added only when no cell was pasted at all.
        if (issue.Length > 0) _viewModel.ReportBreakdownInputIssue(issue + (pasted == 0 ? " Select a cell in that column before pasting." : ""));


        // Applies one value to one row and returns false to reject it; accepted non-numeric values
        // are also added to assignments for the commit's redo action.
        bool Set(BoqItem row, TenderEditableTextColumn column, string value)
        {
            // Numeric worksheet columns take a plain number, normalized through the invariant
            // culture ("1,250.5" becomes "1250.5"), or else a formula starting with "=" or a
            // number readable in the ar-SA culture once a fixed word and commas are removed, which
            // is passed on unchanged.
            if (column is TenderNumericColumn numericColumn && numericColumn.WorksheetEvaluate is not null)
            {
                string cell;
                if (double.TryParse(value.Replace(",", ""), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var literal))
                    cell = literal.ToString(System.Globalization.CultureInfo.InvariantCulture);
                else if (value.StartsWith("=", StringComparison.Ordinal) || double.TryParse(value.Replace("مربع", "").Replace(",", "").Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.GetCultureInfo("ar-SA"), out _))
                    cell = value;
                else return false;
                // A pasted W/L/H cell is a quantity formula requiring recalculation even if
                // a stale toggle state was restored from before.
                if (numericColumn.WorksheetRole == WorksheetNumberRole.Quantity) row.HasManualQuantityOverride = false;
                // The evaluator gets the normalized cell text while RememberInput keeps the raw
                // pasted text; this branch returns before the assignment, supplier and totals
                // steps below.
                numericColumn.WorksheetEvaluate(row, cell);
                numericColumn.RememberInput(row, value);
                return true;
            }
            if (column.SortMemberPath == "WorkStageDisplay")
            {
                var resolvesToStage = Enum.TryParse<WorkStage>(value, true, out var standardStage) || _viewModel.WorkStages.Contains(value, StringComparer.OrdinalIgnoreCase);
                // A value that splits into more than three parts on its best separator (comma,
                // semicolon or tab) is taken as a delimited list: "a,b,c,d" gives 4 parts and is
                // rejected, while "a,b,c" gives 3 and may pass.
                var dialect = new[] { ",", ";", "\t" }.MaxBy(separator => value.Split(separator).Length) is { } bestSeparator && value.Split(bestSeparator).Length > 3;
                if (!resolvesToStage || dialect) return false;
            }
            if (column.SortMemberPath == "System" && value.Length == 0) return false;
            if (column.SortMemberPath == "WorkStageDisplay")
            {
                // Standard stages go through SetWorkStage; other names are stored as their
                // position in CustomWorkStageCatalog.All plus 16, so the third entry (index 2)
                // becomes 18.
                if (Enum.TryParse<WorkStage>(value, true, out var standardStage))
                    _viewModel.SetWorkStage(row, standardStage);
                else
                    row.WorkStage = (WorkStage)RenriRio.Core.UseCases.CustomWorkStageCatalog.All.IndexOf(value) + 16;
            }
            else column.WritableText(row, value);
            // Pasting into Supplier marks the supplier as manually approved.
            if (column.SortMemberPath == "Supplier") row.SupplierManuallyApproved = true;
            // For manually added rows, edits to any column except Unit, Number,
            // SourcePresentationNumber and IsBillable recalculate the totals.
            if (row.IsManuallyAdded && column.SortMemberPath is not ("Unit" or "Number" or "SourcePresentationNumber" or "IsBillable"))
                _viewModel.RecalculateTotals();
            assignments.Add((row, column, value));
            return true;
        }
    }

    // From MainWindow.cs OpenComplexActions: three entries of another version's worksheet action menu. They act
    // through workspace "client" commands and a verified-rates view that exist nowhere; the ribbon's RFQ and Delete
    // commands do the first two. "Sources / original description" there opens the source drawer for the current row.
    private void OpenComplexActionsOtherVersion(DataGrid grid, Action<string, string, Action> Add)
    {
        // Each Add takes an English label, an Arabic label and the action; the first two entries
        // run through ComplexCheckedAction with this grid and a callback on its client.
        Add("Select / clear RFQ flag", "تحديد / إلغاء طلب الأسعار", () => ComplexCheckedAction(grid, client => client.SetQuoteSelectionCommand.Execute(null)));
        Add("Delete selected BOQ rows", "حذف بنود المقايسة المحددة", () => ComplexCheckedAction(grid, client => client.RemoveItemCommand.Execute(null)));
        // Does nothing when the current cell's item is not a BoqItem.
        Add("Sources / original description", "المصادر / التوصيف الأصلي", () => { if (grid.CurrentCell.Item is BoqItem item) OpenSourceDrawer(item); });
        Add("Verified rates", "الأسعار المعتمدة", () => OpenLineRates());
    }

    // From MainWindow.TenderColumns.cs ConfigureTenderWorkspace: the tender version's rate-drawer handlers (ranked internal
    // history, Settings tab, structured-rate sort) and its tab handler that re-sorted the grid by tender
    // (mechanical/electrical order). This program's workspace tabs are Breakdown / Scope add-ons / Imported BOQs /
    // Cost factors, so the re-sort has nothing to act on; the built handlers open the source drawer, the factor popup
    // and the engineering fields dialog.
    private void ConfigureTenderWorkspaceOtherVersion(DataGrid grid, TabControl tabs, TenderRateBuildUpControl rate,
        TenderAnalysisWorkspaceControl analysis, bool mechanical)
    {
        // Selection is synced in both the view model and the grid, and the current cell moves to
        // the TenderDescription column before the source drawer opens.
        rate.SourcesRequested += (item, notAccepted) =>
        {
            _viewModel.SelectedItem = item;
            grid.SelectedItem = item;
            grid.CurrentCell = new DataGridCellInfo(item, GetColumnByMember(grid, nameof(BoqItem.TenderDescription)));
            OpenSourceDrawer(item);
            SourceDrawerHeader.Text = EngineeringWorkspaceUi.L(IsArabic, "Ranked internal history", "السجل الداخلي المرتب");
            // The detail reads WorkspaceActionStatus before the next statement replaces it, so it
            // shows the previous status unless the evidence was not accepted.
            SourceDrawerDetail.Text = item.Description + " · " + (notAccepted
                ? EngineeringWorkspaceUi.L(IsArabic, NotAcceptedRateEvidenceNotice, RateIntelligencePolicy.NotAcceptedEvidenceNoticeAr)
                : _viewModel.WorkspaceActionStatus);
            _viewModel.WorkspaceActionStatus = notAccepted
                ? NotAcceptedRateEvidenceNotice
                : Current("Showing internal rates ranked by discipline, work stage, unit, geography, market date and verification.", "يتم عرض الأسعار الداخلية مصنفة حسب التخصص والمرحلة والوحدة والموقع والتاريخ والتحقق.");
        };
        rate.FactorsRequested += () =>
        {
            // Switches the main tab control to the Settings tab and scrolls it into view.
            TabControl.SelectedItem = SettingsTab;
            SettingsTab.BringIntoView();
            _viewModel.WorkspaceActionStatus = Current("Markup factors are organized under Settings → Markups and factors.", "عوامل الربح والأسعار مرتبة في الإعدادات ← عوامل التسعير.");
        };
        rate.EngineeringFieldsRequested += item =>
        {
            _viewModel.SelectedItem = item;
            // Structured-rate items switch the sort to System and open tab 1 for mechanical items
            // and tab 2 for every other discipline; other items open the engineering fields
            // dialog, and a null dialog is skipped.
            if (item.IsStructuredRateCapable)
            {
                _viewModel.SelectedTenderSortMode = TenderSortMode.System;
                TenderWorkspaceTabs.SelectedIndex = item.Discipline == MepDiscipline.Mechanical ? 1 : 2;
            }
            else
            {
                EngineeringFieldsDialog(item)?.ShowDialog();
            }
        };
        // These locals are shared by the tab handler, which captures the grid's position, and
        // RestoreNavigation, which replays it; each call of this method gets its own set.
        var rateWasFull = false;
        DataGridCellInfo savedCell = default;
        IReadOnlyList<DataGridCellInfo> savedSelection = Array.Empty<DataGridCellInfo>();
        double savedVertical = 0, savedHorizontal = 0;
        void RestoreNavigation()
        {
            // Input priority queues the restore behind pending data binding, render and loaded
            // work, so it runs on the rebuilt grid.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                // When the analysis control restores a requested row, that result wins and nothing
                // else is restored.
                if (analysis.TryRestoreRequestedRow(grid))
                {
                    return;
                }
                if (IsElementValid(grid) && grid.Items.Contains(_viewModel.SelectedItem))
                {
                    if (!ReferenceEquals(grid.SelectedItem, _viewModel.SelectedItem)) grid.SelectedItem = _viewModel.SelectedItem;
                    // Falls back to the first column of the selected item only when no valid cell
                    // was saved.
                    if (!savedCell.IsValid && (savedCell.Column is null || grid.Columns.Contains(savedCell.Column))) grid.CurrentCell = new DataGridCellInfo(_viewModel.SelectedItem!, grid.Columns[0]);
                }
                if (savedCell.IsValid && (savedCell.Column is null || grid.Columns.Contains(savedCell.Column)) && grid.Items.Contains(savedCell.Item)) grid.CurrentCell = savedCell;
                // A full-row selection is restored only with 5 to 50 saved cells whose columns
                // still exist and whose items are all distinct: 3 cells or 60 cells are left
                // alone.
                if (grid.SelectionUnit == DataGridSelectionUnit.FullRow && savedSelection.Count > 4 && savedSelection.Count <= 50
                    && savedSelection.All(cell => cell.Column is null || grid.Columns.Contains(cell.Column)) && savedSelection.Select(cell => cell.Item).Distinct().Count() == savedSelection.Count)
                {
                    grid.UnselectAllCells(); foreach (var cell in savedSelection) grid.SelectedCells.Add(cell);
                }
                // The same saved offsets are applied to every ScrollViewer inside the grid.
                foreach (var scroller in grid.FindVisualChildren<ScrollViewer>()) { scroller.ScrollToVerticalOffset(savedVertical); scroller.ScrollToHorizontalOffset(savedHorizontal); }
            });
        }
        rate.PresentationChanged += () =>
        {
            // Remembers whether the rate panel was expanded, which later decides whether a tab
            // switch may overwrite the status text.
            rateWasFull = rate.IsExpanded;
            RestoreNavigation();
        };


        tabs.SelectionChanged += (_, e) =>
        {
            // SelectionChanged also bubbles up from selectors nested inside the tabs, so only
            // events raised by this tab control itself are handled.
            if (!ReferenceEquals(e.OriginalSource, tabs)) return;
            // Nothing happens without a selected tender or when that tender has no scope for this
            // tab's discipline.
            if (_viewModel.SelectedTender is null || (mechanical ? !_viewModel.SelectedTender.HasMechanicalScope : !_viewModel.SelectedTender.HasElectricalScope)) return;
            // The rate editor is aborted before the cell, selection and scroll offsets are
            // captured.
            rate.AbortEditor(false);
            savedCell = grid.CurrentCell;
            savedSelection = grid.SelectionUnit == DataGridSelectionUnit.FullRow ? grid.SelectedCells.ToArray() : Array.Empty<DataGridCellInfo>();
            // With several scroll viewers, the offsets of the last one found are kept.
            foreach (var scroller in grid.FindVisualChildren<ScrollViewer>()) { savedVertical = scroller.VerticalOffset; savedHorizontal = scroller.HorizontalOffset; }
            grid.IsEnabled = false;
            // Tab index 1 sorts mechanical items and any other index sorts electrical ones, with
            // the grid disabled during the change.
            _viewModel.SelectedTenderSortMode = tabs.SelectedIndex == 1 ? TenderSortMode.Mechanical : TenderSortMode.Electrical;
            grid.IsEnabled = true;
            // The first breakdown item becomes selected only when nothing is selected yet.
            _viewModel.SelectedItem ??= _viewModel.BreakdownItems.FirstOrDefault();
            grid.ItemsSource = _viewModel.BreakdownItems; UpdateDisciplineColumns(grid);
            if (_viewModel.SelectedItem is not null) grid.CurrentCell = new DataGridCellInfo(_viewModel.SelectedItem, grid.Columns[0]);
            RestoreNavigation();
            // The change status is shown only if the rate panel was not expanded at its last
            // presentation change.
            if (!rateWasFull) _viewModel.WorkspaceActionStatus = _viewModel.TenderChangeStatusText;
        };
    }

    // From MainWindow.EngineeringWorkspace.cs InitializeEngineeringWorkspace and RefreshEngineeringWorkspaceHeaders: the
    // engineering version's content of each discipline's second tab, a scope add-on list (ScopeWorkspaceControl,
    // which exists nowhere). ConfigureTenderWorkspace (.TenderColumns) puts the tender version there, the pricing review
    // (TenderAnalysisWorkspaceControl) that the tab's "Analysis" / "Pricing review" captions name.
    private void InitializeEngineeringScopeTabs()
    {
        // One control per discipline; both send OpenScopeRequested to the same drawer handler
        // before being placed in their hosts and given the current language.
        _mechanicalScope = new ScopeWorkspaceControl(_viewModel, MepDiscipline.Mechanical, IsArabic);
        _electricalScope = new ScopeWorkspaceControl(_viewModel, MepDiscipline.Electrical, IsArabic);
        _mechanicalScope.OpenScopeRequested += OpenScopeDrawer;
        _electricalScope.OpenScopeRequested += OpenScopeDrawer;
        MechanicalScopeHost.Content = _mechanicalScope;
        ElectricalScopeHost.Content = _electricalScope;
        _mechanicalScope.SetLanguage(IsArabic); _electricalScope.SetLanguage(IsArabic);
    }

    // From MainWindow.BreakdownFullScreen.cs: another version's window key handler (arrow-key motion navigation through
    // OpenMotionNavigationAsync, ResetMotionInactivityTimer and the T quote-currency toggle TryToggleQuoteCurrency,
    // which exist nowhere). MainWindow.WindowEvents.cs Window_PreviewKeyDown is the one the window wires.
    private async void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F11)
        {
            // F11 leaves full screen whenever a full-screen page is set; otherwise it enters full
            // screen only from the Mechanical or Electrical page.
            if (_fullScreenBreakdownPage is AppPage fullScreenPage)
                ExitBreakdownFullScreen();
            else if (_currentPage is AppPage page && page is AppPage.Mechanical or AppPage.Electrical)
                EnterBreakdownFullScreen(page);
            e.Handled = true;
            return;
        }

        // These keys reset the inactivity timer without being marked handled, so the checks below
        // still see them.
        if (e.Key is Key.Left or Key.Right or Key.Space or Key.Enter or Key.T)
            ResetMotionInactivityTimer();

        // Unmodified Left opens the navigation only while it is closed, and Right acts only while
        // it is open, unless the focused element uses arrow keys itself; true is passed for Left.
        if (e.Key is Key.Left or Key.Right &&
            Keyboard.Modifiers == ModifierKeys.None &&
            !UsesNativeArrowKeys(e.OriginalSource as DependencyObject ?? Keyboard.FocusedElement as DependencyObject) &&
            (e.Key == Key.Left ? _navigationState == NavigationMotionState.Closed : _navigationState == NavigationMotionState.Open))
        {
            await OpenMotionNavigationAsync(e.Key == Key.Left);
            e.Handled = true;
            return;
        }

        // Global arrow navigation gets the key next and ends handling when it takes it.
        if (TryHandleGlobalArrowNavigation(e))
            return;


        // Space or Enter closes open navigation, except when focus is inside the navigation panel
        // or in text editing.
        if ((e.Key == Key.Space || e.Key == Key.Enter) &&
            _navigationState == NavigationMotionState.Open &&
            !(MotionNavigationPanel?.IsKeyboardFocusWithin ?? false) &&
            !UsesNativeTextEditing(e.OriginalSource as DependencyObject ?? Keyboard.FocusedElement as DependencyObject))
        {
            CloseMotionNavigation();
            e.Handled = true;
            return;
        }

        // Unmodified T toggles the quote currency unless focus is in text editing.
        if (e.Key == Key.T &&
            Keyboard.Modifiers == ModifierKeys.None &&
            !UsesNativeTextEditing(e.OriginalSource as DependencyObject ?? Keyboard.FocusedElement as DependencyObject))
        {
            TryToggleQuoteCurrency();
            e.Handled = true;
            return;
        }

        // Escape is left alone when the focused element handles Escape itself.
        if (e.Key != Key.Escape || UsesNativeEscapeHandling(e.OriginalSource as DependencyObject ?? Keyboard.FocusedElement as DependencyObject))
            return;

        // Escape first tries to return to the small window and only asks to confirm exit when that
        // does not happen.
        if (ReturnToSmallWindowFromEscape())
        {
            e.Handled = true;
            return;
        }

        ConfirmExitFromEscape();
        e.Handled = true;
    }

    // From MainWindow.xaml.cs: another version's workspace-bookmark restore (WorkspacePage, SelectPage and the
    // bookmark's section indexes exist nowhere). MainWindow.WindowEvents.cs SettingsLoaded is the one Loaded runs.
    private async void SettingsLoaded(object sender, RoutedEventArgs e)
    {
        // The badge is refreshed before any settings work, including when the workspace is not
        // remembered.
        RefreshNotificationBadge();
        if (!preferences.RememberWorkspace) { settingsReady = true; return; }
        try
        {
            // Settings load on the thread pool; the await resumes on the UI thread, where the tabs
            // and page are set.
            var opened = await Task.Run(applicationSettings.Load);
            var bookmark = opened.WorkspaceBookmark;
            // A bookmark applies only to the same project and only when its page name parses as a
            // WorkspacePage.
            if (bookmark is not null && bookmark.ProjectId == _viewModel.State.ProjectId
                && Enum.TryParse<WorkspacePage>(bookmark.CurrentPage, out var page))
            {
                // The flag stays raised while the section tabs and page change, and the finally
                // clears it whatever happens.
                _restoringSettings = true;
                MechanicalWorkspaceTabs.SelectedIndex = bookmark.MechanicalSectionIndex;
                ElectricalWorkspaceTabs.SelectedIndex = bookmark.ElectricalSectionIndex;
                SelectPage(page);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        finally { _restoringSettings = false; settingsReady = true; }
    }

    // From MainWindow.EngineeringWorkspace.cs (ConfigureEngineeringRibbon): another version's ribbon hover, which sized a first
    // column of the breakdown page at 92 or 148 pixels. This program's pages have one column that holds the ribbon
    // itself, the workspace tabs and their overlays, so no page column can take these widths (and without column
    // definitions the hover, a ribbon click or Ctrl+F threw ArgumentOutOfRangeException).
    private void WidenRibbonPageColumn(Grid page, Border ribbon)
    {
        // The column is 148 pixels while hovered or focused and 92 otherwise; the last event wins,
        // so leaving with the mouse narrows it even while keyboard focus stays inside.
        ribbon.MouseEnter += (_, _) => page.ColumnDefinitions[0].Width = new GridLength(148);
        ribbon.MouseLeave += (_, _) => page.ColumnDefinitions[0].Width = new GridLength(92);
        ribbon.IsKeyboardFocusWithinChanged += (_, _) => page.ColumnDefinitions[0].Width = new GridLength(ribbon.IsKeyboardFocusWithin ? 148 : 92);
    }
}
