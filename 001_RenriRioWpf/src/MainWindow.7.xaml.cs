using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Wpf.Controls;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Ends a tender-grid cell edit. A cancelled edit, or one that fails worksheet evaluation,
    /// restores the captured pre-edit state. An accepted edit is committed as one undoable change
    /// at DataBind priority, after the grid has pushed its own bindings.
    /// </summary>
    private void CompleteTenderCellEdit(object sender, DataGridCellEditEndingEventArgs e)
    {
        // Unit cells in complex workspaces skip the pending-edit bookkeeping. Only the stored
        // pending edit is dropped, and nothing is restored or committed.
        if (sender is DataGrid grid
            && _complexWorkspaces.ContainsKey(grid)
            && e.Column is DataGridTextColumn { Binding: System.Windows.Data.Binding { Path.Path: "Unit" } })
        {
            _tenderCellEdit = null;
            return;
        }
        // Only the item whose state was captured when editing began is handled. A pending edit for
        // another row is left alone, so it never restores the wrong item.
        if (_tenderCellEdit is not { } pending || e.Row.Item is not BoqItem item || !ReferenceEquals(item, pending.Item)) return;

        if (e.EditAction == DataGridEditAction.Cancel)
        {
            // DataGrid cancellation must not leak typed text into the BOQ.
            pending.State.Restore(item);
            _tenderCellEdit = null;
            return;
        }

        if (e.EditingElement is TextBox textBox)
        {
            var editedText = textBox.Text;
            if (e.Column is TenderNumericColumn column && column.WorksheetEvaluate is not null)
            {
                try
                {
                    // A blank numeric entry is treated as a cancel. Throwing here sends it through
                    // the same restore-and-report path as an invalid formula.
                    if (string.IsNullOrWhiteSpace(editedText))
                        throw new ArgumentException("Empty input cancelled; the previous value was preserved.");
                    column.WorksheetEvaluate(item, editedText);
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or OverflowException)
                {
                    pending.State.Restore(item);
                    _tenderCellEdit = null;
                    // The text box still shows the rejected text. Clearing the validation error
                    // and calling UpdateTarget redisplays the restored value instead of a red
                    // cell.
                    if (textBox.GetBindingExpression(TextBox.TextProperty) is { } invalidBinding)
                    {
                        Validation.ClearInvalid(invalidBinding);
                        invalidBinding.UpdateTarget();
                    }
                    _viewModel.ReportBreakdownInputIssue(ex.Message);
                    return;
                }
            }
            // The binding is pushed by hand so validation runs now. The edit can then be cancelled
            // before anything is remembered or committed.
            textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            if (Validation.GetHasError(textBox)) { e.Cancel = true; return; }
            // The raw typed text is recorded only after it passed validation, so a rejected entry
            // is never remembered.
            if (e.Column is TenderNumericColumn rememberedColumn)
            {
                rememberedColumn.RememberInput(item, editedText);
            }
            // A supplier typed by hand counts as the estimator's own approval.
            if (e.Column.SortMemberPath == "Supplier") item.SupplierManuallyApproved = true;
        }

        _tenderCellEdit = null;
        // The after state is taken now, while the item holds the edited values. The deferred
        // commit then records exactly this edit even if more changes land before it runs.
        var after = TenderItemEditState.Capture(item);
        _ = Dispatcher.BeginInvoke(() =>
        {
            // If the commit throws, the item goes back to its pre-edit state, so the grid never
            // shows a value that has no undo entry.
            try { _viewModel.CommitTenderChanges([new TenderItemChange(item, pending.State, after)], "Direct cell edit"); }
            catch (Exception ex) { pending.State.Restore(item); _viewModel.ReportBreakdownInputIssue(ex.Message); }
            // The sender is checked again inside the deferred call because the totals refresh
            // needs the grid that raised the edit.
            if (sender is DataGrid currentGrid)
                RefreshVisibleBreakdownTotals(currentGrid);
        }, DispatcherPriority.DataBind);
    }

    private void PasteTenderCells(DataGrid grid)
    {
        // The paste task is started first and only handed to a complex workspace when the grid
        // belongs to one. Other grids let it run untracked.
        var operation = PasteTenderCellsAsync(grid);
        if (_complexWorkspaces.TryGetValue(grid, out var workspace))
        {
            workspace.TrackPaste(operation);
        }
    }

    private async Task PasteTenderCellsAsync(DataGrid grid)
    {
        // Any open cell edit is finished before reading, so it cannot land after the paste and
        // overwrite it.
        CompleteCellEditForRead(grid);
        var rows = grid.Items.Cast<BoqItem>().ToArray();
        if (rows.Length == 0) return;
        // With no usable current cell, the paste anchors at the first row and first column.
        if (grid.CurrentCell.Column is null || !rows.Contains(grid.CurrentCell.Item)) { grid.CurrentCell = new DataGridCellInfo(rows[0], grid.Columns[0]); grid.Focus(); }

        var clipboard = System.Windows.Clipboard.GetText();
        // The busy flag covers only clipboard parsing. Task.Yield lets the footer show it before
        // the parse blocks the UI thread.
        _viewModel.WorkspaceBusyMessage = _localization.Text("WorkingOnDocument");
        _viewModel.IsBusy = true;
        await Task.Yield();
        IReadOnlyList<IReadOnlyList<string>> parsed;
        try { parsed = ClipboardTableParser.Parse(clipboard); }
        finally { _viewModel.IsBusy = false; }
        if (parsed.Count == 0) return;

        var width = parsed.Max(row => row.Count);
        // Caps the rectangle, not the filled cells. For example, 500 rows with a widest row of 41
        // gives 20,500 and is refused.
        if (parsed.Count * width > 20_000)
        {
            _viewModel.UpdateStatusText("Paste is larger than 20,000 cells. Import the source file instead.", "أكبر من 20,000 خلية. استورد الملف بدل اللصق.", isError: true);
            return;
        }

        var startRow = Array.IndexOf(rows, grid.CurrentCell.Item as BoqItem ?? rows[0]);
        var startColumn = grid.Columns.IndexOf(grid.CurrentCell.Column);
        if (startRow < 0 || startColumn < 0) return;
        // Only editable text columns inside the pasted width can take values. Read-only columns
        // and template columns such as the system and work stage buttons are skipped.
        var writable = Enumerable.Range(startColumn, width).Where(index => index < grid.Columns.Count && grid.Columns[index].IsReadOnly is false && grid.Columns[index] is TenderEditableTextColumn).ToArray();
        if (writable.Length == 0) { _viewModel.UpdateStatusText("No editable cell found at the paste target.", "لا توجد خلية قابلة للتعديل عند موضع اللصق.", isError: true); return; }

        // One value landing on one writable cell takes the single-cell path below. If that value
        // fails the pre-check, it drops through to the bulk path.
        if (parsed.Count * writable.Length == 1)
        {
            // Single-cell paste must commit the edited item as one undoable step,
            // including BOQ identity, presentation, unit, and collection order.
            var source = parsed[0][0].Trim();
            var originalCell = rows[startRow];
            var column = (TenderEditableTextColumn)grid.Columns[writable[0]];
            if (!column.IsReadOnly
                && (column.SortMemberPath == "WorkStageDisplay"
                    ? Enum.TryParse<WorkStage>(source, true, out _) || _viewModel.WorkStages.Contains(source, StringComparer.OrdinalIgnoreCase)
                    : column.SortMemberPath == "System" ? source.Length > 0 : column.InputValidationPattern is null || System.Text.RegularExpressions.Regex.IsMatch(source, column.InputValidationPattern)))
            {
                var before = TenderItemEditState.Capture(originalCell);
                try
                {
                    // Before and after start equal because the change is applied inside the
                    // callback that CommitTenderChanges runs.
                    _viewModel.CommitTenderChanges([new TenderItemChange(originalCell, before, before)], "Paste cell", column.Header, source, () =>
                    {
                        if (column.ValidateEdit is not null && !column.ValidateEdit(originalCell, source)) throw new ArgumentException($"{column.Header} has an invalid value.");
                        switch (column.SortMemberPath)
                        {
                            case "WorkStageDisplay":
                                // A standard stage name is applied directly. Any other name needs
                                // the custom stage editor to accept it, and is otherwise rejected.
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
                                // Only bill-of-quantities lines accept pasted text. Technical
                                // review rows raise an error, which is reported as an input issue.
                                if (!BoqItemIdentity.IsBillOfQuantitiesLine(originalCell))
                                    throw new ArgumentException("Technical review rows are advisory only and cannot be pasted into Billable Items.");
                                column.WritableText(originalCell, source);
                                BoqItemIdentity.RefreshIfSourceEdited(originalCell, column.SortMemberPath);
                                if (originalCell.IsManuallyAdded) _viewModel.RecalculateTotals();
                                break;
                        }
                    });
                }
                catch (ArgumentException ex) { _viewModel.ReportBreakdownInputIssue(ex.Message); }
                return;
            }
        }

        // One token ties the dependent recalculation, its replay and the source-impact refresh to
        // this paste.
        var redoToken = Guid.NewGuid();
        Action<bool> replayPaste = redo => _viewModel.RecalculateDependents([redoToken]);
        var pasted = 0;
        var skippedColumns = 0;
        var issue = "";
        var changes = new List<TenderItemChange>();
        var assignments = new List<(BoqItem Row, TenderEditableTextColumn Column, string Value)>();
        var sourceEdited = false;
        for (var row = 0; row < parsed.Count && startRow + row < rows.Length; row++)
        {
            for (var offset = 0; offset < parsed[row].Count; offset++)
            {
                // Each pasted column goes to the first writable column at or beyond its offset.
                // When none is found, FirstOrDefault returns 0 and the cell counts as skipped.
                var column = writable.FirstOrDefault(index => index >= startColumn + offset);
                if (column == 0 || grid.Columns[column] is not TenderEditableTextColumn editableColumn) { skippedColumns++; continue; }
                var rememberedRow = rows[startRow + row];
                var before = TenderItemEditState.Capture(rememberedRow);
                // A value that fails is skipped, but the rest keep pasting. Only the last failing
                // column's message is kept for the report.
                if (!Set(rememberedRow, editableColumn, parsed[row][offset]))
                {
                    issue = $"{editableColumn.Header} expects a numeric value.";
                    continue;
                }
                // If any pasted column changes how a row is presented, the rows get an identity
                // refresh after the commit.
                sourceEdited |= editableColumn.RefreshesPresentationIdentity;
                changes.Add(new(rememberedRow, before, TenderItemEditState.Capture(rememberedRow)));
                pasted++;
            }
        }
        // The values are already written by Set. The action replays the recorded assignments and
        // the dependent recalculation so redo can apply them again.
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
        if (sourceEdited)
        {
            foreach (var changed in changes.Select(change => change.After.Item))
                BoqItemIdentity.RefreshIfSourceEdited(changed, "Description");
            _viewModel.RefreshSourceImpact([redoToken], replayPaste, pasteState);
        }
        _viewModel.UpdateStatusText(
            $"Pasted {pasted:#,##0} engineering cell(s)." + (skippedColumns == 0 ? "" : $" {skippedColumns} cell(s) were outside writable columns."),
            $"تم لصق {pasted:#,##0} خلية هندسية." + (skippedColumns == 0 ? "" : $" {skippedColumns} خلية خارج الأعمدة القابلة للكتابة."));
        // When nothing pasted, the message also suggests selecting a cell in the failing column
        // first.
        if (issue.Length > 0) _viewModel.ReportBreakdownInputIssue(issue + (pasted == 0 ? " Select a cell in that column before pasting." : ""));


        // Writes one pasted value into a row and returns false when the value does not fit the
        // column. Every accepted value is logged in assignments for redo.
        bool Set(BoqItem row, TenderEditableTextColumn column, string value)
        {
            if (column is TenderNumericColumn numericColumn && numericColumn.WorksheetEvaluate is not null)
            {
                string cell;
                // Plain numbers are stored in invariant form with thousands commas removed. For
                // example, "1,250.5" becomes "1250.5".
                if (double.TryParse(value.Replace(",", ""), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var literal))
                    cell = literal.ToString(System.Globalization.CultureInfo.InvariantCulture);
                else if (value.StartsWith("=", StringComparison.Ordinal) || double.TryParse(value.Replace("مربع", "").Replace(",", "").Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.GetCultureInfo("ar-SA"), out _))
                    cell = value;
                else return false;
                // A pasted W/L/H cell is a quantity formula requiring recalculation even if
                // a stale toggle state was restored from before.
                if (numericColumn.WorksheetRole == WorksheetNumberRole.Quantity) row.HasManualQuantityOverride = false;
                numericColumn.WorksheetEvaluate(row, cell);
                numericColumn.RememberInput(row, value);
                return true;
            }
            // A stage value that splits into more than three parts on a comma, semicolon or tab is
            // treated as delimited text, not a stage name, and is refused.
            if (column.SortMemberPath == "WorkStageDisplay")
            {
                var resolvesToStage = Enum.TryParse<WorkStage>(value, true, out var standardStage) || _viewModel.WorkStages.Contains(value, StringComparer.OrdinalIgnoreCase);
                var dialect = new[] { ",", ";", "\t" }.MaxBy(separator => value.Split(separator).Length) is { } bestSeparator && value.Split(bestSeparator).Length > 3;
                if (!resolvesToStage || dialect) return false;
            }
            if (column.SortMemberPath == "System" && value.Length == 0) return false;
            if (column.SortMemberPath == "WorkStageDisplay")
            {
                // Names outside the enum map to stage codes from 16 upward by their index in the
                // custom catalogue. An unknown name gives IndexOf -1, which becomes 15.
                if (Enum.TryParse<WorkStage>(value, true, out var standardStage))
                    _viewModel.SetWorkStage(row, standardStage);
                else
                    row.WorkStage = (WorkStage)RenriRio.Core.UseCases.CustomWorkStageCatalog.All.IndexOf(value) + 16;
            }
            else column.WritableText(row, value);
            if (column.SortMemberPath == "Supplier") row.SupplierManuallyApproved = true;
            // Totals are recalculated for manually added rows, except when only number, unit or
            // billable fields change.
            if (row.IsManuallyAdded && column.SortMemberPath is not ("Unit" or "Number" or "SourcePresentationNumber" or "IsBillable"))
                _viewModel.RecalculateTotals();
            assignments.Add((row, column, value));
            return true;
        }
    }

    /// <summary>
    /// Builds a read-only column whose cells are buttons. Clicking one opens the system or work
    /// stage editor, so typing never edits these values in the grid.
    /// </summary>
    private DataGridColumn TenderEngineeringColumn(DataGrid grid, string property, string header, double width)
    {
        var factory = new FrameworkElementFactory(typeof(Button));
        var style = new Style(typeof(Button), TenderWorkspaceUi.Style("TenderButton"));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(9, 4, 6, 4)));
        style.Setters.Add(new Setter(Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent));
        factory.SetValue(FrameworkElement.StyleProperty, style);
        factory.SetBinding(ContentControl.ContentProperty, new System.Windows.Data.Binding(property) { Converter = property == nameof(BoqItem.WorkStageDisplay) ? new WorkStageUiConverter(_localization) : null });
        factory.SetValue(ToolTipProperty, property == nameof(BoqItem.System) ? "Edit system · F2" : "Edit work stage · F2");
        factory.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((sender, e) =>
        {
            if (sender is Button { DataContext: BoqItem item }) OpenTenderEngineeringEditor(grid, item, property, (UIElement)sender);
            e.Handled = true;
        }));
        return new DataGridTemplateColumn
        {
            Header = header, SortMemberPath = property, Width = width, MinWidth = 86, IsReadOnly = true,
            HeaderStyle = TenderWorkspaceUi.Style("TenderGridHeader"), CellStyle = TenderWorkspaceUi.Style("TenderGridCell"),
            CellTemplate = new DataTemplate { VisualTree = factory }
        };
    }

    private void OpenTenderEngineeringEditor(DataGrid grid, BoqItem item, string property, System.Windows.UIElement owner)
    {
        // The popup opens only after the current grid cell commits. An edit that cannot commit
        // stops the popup from opening.
        if (!CommitCurrentBreakdownCell(grid)) return;
        var work = property == nameof(BoqItem.WorkStageDisplay);
        var field = work ? EngineeringOverrideField.WorkStage : EngineeringOverrideField.System;
        var popup = new Popup { PlacementTarget = owner, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true };
        var panel = new StackPanel { Width = 310, Margin = new Thickness(14) };
        panel.Children.Add(EngineeringWorkspaceUi.Text(EngineeringWorkspaceUi.L(IsArabic, work ? "Work stage" : "System", work ? "مرحلة العمل" : "النظام"), 13, true, "#082B58"));
        // Work stages are offered from the enum and cannot be typed. Systems are taken from the
        // item's discipline, ignoring empty ones, and can be typed freely.
        var values = work
            ? Enum.GetNames<WorkStage>()
            : (item.Discipline == MepDiscipline.Mechanical ? _viewModel.MechanicalItems : _viewModel.ElectricalItems)
                .Select(row => row.System).Where(value => value.Length > 0).Distinct().OrderBy(value => value).ToArray();
        var combo = new ComboBox { Style = TenderWorkspaceUi.Style("TenderComboBox"), ItemsSource = values, IsEditable = !work, SelectedItem = work ? item.WorkStage.ToString() : item.System, Margin = new Thickness(0, 8, 0, 8) };
        panel.Children.Add(combo);
        var reason = TenderWorkspaceUi.Input(EngineeringWorkspaceUi.L(IsArabic, "Corrected by estimator in Breakdown", "تم التصحيح بواسطة مهندس التسعير"), "Engineering decision reason");
        panel.Children.Add(reason);
        var error = EngineeringWorkspaceUi.Text("", 11, false, "#A0691E");
        panel.Children.Add(error);
        var apply = TenderWorkspaceUi.Button(EngineeringWorkspaceUi.L(IsArabic, "Apply", "تطبيق"), async () =>
        {
            // The popup stays open on failure and shows the error message, so the estimator can
            // correct the entry.
            try { await _viewModel.ApplyEngineeringOverrideAsync(item, field, combo.Text, reason.Text, false); popup.IsOpen = false; grid.Focus(); }
            catch (Exception ex) { error.Text = ex.Message; }
        }, null, true);
        apply.Margin = new Thickness(0, 9, 0, 0);
        panel.Children.Add(apply);
        panel.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { popup.IsOpen = false; grid.Focus(); e.Handled = true; } };
        popup.Child = new Border { Child = panel, Background = System.Windows.Media.Brushes.White, BorderBrush = EngineeringWorkspaceUi.Brush("#D8E3F0"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5) };
        // Rounding, shadow and animation are applied once the popup is open, so they style the
        // live border.
        popup.Opened += (_, _) =>
        {
            if (popup.Child is Border { } floatingPanel)
            {
                floatingPanel.CornerRadius = new CornerRadius(12);
                floatingPanel.Margin = new Thickness(14);
                floatingPanel.Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = System.Windows.Media.Color.FromRgb(6, 25, 66), BlurRadius = 24, ShadowDepth = 5, Opacity = .24 };
                ModernWorkspacePopup.AnimateIn(floatingPanel);
            }
        };
        popup.IsOpen = true;
        combo.Focus();
    }

    /// <summary>
    /// Restyles the source drawer in place by finding its children by row and type. Any part not
    /// found is left unchanged.
    /// </summary>
    private void ConfigureTenderSourceSurface()
    {
        if ((ContextDrawer.Child as Grid) is not { } drawer) return;

        // Replacing the title rows registers them through TenderLabel, so a language switch can
        // relabel them.
        if (drawer.Children.OfType<Grid>().FirstOrDefault(child => Grid.GetRow(child) == 0) is { } header &&
            header.Children.OfType<StackPanel>().FirstOrDefault() is { } titleStack)
        {
            titleStack.Children.Clear();
            titleStack.Children.Add(TenderLabel("SOURCE TRACEABILITY", "تتبع المصدر", 9, true, "#70849C"));
            titleStack.Children.Add(TenderLabel(
                "Sources & engineering evidence",
                "المصادر والأدلة الهندسية",
                18, true, "#08244A"));
        }

        if (drawer.Children.OfType<Border>().FirstOrDefault(child => Grid.GetRow(child) == 1) is { } details)
        {
            var description = TenderWorkspaceUi.Input("", null);
            description.IsReadOnly = true;
            description.AcceptsReturn = true;
            description.TextWrapping = TextWrapping.Wrap;
            description.MinHeight = 48;
            description.MaxHeight = 112;
            description.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            description.BorderThickness = new Thickness(0);
            description.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding(nameof(BoqItem.Description)) { Mode = System.Windows.Data.BindingMode.OneWay });
            details.Child = description;
            details.Padding = new Thickness(0, 6, 0, 6);
            details.Margin = new Thickness(0, 5, 0, 5);
        }

        if (drawer.Children.OfType<UniformGrid>().FirstOrDefault() is { } sourceGrid)
        {
            sourceGrid.Margin = new Thickness(0, 0, 0, 8);
            foreach (var cell in sourceGrid.Children.OfType<Border>())
            {
                cell.Style = TenderWorkspaceUi.Style("TenderSurface");
                cell.BorderThickness = new Thickness(0);
                cell.Padding = new Thickness(0);
                cell.Margin = new Thickness(0);
                cell.Effect = null;
                if (cell.Child is StackPanel { } line)
                {
                    line.Orientation = Orientation.Horizontal;
                    foreach (var text in line.Children.OfType<TextBlock>())
                    {
                        text.FontSize = 11;
                        text.Margin = new Thickness(0, 0, 14, 0);
                    }
                }
            }
        }

        if ((ShellFooter.Child as Grid) is { } footer)
        {
            // The footer progress bar and cancel button are shown only while IsBusy is true.
            var visibility = new System.Windows.Controls.BooleanToVisibilityConverter();
            foreach (var footerElement in footer.Children.OfType<FrameworkElement>()
                         .Where(element => element is ProgressBar || element == FooterCancelButton))
                footerElement.SetBinding(UIElement.VisibilityProperty,
                    new System.Windows.Data.Binding(nameof(MainViewModel.IsBusy)) { Converter = visibility });
            FooterCancelButton.Style = TenderWorkspaceUi.Style("TenderButton");
        }
    }

    /// <summary>
    /// Records both language texts with the label so its text can be switched later.
    /// </summary>
    private TextBlock TenderLabel(string english, string arabic, double size = 11, bool bold = false, string color = "#70849C")
    {
        var text = EngineeringWorkspaceUi.Text(EngineeringWorkspaceUi.L(IsArabic, english, arabic), size, bold, color);
        _tenderLabels.Add((text, english, arabic));
        return text;
    }

    private TenderRateBuildUpControl? ActiveTenderRate => _tenderRates.GetValueOrDefault(
        _currentPage.GetValueOrDefault() == AppPage.Electrical ? ElectricalBreakdownGrid : MechanicalBreakdownGrid);

    private void InitializeTenderWorkspace()
    {
        ConfigureTenderWorkspace(isMechanical: true);
        ConfigureTenderWorkspace(isMechanical: false);
        ConfigureTenderSourceSurface();
        // The ready flag is set only after both workspaces and the drawer are built, before any
        // refresh or change handler can run.
        _tenderReady = true;
        _viewModel.MechanicalItems.CollectionChanged += (_, _) => QueueTenderCheck();
        _viewModel.ElectricalItems.CollectionChanged += (_, _) => QueueTenderCheck();
        RefreshTenderWorkspace();
        _viewModel.WorkspaceChanged += (_, _) => RefreshTenderWorkspace();
        Loaded += (_, _) => RefreshTenderWorkspace();
    }

}
