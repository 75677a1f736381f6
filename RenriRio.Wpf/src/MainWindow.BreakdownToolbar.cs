/*
 * Builds and drives the Mechanical and Electrical breakdown grids of the main window: custom
 * template columns, the per-row buttons, the responsive toolbar, the selection bar, filters and
 * the manual-entry workspace. Most toolbar handlers find their discipline by parsing the sender's
 * string Tag through TryDiscipline, then pick that discipline's grid or controls and pass the work
 * to the shared view model. Grid selection goes to the view model first and then drives the
 * selection bar and footer text. Row buttons find their BoqItem from a bound Tag or the row
 * DataContext and open the knowledge dialog or the cost database search.
 */
using RenriRio.Core.Abstractions;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Data;
using RenriRio.Infrastructure.Persistence;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace RenriRio.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Adds a read-only star-sized column whose cell stacks the bold description over a smaller
    /// grey specification line. Both lines wrap, trim with an ellipsis and carry the full text as a
    /// tooltip. A template column has no sort path of its own, so SortMemberPath makes header
    /// clicks sort by Description.
    /// </summary>
    private static void AddDescriptionColumn(DataGrid grid, Style headerStyle)
    {
        FrameworkElementFactory stack = new(typeof(StackPanel));
        stack.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 4, 6, 4));
        FrameworkElementFactory title = new(typeof(TextBlock));
        title.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(ImportedRow.Description)));
        title.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        title.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        title.SetBinding(ToolTipProperty, new System.Windows.Data.Binding(nameof(ImportedRow.Description)));
        title.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(8, 36, 74)));
        title.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        stack.AppendChild(title);
        FrameworkElementFactory specification = new(typeof(TextBlock));
        specification.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(ImportedRow.Specification)));
        specification.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        specification.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        specification.SetBinding(ToolTipProperty, new System.Windows.Data.Binding(nameof(ImportedRow.Specification)));
        specification.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(96, 115, 139)));
        specification.SetValue(TextBlock.FontSizeProperty, 11.0);
        specification.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 2, 0, 0));
        stack.AppendChild(specification);
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "DESCRIPTION\n(SPECIFICATION)",
            Width = new DataGridLength(3, DataGridLengthUnitType.Star),
            MinWidth = 240,
            IsReadOnly = true,
            HeaderStyle = headerStyle,
            SortMemberPath = nameof(ImportedRow.Description),
            CellTemplate = new DataTemplate { VisualTree = stack }
            });
    }

    /// <summary>
    /// Adds a narrow INFO button column for opening the knowledge dialog. When itemBinding is null
    /// the Tag stays unbound, and KnowledgeButton_Click then falls back to the row's DataContext to
    /// find the item. The Click handler is registered on the factory, so every button the template
    /// generates is wired to it.
    /// </summary>
    private void AddKnowledgeColumn(DataGrid grid, string? itemBinding)
    {
        var button = new FrameworkElementFactory(typeof(System.Windows.Controls.Button));
        button.SetValue(ContentControl.ContentProperty, "INFO");
        button.SetValue(Control.FontSizeProperty, 9.0);
        button.SetValue(Control.FontWeightProperty, FontWeights.SemiBold);
        button.SetValue(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(8, 108, 255)));
        button.SetValue(ToolTipProperty, _localization.T("MEP Knowledge"));
        button.SetValue(Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
        button.SetValue(Control.BorderThicknessProperty, new Thickness(0));
        button.SetValue(Control.CursorProperty, System.Windows.Input.Cursors.Hand);
        if (itemBinding is not null)
        {
            button.SetBinding(FrameworkElement.TagProperty, new System.Windows.Data.Binding(itemBinding));
        }
        button.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(KnowledgeButton_Click));
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "MEP\nKnowledge",
            Width = 72,
            IsReadOnly = true,
            CellTemplate = new DataTemplate { VisualTree = button }
        });
    }

    private async void KnowledgeButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button button)
        {
            return;
        }

        // The item is looked up in order: the bound Tag, a BoqItem DataContext, then the Item of
        // an ImportedRow DataContext. A row matching none of these opens nothing.
        BoqItem? item = button.Tag as BoqItem ??
                        button.DataContext as BoqItem ??
                        (button.DataContext as ImportedRow)?.Item;
        if (item is not null)
        {
            await OpenKnowledgeAsync(item);
        }
        e.Handled = true;
    }

    private void SourceButton_Click(object sender, RoutedEventArgs e)
    {
        // Only a button whose DataContext is a BoqItem opens the source drawer. The event is
        // marked handled either way.
        if (sender is System.Windows.Controls.Button { DataContext: BoqItem item })
        {
            OpenSourceDrawer(item);
        }
        e.Handled = true;
    }

    private async void RfqItemCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.CheckBox { DataContext: BoqItem item })
        {
            // The view model receives the row item and stores its RFQ selection.
            await _viewModel.CommitRfqItemSelectionAsync(item);
        }
        e.Handled = true;
    }

    private void BreakdownGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not DataGrid grid)
        {
            return;
        }
        // Any grid other than the mechanical grid is treated as Electrical.
        MepDiscipline discipline = grid == MechanicalBreakdownGrid
            ? MepDiscipline.Mechanical
            : MepDiscipline.Electrical;
        // Grids hosted in a complex worksheet report that worksheet's selected items instead of
        // the DataGrid's own SelectedItems. Non-BoqItem rows, such as placeholders, are dropped by
        // OfType.
        BoqItem[] selected = _complexWorkspaces.TryGetValue(
            grid,
            out ComplexBreakdownWorkspaceControl? complex)
            ? complex.SelectedWorksheetItems.ToArray()
            : grid.SelectedItems.OfType<BoqItem>().ToArray();
        _viewModel.UpdateBreakdownSelection(discipline, selected);
        // The view model is updated before the presentation, so the bar text uses the same count
        // that was just stored.
        UpdateBreakdownSelectionPresentation(discipline, selected.Length);
    }

    private void BreakdownToolbar_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Any sender other than the mechanical command surface is taken as the electrical one.
        MepDiscipline discipline = ReferenceEquals(sender, MechanicalCommandSurface)
            ? MepDiscipline.Mechanical
            : MepDiscipline.Electrical;
        UpdateBreakdownToolbarVisibility(discipline, e.NewSize.Width);
    }

    private void UpdateBreakdownResponsiveLayout()
    {
        // Before the window has loaded, the command surfaces have no measured width, so nothing is
        // recomputed.
        if (!IsLoaded)
        {
            return;
        }
        UpdateBreakdownToolbarVisibility(
            MepDiscipline.Mechanical,
            MechanicalCommandSurface.ActualWidth);
        UpdateBreakdownToolbarVisibility(
            MepDiscipline.Electrical,
            ElectricalCommandSurface.ActualWidth);
    }

    private void UpdateBreakdownToolbarVisibility(
        MepDiscipline discipline,
        double width)
    {
        // A zero or negative width means the surface has not been laid out or is hidden. Returning
        // here keeps the current visibility rather than collapsing every button.
        if (width <= 0)
        {
            return;
        }

        System.Windows.Controls.Button viewButton = discipline == MepDiscipline.Mechanical
            ? MechanicalViewToolbarButton
            : ElectricalViewToolbarButton;
        System.Windows.Controls.Button rfqButton = discipline == MepDiscipline.Mechanical
            ? MechanicalRfqToolbarButton
            : ElectricalRfqToolbarButton;
        System.Windows.Controls.Button exportButton = discipline == MepDiscipline.Mechanical
            ? MechanicalExportToolbarButton
            : ElectricalExportToolbarButton;
        Border searchShortcut = discipline == MepDiscipline.Mechanical
            ? MechanicalSearchShortcut
            : ElectricalSearchShortcut;
        System.Windows.Controls.ItemsControl filterShortcuts =
            discipline == MepDiscipline.Mechanical
                ? MechanicalFilterOptionsControl
                : ElectricalFilterOptionsControl;

        // Each button has its own width threshold: view 880, export 1020, RFQ 1150, search 1160.
        // For example, at width 1000 only the view button shows, and at 1155 everything but the
        // search shortcut shows.
        viewButton.Visibility = width >= 880
            ? Visibility.Visible
            : Visibility.Collapsed;
        rfqButton.Visibility = width >= 1150
            ? Visibility.Visible
            : Visibility.Collapsed;
        exportButton.Visibility = width >= 1020
            ? Visibility.Visible
            : Visibility.Collapsed;
        searchShortcut.Visibility = width >= 1160
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Filter shortcuts are collapsed at every width.
        filterShortcuts.Visibility = Visibility.Collapsed;
    }

    private void UpdateBreakdownSelectionPresentation(
        MepDiscipline discipline,
        int count)
    {
        // Selection-scoped actions live with the Selected count.
        var defaultToolbar = discipline == MepDiscipline.Mechanical
            ? MechanicalDefaultToolbar
            : ElectricalDefaultToolbar;
        var selectionBar = discipline == MepDiscipline.Mechanical
            ? MechanicalSelectionBar
            : ElectricalSelectionBar;
        var selectionCountText = discipline == MepDiscipline.Mechanical
            ? MechanicalSelectionCountText
            : ElectricalSelectionCountText;
        var footerSelectionText = discipline == MepDiscipline.Mechanical
            ? MechanicalFooterSelectionCountText
            : ElectricalFooterSelectionCountText;
        var footerSelectionActions = discipline == MepDiscipline.Mechanical
            ? MechanicalFooterSelectionActions
            : ElectricalFooterSelectionActions;
        // The count is formatted with N0, so 1234 becomes "1,234 Items Selected" under a culture
        // that groups by comma. Exactly 1 uses the singular "Item".
        string text = _localization.Language == AppLanguage.Arabic
            ? $"{count:N0} بند محدد"
            : $"{count:N0} {(count == 1 ? "Item" : "Items")} Selected";
        selectionCountText.Text = text;
        footerSelectionText.Text = text;
        // Footer selection actions follow the count alone and show even when the tender is ready.
        footerSelectionActions.Visibility = count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        // When the tender is ready, the selection bar is never shown and the default toolbar stays
        // visible, whatever the count.
        if (_tenderReady)
        {
            defaultToolbar.Visibility = Visibility.Visible;
            selectionBar.Visibility = Visibility.Collapsed;
            return;
        }
        if (count == 0)
        {
            // Clearing the running opacity animation first is required. Otherwise the animated
            // value would override the local Opacity = 0 set below.
            selectionBar.BeginAnimation(UIElement.OpacityProperty, null);
            selectionBar.Visibility = Visibility.Collapsed;
            selectionBar.Opacity = 0;
            defaultToolbar.Visibility = Visibility.Visible;
            return;
        }

        defaultToolbar.Visibility = Visibility.Collapsed;
        // If the bar is already visible, the fade-in is not restarted, so changing a non-empty
        // selection does not make the bar flicker.
        if (selectionBar.Visibility == Visibility.Visible)
        {
            return;
        }

        selectionBar.Visibility = Visibility.Visible;
        // Opacity and the slide offset are reset before animating, so the bar fades from 0 to 1
        // and slides from 6 pixels above into place over 180 ms. The slide runs only when the
        // RenderTransform is a TranslateTransform.
        selectionBar.Opacity = 0;
        if (selectionBar.RenderTransform is System.Windows.Media.TranslateTransform transform)
        {
            transform.Y = -6;
        }
        selectionBar.BeginAnimation(
            UIElement.OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(
                0,
                1,
                TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase
                {
                    EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
                }
            });
        if (selectionBar.RenderTransform is System.Windows.Media.TranslateTransform moving)
        {
            moving.BeginAnimation(
                System.Windows.Media.TranslateTransform.YProperty,
                new System.Windows.Media.Animation.DoubleAnimation(
                    -6,
                    0,
                    TimeSpan.FromMilliseconds(180))
                {
                    EasingFunction = new System.Windows.Media.Animation.QuadraticEase
                    {
                        EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
                    }
                });
        }
    }

    private void ClearBreakdownSelection_Click(object sender, RoutedEventArgs e)
    {
        // The clear button's Tag names the discipline, and an unparsable Tag leaves both grids
        // untouched.
        if (!TryDiscipline(sender, out MepDiscipline discipline))
        {
            return;
        }
        DataGrid grid = discipline == MepDiscipline.Mechanical
            ? MechanicalBreakdownGrid
            : ElectricalBreakdownGrid;
        grid.UnselectAll();
        // Focus goes back to the grid after clearing, so keyboard navigation continues there.
        grid.Focus();
    }

    private void OpenBreakdownMoreMenu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button button ||
            button.ContextMenu is not ContextMenu menu)
        {
            return;
        }
        // A ContextMenu is not part of the button's visual tree, so the DataContext, placement
        // target and flow direction must be copied onto it before opening.
        menu.DataContext = button.DataContext;
        menu.PlacementTarget = button;
        menu.FlowDirection = _localization.FlowDirection;
        foreach (MenuItem item in menu.Items.OfType<MenuItem>())
        {
            if (item.Header is string header)
            {
                // Only string headers are translated, and this happens each time the menu opens,
                // so a language change shows up on the next open.
                item.Header = _localization.TranslateVisible(header);
            }
        }
        menu.IsOpen = true;
        e.Handled = true;
    }

    private async void AddBreakdownItem_Click(object sender, RoutedEventArgs e)
    {
        if (!TryDiscipline(sender, out MepDiscipline discipline))
        {
            return;
        }
        // The manual-entry workspace owns unsaved edits and costing inputs.
        // Reusing/focusing the same instance prevents re-building the catalog,
        // creating multiple windows, or accidentally losing work from a second
        // open action while the dialog is still busy loading.
        if (_manualItemWorkspace is not null)
        {
            // A workspace that exists but is not visible is left as it is, and no second one is
            // created.
            if (_manualItemWorkspace.IsVisible)
            {
                _manualItemWorkspace.Activate();
            }
            return;
        }
        // This flag covers the gap while the source index is still being built, before
        // _manualItemWorkspace is set. A second click during that await returns here.
        if (_openingManualWorkspace)
        {
            return;
        }

        _openingManualWorkspace = true;
        try
        {
            // ConfigureAwait(true) keeps the rest of the method on the UI thread, where the dialog
            // is created and shown.
            var sources = await _viewModel.BuildManualSourceIndexAsync()
                .ConfigureAwait(true);
            DataGrid activeGrid = discipline == MepDiscipline.Mechanical
                ? MechanicalBreakdownGrid
                : ElectricalBreakdownGrid;
            // The worksheet is passed only when the active grid is hosted in a complex workspace.
            // Otherwise it stays null.
            _complexWorkspaces.TryGetValue(
                activeGrid,
                out ComplexBreakdownWorkspaceControl? worksheet);
            var dialog = new ManualItemWorkspaceDialog(
                _viewModel,
                sources,
                discipline,
                IsArabic,
                worksheet)
            {
                Owner = this
            };
            _manualItemWorkspace = dialog;
            // Clearing the field when the dialog closes lets the next click open a new workspace.
            dialog.Closed += (_, _) => _manualItemWorkspace = null;
            dialog.Show();
        }
        catch (Exception exception)
        {
            // Failures while building sources or opening the dialog go to the view model as an
            // input issue instead of escaping the async void handler.
            _viewModel.ReportBreakdownInputIssue(exception.Message);
        }
        finally
        {
            _openingManualWorkspace = false;
        }
    }

    private async void DeleteSelectedBreakdown_Click(object sender, RoutedEventArgs e)
    {
        if (TryDiscipline(sender, out MepDiscipline discipline))
        {
            // The delete works on the selection the view model holds, which
            // BreakdownGrid_SelectionChanged keeps up to date.
            await _viewModel.DeleteSelectedBreakdownItemsAsync(discipline)
                .ConfigureAwait(true);
        }
    }

    private async void ExportDisciplineBreakdown_Click(object sender, RoutedEventArgs e)
    {
        if (TryDiscipline(sender, out MepDiscipline discipline))
        {
            await _viewModel.ExportDisciplineBreakdownAsync(discipline)
                .ConfigureAwait(true);
        }
    }

    private void ClearBreakdownFilters_Click(object sender, RoutedEventArgs e)
    {
        if (!TryDiscipline(sender, out MepDiscipline discipline))
        {
            return;
        }
        _viewModel.ClearBreakdownFilters(discipline);
        // Clearing filters also resets the tender pricing filter to "All", and then the captions
        // are refreshed to match.
        _viewModel.SetTenderPricingFilter(discipline, "All");
        RefreshContextCaptions();
    }

    private void OpenBreakdownFilters_Click(object sender, RoutedEventArgs e)
    {
        if (!TryDiscipline(sender, out MepDiscipline discipline))
        {
            return;
        }

        var dialog = new BreakdownFilterDialog(
            discipline,
            _viewModel.BreakdownFilterOptions(discipline),
            _viewModel.CurrentBreakdownFilters(discipline),
            _localization.Language)
        {
            Owner = this
        };
        // A cancelled dialog, or one with a null Selection, leaves the current filters as they
        // are.
        if (dialog.ShowDialog() == true && dialog.Selection is not null)
        {
            _viewModel.ApplyBreakdownFilters(discipline, dialog.Selection);
            RefreshContextCaptions();
        }
    }

    private void ToggleCostBuildUp_Click(object sender, RoutedEventArgs e)
    {
        if (!TryDiscipline(sender, out MepDiscipline discipline))
        {
            return;
        }
        DataGrid grid = discipline == MepDiscipline.Mechanical
            ? MechanicalBreakdownGrid
            : ElectricalBreakdownGrid;
        DataGridColumn[] columns = DetailedEngineeringColumns(grid).ToArray();
        // The toggle expands all columns if any are hidden, and collapses all only when every one
        // is visible. For example, with three columns and one hidden, all three become visible,
        // and the next click hides all three.
        bool expand = columns.Any(column => column.Visibility != Visibility.Visible);
        foreach (DataGridColumn column in columns)
        {
            column.Visibility = expand ? Visibility.Visible : Visibility.Collapsed;
        }
        if (_refreshHeaderBands.TryGetValue(grid, out Action? refresh))
        {
            // The header band refresh for this grid is queued at Render priority, so it runs after
            // this handler returns and the column visibility changes have been applied.
            Dispatcher.BeginInvoke(refresh, System.Windows.Threading.DispatcherPriority.Render);
        }
    }

    private static bool TryDiscipline(
        object sender,
        out MepDiscipline discipline)
    {
        discipline = default;
        // The Tag must be a string naming a MepDiscipline, matched without regard to case, so
        // "mechanical" gives Mechanical. Any other sender gives false.
        return sender is FrameworkElement { Tag: string tag } &&
               Enum.TryParse(tag, true, out discipline);
    }

    private void RefreshBreakdownCurrencyHeaders()
    {
        foreach (DataGrid grid in new[]
        {
            MechanicalBreakdownGrid,
            ElectricalBreakdownGrid
        })
        {
            foreach (DataGridColumn column in grid.Columns)
            {
                // Headers are matched by prefix, so headers already rewritten with a currency,
                // such as "TOTAL\n(USD)", are found again and updated to the current
                // ProjectCurrency.
                string? header = column.Header?.ToString();
                if (header is null)
                {
                    continue;
                }
                if (header.StartsWith("MATERIAL RATE", StringComparison.OrdinalIgnoreCase))
                {
                    column.Header = $"MATERIAL RATE\n({_viewModel.ProjectCurrency})";
                }
                else if (header.StartsWith("DIRECT COST", StringComparison.OrdinalIgnoreCase))
                {
                    column.Header = $"DIRECT COST\n({_viewModel.ProjectCurrency})";
                }
                else if (header.StartsWith("INDIRECT COST", StringComparison.OrdinalIgnoreCase))
                {
                    column.Header = $"INDIRECT COST\n& ADD-ONS ({_viewModel.ProjectCurrency})";
                }
                else if (header.StartsWith("FINAL UNIT RATE", StringComparison.OrdinalIgnoreCase))
                {
                    column.Header = $"FINAL UNIT RATE\n({_viewModel.ProjectCurrency})";
                }
                else if (header.StartsWith("TOTAL", StringComparison.OrdinalIgnoreCase))
                {
                    column.Header = $"TOTAL\n({_viewModel.ProjectCurrency})";
                }
            }
        }
    }

    private async void RfqSelectVisible_Click(object sender, RoutedEventArgs e)
    {
        await ApplyRfqBulkAsync(sender, RfqSelectionAction.SelectVisible);
    }

    private async void RfqSelectAll_Click(object sender, RoutedEventArgs e)
    {
        await ApplyRfqBulkAsync(sender, RfqSelectionAction.SelectAll);
    }

    private async void RfqInvertVisible_Click(object sender, RoutedEventArgs e)
    {
        await ApplyRfqBulkAsync(sender, RfqSelectionAction.InvertVisible);
    }

    private async void RfqClear_Click(object sender, RoutedEventArgs e)
    {
        await ApplyRfqBulkAsync(sender, RfqSelectionAction.Clear);
    }

    private async Task ApplyRfqBulkAsync(object sender, RfqSelectionAction action)
    {
        // Here the Tag is parsed case-sensitively, so it must match a MepDiscipline name exactly.
        if (sender is not FrameworkElement { Tag: string tag } || !Enum.TryParse(tag, out MepDiscipline discipline))
        {
            return;
        }
        await _viewModel.ApplyRfqSelectionAsync(discipline, action);
    }

    /// <summary>
    /// Builds the COST button column in the same way as AddKnowledgeColumn. The tooltip and header
    /// are chosen by the language at the moment the column is built.
    /// </summary>
    private void AddCostColumn(DataGrid grid, string? itemBinding)
    {
        var button = new FrameworkElementFactory(typeof(System.Windows.Controls.Button));
        button.SetValue(ContentControl.ContentProperty, "COST");
        button.SetValue(ToolTipProperty, _localization.Language == AppLanguage.Arabic ? "البحث عن تكلفة" : "Find Cost");
        button.SetValue(Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
        button.SetValue(Control.BorderThicknessProperty, new Thickness(0));
        button.SetValue(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(24, 162, 87)));
        button.SetValue(Control.FontSizeProperty, 9.0);
        button.SetValue(Control.FontWeightProperty, FontWeights.SemiBold);
        button.SetValue(Control.CursorProperty, System.Windows.Input.Cursors.Hand);
        if (itemBinding is not null)
        {
            button.SetBinding(FrameworkElement.TagProperty, new System.Windows.Data.Binding(itemBinding));
        }
        button.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(CostButton_Click));
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = _localization.Language == AppLanguage.Arabic ? "بحث\nالتكلفة" : "Find\nCost",
            Width = 62,
            IsReadOnly = true,
            CellTemplate = new DataTemplate { VisualTree = button }
        });
    }

    private async void CostButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button button)
        {
            return;
        }

        // The item is resolved in the same order as KnowledgeButton_Click. A row without an item
        // returns without navigating.
        var item = button.Tag as BoqItem ??
                   button.DataContext as BoqItem ??
                   (button.DataContext as ImportedRow)?.Item;
        if (item is null)
        {
            return;
        }
        // The page is navigated to first and the cost control is then ensured. The search runs on
        // that control once it is available.
        NavigateTo(AppPage.CostDatabase, recordHistory: true);
        var costControl = await EnsureCostDatabaseControlAsync();
        await costControl.SearchForBoqAsync(item);
        e.Handled = true;
    }

    private async Task OpenKnowledgeAsync(BoqItem item)
    {
        // The knowledge matcher and repository given to the dialog are used only after the
        // optional services task has completed.
        await _optionalServicesReady.ConfigureAwait(true);
        var dialog = new KnowledgeWindow(
            item,
            _knowledgeMatcher,
            _knowledgeRepository,
            _localization,
            _viewModel.State.KnowledgeMatchOverrides,
            async knowledgeId =>
            {
                await _viewModel.ConfirmKnowledgeMatchAsync(item, knowledgeId);
            },
            async () =>
            {
                NavigateTo(
                    AppPage.CostDatabase,
                    recordHistory: true);
                var costControl = await EnsureCostDatabaseControlAsync();
                await costControl.SearchForBoqAsync(item);
            })
        {
            Owner = this
        };
        // The dialog is modal, so this method returns only after the window closes.
        dialog.ShowDialog();
    }

    private async Task ValidateDrawerEvidenceAsync(
        BoqItem item,
        CancellationToken token)
    {
        try
        {
            await _viewModel.ValidateEngineeringEvidenceAsync(item, token);
        }
        catch (OperationCanceledException)
        {
            // The user changed lines or closed the drawer. A newer/no validation
            // result must not replace the review state with a stale failure.
        }
        catch (Exception exception)
        {
            // An error is shown only if the drawer still displays this item, so a failure for a
            // line the user has moved away from does not appear on the current line.
            if (ReferenceEquals(_drawerItem, item))
            {
                EngineeringPricingInsight.ReportEvidenceError(exception.Message);
            }
        }
    }
}
