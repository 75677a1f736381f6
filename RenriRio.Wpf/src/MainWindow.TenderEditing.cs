/*
 * Handles editing in the tender breakdown grids of the main window. A direct cell edit is checked
 * first: the text is either evaluated as worksheet input or pushed through its binding. The edit
 * is then committed later on the dispatcher as a single before/after change. Spreadsheet paste
 * goes to the worksheet workspace mapped to the grid, and System and work-stage cells open a popup
 * editor that applies an engineering override. The context drawer and footer are restyled, and
 * initialization wires everything together. The pending edit in _tenderCellEdit and the
 * grid-to-workspace map _complexWorkspaces are the state these paths share.
 */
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
    /// Acts only on the edit held in _tenderCellEdit, whose State snapshot serves both to restore
    /// the item and as the "before" side of the committed change.
    /// </summary>
    private void CompleteTenderCellEdit(object sender, DataGridCellEditEndingEventArgs e)
    {
        // For the Unit text column of a grid that has a worksheet workspace, the pending edit is
        // dropped and nothing is restored or committed here.
        if (sender is DataGrid grid
            && _complexWorkspaces.ContainsKey(grid)
            && e.Column is DataGridTextColumn { Binding: System.Windows.Data.Binding { Path.Path: "Unit" } })
        {
            _tenderCellEdit = null;
            return;
        }
        // A missing pending edit, a row that is not a BoqItem, or a different item instance means
        // the event is not for the tracked edit, so _tenderCellEdit is left as it is.
        if (_tenderCellEdit is not { } pending || e.Row.Item is not BoqItem item || !ReferenceEquals(item, pending.Item)) return;

        if (e.EditAction == DataGridEditAction.Cancel)
        {
            // DataGrid cancellation must not leak typed text into the BOQ.
            pending.State.Restore(item);
            _tenderCellEdit = null;
            return;
        }

        // Only text-box editors are checked; any other editing element goes straight to the
        // deferred commit.
        if (e.EditingElement is TextBox textBox)
        {
            var editedText = textBox.Text;
            // Worksheet columns evaluate the raw text themselves. Blank text is turned into an
            // ArgumentException so it takes the same path as bad input: "  " → throw → restore the
            // snapshot → report the message.
            if (e.Column is TenderNumericColumn column && column.WorksheetEvaluate is not null)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(editedText))
                        throw new ArgumentException("Empty input cancelled; the previous value was preserved.");
                    column.WorksheetEvaluate(item, editedText);
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or OverflowException)
                {
                    pending.State.Restore(item);
                    _tenderCellEdit = null;
                    // Clearing the validation error and re-reading the restored source value keeps
                    // the editor from showing the rejected text.
                    if (textBox.GetBindingExpression(TextBox.TextProperty) is { } invalidBinding)
                    {
                        Validation.ClearInvalid(invalidBinding);
                        invalidBinding.UpdateTarget();
                    }
                    _viewModel.ReportBreakdownInputIssue(ex.Message);
                    return;
                }
            }
            textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            // A binding validation error cancels the end of the edit, so the cell stays in edit
            // mode and _tenderCellEdit stays set, which lets a later attempt still commit.
            if (Validation.GetHasError(textBox)) { e.Cancel = true; return; }
            if (e.Column is TenderNumericColumn rememberedColumn)
            {
                // Reached only after evaluation and binding both succeeded, so only accepted text
                // is remembered.
                rememberedColumn.RememberInput(item, editedText);
            }
            // Editing the Supplier column marks that supplier as manually approved.
            if (e.Column.SortMemberPath == "Supplier") item.SupplierManuallyApproved = true;
        }

        // The pending edit is cleared and the "after" state captured now, before the deferred
        // commit runs.
        _tenderCellEdit = null;
        var after = TenderItemEditState.Capture(item);
        // Runs at DataBind priority, after the grid has finished ending the edit. If the commit
        // throws, the item goes back to its snapshot and the message is reported; the visible
        // totals are refreshed either way.
        _ = Dispatcher.BeginInvoke(() =>
        {
            try { _viewModel.CommitTenderChanges([new TenderItemChange(item, pending.State, after)], "Direct cell edit"); }
            catch (Exception ex) { pending.State.Restore(item); _viewModel.ReportBreakdownInputIssue(ex.Message); }
            if (sender is DataGrid currentGrid)
                RefreshVisibleBreakdownTotals(currentGrid);
        }, DispatcherPriority.DataBind);
    }

    private void PasteTenderCells(DataGrid grid)
    {
        // Started without awaiting; when the grid has a workspace, the running task is handed to
        // it to track.
        var operation = PasteTenderCellsAsync(grid);
        if (_complexWorkspaces.TryGetValue(grid, out var workspace))
        {
            workspace.TrackPaste(operation);
        }
    }

    private async Task PasteTenderCellsAsync(DataGrid grid)
    {
        CompleteCellEditForRead(grid);
        // The worksheet control owns the spreadsheet paste: it checks every target cell first and
        // applies the block as one undoable edit, or refuses it whole with a reason.
        if (!_complexWorkspaces.TryGetValue(grid, out var workspace)) return;
        // Paste failures are reported as a breakdown input issue, so the tracked task does not
        // fault.
        try { await workspace.PasteSpreadsheetTextAsync(System.Windows.Clipboard.GetText()); }
        catch (Exception ex) { _viewModel.ReportBreakdownInputIssue(ex.Message); }
    }

    /// <summary>
    /// Builds a read-only template column that shows the property value on a flat button. The grid
    /// never opens an in-cell editor for it; changes go through the popup. Work-stage values pass
    /// through a localized converter, and any property other than System gets the work-stage
    /// tooltip.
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
            // The click is marked handled so it stops at the cell button.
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
        // No popup opens while the current breakdown cell cannot be committed.
        if (!CommitCurrentBreakdownCell(grid)) return;
        var work = property == nameof(BoqItem.WorkStageDisplay);
        var field = work ? EngineeringOverrideField.WorkStage : EngineeringOverrideField.System;
        var popup = new Popup { PlacementTarget = owner, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true };
        var panel = new StackPanel { Width = 310, Margin = new Thickness(14) };
        panel.Children.Add(EngineeringWorkspaceUi.Text(EngineeringWorkspaceUi.L(IsArabic, work ? "Work stage" : "System", work ? "مرحلة العمل" : "النظام"), 13, true, "#082B58"));
        // Work stage offers the fixed enum names in a non-editable box. System offers the
        // distinct, non-empty, sorted names from the same discipline's list and stays editable for
        // new names; for example "HVAC", "", "Drainage", "HVAC" becomes Drainage, HVAC.
        var values = work
            ? Enum.GetNames<WorkStage>()
            : (item.Discipline == MepDiscipline.Mechanical ? _viewModel.MechanicalItems : _viewModel.ElectricalItems)
                .Select(row => row.System).Where(value => value.Length > 0).Distinct().OrderBy(value => value).ToArray();
        // Work stage is selected by its enum name so it matches the string list.
        var combo = new ComboBox { Style = TenderWorkspaceUi.Style("TenderComboBox"), ItemsSource = values, IsEditable = !work, SelectedItem = work ? item.WorkStage.ToString() : item.System, Margin = new Thickness(0, 8, 0, 8) };
        panel.Children.Add(combo);
        var reason = TenderWorkspaceUi.Input(EngineeringWorkspaceUi.L(IsArabic, "Corrected by estimator in Breakdown", "تم التصحيح بواسطة مهندس التسعير"), "Engineering decision reason");
        panel.Children.Add(reason);
        var error = EngineeringWorkspaceUi.Text("", 11, false, "#A0691E");
        panel.Children.Add(error);
        var apply = TenderWorkspaceUi.Button(EngineeringWorkspaceUi.L(IsArabic, "Apply", "تطبيق"), async () =>
        {
            // On success the popup closes and focus returns to the grid; on failure the message is
            // shown inside the popup, which stays open for another attempt.
            try { await _viewModel.ApplyEngineeringOverrideAsync(item, field, combo.Text, reason.Text, false); popup.IsOpen = false; grid.Focus(); }
            catch (Exception ex) { error.Text = ex.Message; }
        }, null, true);
        apply.Margin = new Thickness(0, 9, 0, 0);
        panel.Children.Add(apply);
        // Escape closes the popup and returns focus to the grid, without applying anything.
        panel.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { popup.IsOpen = false; grid.Focus(); e.Handled = true; } };
        popup.Child = new Border { Child = panel, Background = System.Windows.Media.Brushes.White, BorderBrush = EngineeringWorkspaceUi.Brush("#D8E3F0"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5) };
        // Once the popup opens, the border gets larger rounded corners, an outer margin, a drop
        // shadow and the entry animation.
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
    /// Reworks a drawer built elsewhere. Each part is found by type and grid row and is skipped if
    /// absent: the row-0 title stack, the row-1 details border, the source UniformGrid, and the
    /// footer.
    /// </summary>
    private void ConfigureTenderSourceSurface()
    {
        if ((ContextDrawer.Child as Grid) is not { } drawer) return;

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
            // One-way, so the read-only box never writes back to the item's Description.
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
                // Source cells are flattened into borderless horizontal lines of 11-point text.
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
            var visibility = new System.Windows.Controls.BooleanToVisibilityConverter();
            // Only ProgressBar children and FooterCancelButton are bound; they are visible while
            // IsBusy is true and collapsed otherwise.
            foreach (var footerElement in footer.Children.OfType<FrameworkElement>()
                         .Where(element => element is ProgressBar || element == FooterCancelButton))
                footerElement.SetBinding(UIElement.VisibilityProperty,
                    new System.Windows.Data.Binding(nameof(MainViewModel.IsBusy)) { Converter = visibility });
            FooterCancelButton.Style = TenderWorkspaceUi.Style("TenderButton");
        }
    }

    private TextBlock TenderLabel(string english, string arabic, double size = 11, bool bold = false, string color = "#70849C")
    {
        var text = EngineeringWorkspaceUi.Text(EngineeringWorkspaceUi.L(IsArabic, english, arabic), size, bold, color);
        // The element is kept with both strings, so its text can be set again from the pair.
        _tenderLabels.Add((text, english, arabic));
        return text;
    }

    /// <summary>
    /// The Electrical page maps to the electrical grid, and every other page to the mechanical
    /// grid; a null page is compared as the enum's default value. The result is null when no rate
    /// control is registered for that grid.
    /// </summary>
    private TenderRateBuildUpControl? ActiveTenderRate => _tenderRates.GetValueOrDefault(
        _currentPage.GetValueOrDefault() == AppPage.Electrical ? ElectricalBreakdownGrid : MechanicalBreakdownGrid);

    private void InitializeTenderWorkspace()
    {
        // Both workspaces and the drawer are configured before _tenderReady is set and before any
        // handler is attached. Collection changes only queue a check, while workspace changes and
        // Loaded trigger a full refresh.
        ConfigureTenderWorkspace(mechanical: true);
        ConfigureTenderWorkspace(mechanical: false);
        ConfigureTenderSourceSurface();
        _tenderReady = true;
        _viewModel.MechanicalItems.CollectionChanged += (_, _) => QueueTenderCheck();
        _viewModel.ElectricalItems.CollectionChanged += (_, _) => QueueTenderCheck();
        RefreshTenderWorkspace();
        _viewModel.WorkspaceChanged += (_, _) => RefreshTenderWorkspace();
        Loaded += (_, _) => RefreshTenderWorkspace();
    }

}
