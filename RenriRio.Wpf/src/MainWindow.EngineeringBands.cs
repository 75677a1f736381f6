/*
 * Wires the engineering breakdown grids and the home import target. For each discipline it builds
 * a "more" menu, draws header bands on a canvas over each grid and keeps them aligned with the
 * columns, adds a scope add-on chip column, and opens and sizes the scope drawer. The band logic
 * keeps closure state per grid: Arrange queues at most one render-priority pass at a time, refits
 * column widths to the viewport, then places the bands. The scope drawer methods share the current
 * item and the element to refocus, and ResizeScopeDrawer recomputes drawer widths and page margins
 * after each open or close. The home hero drop target imports dropped or browsed spreadsheet and
 * ZIP sources through the view model.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Persistence;
using RenriRio.Wpf.CommercialAccess;
using RenriRio.Wpf.Controls;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.ViewModels;

#pragma warning disable MVVMTK0045

namespace RenriRio.Wpf;

public partial class MainWindow
{
    private static bool HomeHeroPreviewEnabled => true;

    /// <summary>
    /// Reuses the button's context menu or creates one, then applies the shared menu styling to it
    /// and to the home project menu. The rate item's command follows the discipline: Mechanical
    /// gets the mechanical supply-rate command, every other discipline gets the electrical one.
    /// </summary>
    private void ConfigureEngineeringMoreMenu(Button button, MepDiscipline discipline)
    {
        button.ContextMenu ??= new ActionContextMenu();
        var actionMenu = button.ContextMenu;
        ActionMenus.Apply(actionMenu);
        ActionMenus.Apply(HomeProjectMenu);
        var rate = new MenuItem
        {
            Header = EngineeringWorkspaceUi.L(IsArabic, "Apply verified rates", "تطبيق الأسعار المعتمدة"),
            Command = discipline == MepDiscipline.Mechanical ? _viewModel.SupplyRateMechanicalCommand : _viewModel.SupplyRateElectricalCommand
        };
        // The check compares commands, so a second call for the same button and discipline finds
        // the earlier item and skips the insert at the top.
        if (!actionMenu.Items.OfType<MenuItem>().Any(item => item.Command == rate.Command)) actionMenu.Items.Insert(0, rate);
        var rfqMenu = new MenuItem { Header = EngineeringWorkspaceUi.L(IsArabic, "RFQ selection", "اختيار طلب السعر") };
        foreach ((var english, var arabic, RoutedEventHandler handler) in new (string, string, RoutedEventHandler)[]
        {
            ("Select visible", "اختيار الظاهر", RfqSelectVisible_Click), ("Select all", "اختيار الكل", RfqSelectAll_Click),
            ("Invert visible", "عكس اختيار الظاهر", RfqInvertVisible_Click), ("Clear RFQ selection", "مسح اختيار طلب السعر", RfqClear_Click)
        })
        {
            // Each item carries the discipline name in Tag, such as "Mechanical" from
            // MepDiscipline.Mechanical.ToString(), next to its click handler from the table above.
            var item = new MenuItem { Header = EngineeringWorkspaceUi.L(IsArabic, english, arabic), Tag = discipline.ToString() };
            item.Click += handler;
            rfqMenu.Items.Add(item);
        }
        actionMenu.Items.Add(new Separator());
        actionMenu.Items.Add(rfqMenu);
    }

    /// <summary>
    /// Builds the band overlay inside host and subscribes the grid's load, size, reorder,
    /// column-width and scroll events to one deferred Arrange pass. That pass refits column widths
    /// and then moves the bands.
    /// </summary>
    private void ConfigureEngineeringBands(DataGrid grid, Border host)
    {
        grid.RowStyle = (Style)FindResource("EngineeringBreakdownRow");
        // Keeps a quarter page of rows realized beyond the viewport on each side.
        VirtualizingPanel.SetCacheLength(grid, new VirtualizationCacheLength(.25));
        VirtualizingPanel.SetCacheLengthUnit(grid, VirtualizationCacheLengthUnit.Page);
        // The scope and cost bands sit in an inner 34-high canvas that clips to the overlay's
        // width; the item band is added straight to the overlay.
        var overlay = new Canvas { ClipToBounds = true };
        var itemBand = GroupBand(EngineeringIconKind.ExportPackage);
        var clipped = new Canvas { ClipToBounds = true, Height = 34 };
        clipped.SetBinding(FrameworkElement.WidthProperty, new Binding(nameof(FrameworkElement.ActualWidth)) { Source = overlay });
        var scopeBand = GroupBand(EngineeringIconKind.Settings);
        var costBand = GroupBand(EngineeringIconKind.Pricing);
        clipped.Children.Add(scopeBand);
        clipped.Children.Add(costBand);
        overlay.Children.Add(clipped);
        overlay.Children.Add(itemBand);
        host.Child = overlay;
        double offset = 0;
        // Snapshot of the star-sized columns and their star factors taken now. Columns added later
        // are not in it.
        var flexible = grid.Columns.Where(column => column.Width.IsStar).ToDictionary(column => column, column => column.Width.Value);
        // arranging blocks re-entry while a pass writes widths, because those writes raise the
        // width listeners below. pending merges bursts of triggers into one queued pass.
        // widthsReady stays false until the first pass finishes.
        bool arranging = false, widthsReady = false;
        bool pending = false;
        // Stores a per-grid refresh callback that does nothing until the first pass has measured
        // widths.
        _refreshHeaderBands[grid] = () => { if (widthsReady) Arrange(host.ActualWidth); };
        // Lays one band over the visible columns it names: it starts where the first of them
        // starts (scrolled by the grid's horizontal offset), spans their widths, and is cut at
        // the frozen edge so it never paints over the frozen columns.
        void Band(Border band, IEnumerable<DataGridColumn> columns, DataGrid owner, double frozen, string? caption = null)
        {
            // Only visible member columns count toward the band.
            var members = columns.Where(column => column.Visibility == Visibility.Visible).ToHashSet();
            double left = 0, width = 0;
            // In display order, left adds up the widths before the first member column. After
            // that, non-members are skipped and later members still add width. Example: A=100 (not
            // a member), B=80 and C=60 (members) give left=100 and width=140.
            foreach (var column in owner.Columns.Where(column => column.Visibility == Visibility.Visible).OrderBy(column => column.DisplayIndex))
            {
                if (members.Contains(column)) width += column.ActualWidth;
                else if (width == 0) left += column.ActualWidth;
            }
            // Horizontal scroll offset of the grid's first ScrollViewer descendant, or 0 when none
            // is found.
            var scroll = EnumerateVisualDescendants<ScrollViewer>(owner).FirstOrDefault()?.HorizontalOffset ?? 0;
            var x = left - scroll;
            // Example: frozen=100, left=120, scroll=50 gives x=70. The band is then trimmed by 30
            // and starts at 100, the frozen edge.
            if (x < frozen) { width -= frozen - x; x = frozen; }
            // The caption goes only into a TextBlock that follows the icon in the band's panel;
            // the item band gets no caption, so its text keeps its built value.
            if (caption is not null && band.Child is StackPanel { Children.Count: > 1 } panel && panel.Children[1] is TextBlock text) text.Text = caption;
            Canvas.SetLeft(band, x);
            band.Width = Math.Max(0, width);
            // A band scrolled wholly under the frozen columns ends with width 0 or less and is
            // collapsed.
            band.Visibility = width > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        void Arrange(double viewportWidth)
        {
            // A pass already queued or running absorbs this trigger; Arrange's own width changes
            // land here with arranging set and are dropped.
            if (pending || arranging) return;
            pending = true;
            // Render priority lets the grid measure its columns before ActualWidth values are
            // read.
            Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
            {
                pending = false;
                // pending is cleared first, so an unloaded grid skips this pass and the next
                // trigger can queue again.
                if (!grid.IsLoaded) return;
                var visible = grid.Columns.Where(column => column.Visibility == Visibility.Visible).ToArray();
                if (visible.Length == 0) return;
                arranging = true;
                var compensation = 0d;
                var reclaims = new Dictionary<DataGridColumn, double>();
                // Assigning a column's own Width back to it makes the grid recompute that column.
                // An InvalidOperationException from the set is caught and reported as false
                // instead of ending the pass.
                bool RefreshWidth(DataGridColumn column) { try { column.Width = column.Width; return true; } catch (InvalidOperationException) { return false; } }
                // Shrinks fixed, resizable visible columns (MaxWidth above MinWidth), widest
                // first. The floor is each column's MinWidth when preserveReadable is set, else
                // 58. Columns no more than 1 above their floor are left alone.
                void Reclaim(double amount, bool preserveReadable)
                {
                    const double fixedFloor = 58d;
                    var candidates = grid.Columns
                        .Where(column => column.Visibility == Visibility.Visible && !column.Width.IsStar && column.MaxWidth > column.MinWidth)
                        .Select(column => new { column, width = column.ActualWidth <= 0 ? column.Width.DisplayValue : column.ActualWidth, floor = preserveReadable ? column.MinWidth : fixedFloor })
                        .Where(item => item.width > item.floor + 1)
                        .OrderByDescending(item => item.width)
                        .ToArray();
                    if (candidates.Length == 0) return;
                    // Splits amount evenly. A column that cannot give its full share passes the
                    // shortfall to the next one, and what the last cannot give is not taken.
                    // Example: 90 over widths 200, 70, 65 at floor 58 removes 30, 12, then 7.
                    var baseline = amount / candidates.Length;
                    double remainder = amount - baseline * candidates.Length;
                    foreach (var candidate in candidates)
                    {
                        var share = baseline + remainder;
                        var removed = Math.Min(Math.Max(0, share), candidate.width - candidate.floor);
                        if (removed <= 0) continue;
                        candidate.column.Width = new DataGridLength(candidate.width - removed);
                        // reclaims totals what each column lost across every Reclaim call in this
                        // pass; compensation sums it over all columns.
                        reclaims[candidate.column] = reclaims.GetValueOrDefault(candidate.column) + removed;
                        compensation += removed;
                        remainder = share - removed;
                    }
                }
                try
                {
                    // Width fitting runs only after the first pass and when the viewport is wider
                    // than 600.
                    if (widthsReady && viewportWidth > 600)
                    {
                        var currentTotal = visible.Sum(column => column.ActualWidth <= 0 ? column.Width.DisplayValue : column.ActualWidth);
                        // Example: viewport 1000 and columns totalling 1250 go over by more than
                        // the 8 tolerance, so min(242, 420)=242 is reclaimed above MinWidth.
                        if (viewportWidth + 8 < currentTotal) Reclaim(Math.Min(currentTotal - viewportWidth - 8, 420), true);
                        // Re-applies the snapshot star columns still present and visible, so they
                        // take up the space freed above.
                        foreach (var pair in flexible) if (grid.Columns.Contains(pair.Key) && pair.Key.Visibility == Visibility.Visible) RefreshWidth(pair.Key);
                        // Forces layout now so the next sum reads the widths just set.
                        grid.UpdateLayout();
                        visible = grid.Columns.Where(column => column.Visibility == Visibility.Visible).ToArray();
                        var totalWidth = visible.Sum(column => column.ActualWidth <= 0 ? column.Width.DisplayValue : column.ActualWidth);
                        var overflow = totalWidth - viewportWidth;
                        // When the columns now fit within 8 of a viewport of at least 800, the
                        // spare room is used.
                        if (overflow <= 8 && viewportWidth >= 800)
                        {
                            // If a breakpoint column is Hidden (not Collapsed), readable columns
                            // give up room for it: 150 below 1180, 230 below 1400, otherwise 280.
                            // Example: viewport 1300 gives 230.
                            if (grid.Columns.Any(column => column.Visibility == Visibility.Hidden && breakpointColumns.Contains(column.SortMemberPath)))
                                Reclaim(Math.Min(280, viewportWidth < 1180 ? 150 : viewportWidth < 1400 ? 230 : 280), true);
                            // Re-applies fixed columns that cannot resize, that lost more than 0.5
                            // in this pass, or whose display index is at least the visible count
                            // minus 7. Example: with 12 visible, indexes 5 and up.
                            foreach (var column in grid.Columns.Where(column =>
                                column.Visibility == Visibility.Visible
                                && !column.Width.IsStar
                                && (column.MaxWidth <= column.MinWidth + 1
                                    || reclaims.GetValueOrDefault(column) > 0.5
                                    || column.DisplayIndex >= visible.Length - 7)))
                                RefreshWidth(column);
                        }
                        // Still too wide: star columns shrink first, in proportion to their width,
                        // down to 130 each.
                        if (overflow > 8)
                        {
                            var stars = grid.Columns.Where(column => column.Visibility == Visibility.Visible && column.Width.IsStar)
                                .Select(column => new { column, width = column.ActualWidth }).Where(item => item.width > 1).ToArray();
                            var removable = stars.Sum(item => Math.Max(0, item.width - 130));
                            var removeStar = Math.Min(overflow, removable);
                            if (removeStar > 1)
                            {
                                var total = stars.Sum(item => item.width);
                                foreach (var item in stars)
                                {
                                    // Example: stars of 300 and 200 with overflow 100 can lose
                                    // 170+70=240. They go to 300-60=240 and 200-40=160, adding 100
                                    // to compensation.
                                    var target = Math.Max(130, item.width - removeStar * item.width / total);
                                    if (Math.Abs(item.width - target) > 1) { item.column.Width = new DataGridLength(target); compensation += item.width - target; }
                                }
                            }
                            // compensation also holds what earlier Reclaim calls in this pass
                            // removed. Any remaining overflow above 1 is cut from fixed columns
                            // down to the 58 floor, at most 180.
                            overflow -= Math.Min(overflow, compensation);
                            if (overflow > 1) Reclaim(Math.Min(overflow, 180), false);
                        }
                    }
                    // Total width of the frozen columns. The bands are clipped at this edge, and
                    // the scroll handler compares against it.
                    offset = grid.Columns.Where(column => column.DisplayIndex < grid.FrozenColumnCount)
                        .OrderBy(column => column.DisplayIndex)
                        .Sum(column => column.ActualWidth);
                    // Both detail bands are laid over the same column set from
                    // DetailedEngineeringColumns and differ only in caption.
                    Band(scopeBand, DetailedEngineeringColumns(grid), grid, offset, "Scope details"); Band(costBand, DetailedEngineeringColumns(grid), grid, offset, EngineeringWorkspaceUi.L(IsArabic, "Cost details", "تفاصيل التكلفة"));
                }
                finally { arranging = false; widthsReady = true; }
                // The item band spans every unfrozen column. With a frozen edge of 0 it is not
                // clipped, but it still shifts with the scroll offset.
                Band(itemBand, grid.Columns.Where(column => column.DisplayIndex >= grid.FrozenColumnCount), grid, 0);
            });
        }
        grid.Loaded += (_, _) => Arrange(host.ActualWidth);
        grid.SizeChanged += (_, args) => { if (args.WidthChanged) Arrange(args.NewSize.Width); };
        // A reorder queues a render-priority call, which in turn queues the pass, so the new
        // display indexes are in place first.
        grid.ColumnReordered += (_, _) => Dispatcher.BeginInvoke(DispatcherPriority.Render, () => Arrange(host.ActualWidth));
        // Only the columns present now get a width listener.
        foreach (var column in grid.Columns) System.ComponentModel.DependencyPropertyDescriptor.FromProperty(DataGridColumn.WidthProperty, typeof(DataGridColumn))?.AddValueChanged(column, (_, _) => Arrange(host.ActualWidth));
        grid.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, scrollArgs) =>
        { if (Math.Abs(scrollArgs.HorizontalOffset - offset) > 1) Arrange(host.ActualWidth); }));
    }

    /// <summary>
    /// Builds a 34-high band with a right and bottom border, a white 17-size icon, and an empty
    /// text element as its second child, which Band later fills with a caption.
    /// </summary>
    private static Border GroupBand(EngineeringIconKind kind)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(17, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        var icon = EngineeringWorkspaceUi.Icon(kind, 17);
        icon.Foreground = Brushes.White;
        icon.Margin = new Thickness(0, 0, 10, 0);
        panel.Children.Add(icon);
        panel.Children.Add(EngineeringWorkspaceUi.Text("", 13, true, "#FFFFFF"));
        return new Border { Child = panel, BorderBrush = EngineeringWorkspaceUi.Brush("#4A6B8D"), BorderThickness = new Thickness(0, 0, 1, 1), Height = 34 };
    }

    /// <summary>
    /// Appends a read-only 112-wide template column whose cell is a chip button bound to the row's
    /// ScopeAddOnChip. Sorting uses ScopeAddOnCount.
    /// </summary>
    private void AddScopeColumn(DataGrid grid)
    {
        var chipFactory = new FrameworkElementFactory(typeof(Button));
        chipFactory.SetValue(StyleProperty, FindResource("EngineeringScopeChip"));
        chipFactory.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        chipFactory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        chipFactory.SetBinding(ContentProperty, new Binding("ScopeAddOnChip"));
        chipFactory.SetValue(ToolTipProperty, EngineeringWorkspaceUi.L(IsArabic, "Review included scope and add-ons", "مراجعة النطاق المشمول والإضافات"));
        // A click opens the drawer and stops the event only for a BoqItem row with at least one
        // add-on; other clicks pass on.
        chipFactory.AddHandler(Button.ClickEvent, new RoutedEventHandler((sender, args) =>
        {
            if (sender is Button button && button.DataContext is BoqItem item && item.ScopeAddOnCount > 0)
            {
                OpenScopeDrawer(item, null);
                args.Handled = true;
            }
        }));
        // This derived style replaces the one set above and adds a trigger that disables the chip
        // when ScopeAddOnCount is 0.
        var style = new Style(typeof(Button), (Style)FindResource("EngineeringScopeChip"));
        var noAddOns = new DataTrigger { Binding = new Binding("ScopeAddOnCount"), Value = 0 };
        noAddOns.Setters.Add(new Setter(IsEnabledProperty, false));
        style.Triggers.Add(noAddOns);
        chipFactory.SetValue(StyleProperty, style);
        grid.Columns.Add(new DataGridTemplateColumn { Header = "Scope Add-ons", Width = 112, IsReadOnly = true, SortMemberPath = "ScopeAddOnCount", CellTemplate = new DataTemplate { VisualTree = chipFactory } });
    }

    private void OpenScopeDrawer(BoqItem item, string? scopeId)
    {
        // When the tender surfaces are active, a given scope id is opened in its discipline grid:
        // in that grid's workspace, or in its rate editor if there is no workspace. Without one the
        // drawer lists the item's add-ons (the worksheet hides the scope and action columns).
        if (_tenderReady && scopeId is not null)
        {
            var grid = item.Discipline == MepDiscipline.Mechanical ? MechanicalBreakdownGrid : ElectricalBreakdownGrid;
            SelectTenderItem(grid, item, expanded: true);
            if (scopeId is not null && item.ScopeAddOns?.Items.FirstOrDefault(scope => scope.Id == scopeId) is { } scopeItem)
            {
                if (_complexWorkspaces.TryGetValue(grid, out var workspace))
                    workspace.OpenAddOn(scopeItem);
                else
                    _tenderRates[grid].OpenComponentEditor(scopeItem);
            }
            return;
        }

        if (_scopeDrawerSurface is null) return;
        // The focus target is captured only when the drawer is not already open, so switching
        // items keeps the first return target.
        if (_scopeDrawerSurface.Visibility != Visibility.Visible) _scopeReturnFocus = Keyboard.FocusedElement;
        _scopeDrawerItem = item;
        CloseDrawer();
        // The drawer is configured for the new item after CloseDrawer has run, then shown and
        // sized.
        _scopeDrawer!.Configure(item, IsArabic, scopeId);
        _scopeDrawerSurface.Visibility = Visibility.Visible;
        ResizeScopeDrawer();
    }

    /// <summary>
    /// Example for the shared clamp: a 1000-wide column gives 340, raised to 420; 1400 gives 476;
    /// 2000 gives 680, capped at 490. Widths under 320 count as 320.
    /// </summary>
    private void ResizeScopeDrawer()
    {
        if (!_engineeringWorkspaceReady) return;
        if (_tenderReady)
        {
            ModernizeTenderSecondarySurfaces();
            // The drawer keeps its docked width over the worksheet rather than its text's width.
            _scopeDrawerSurface!.Width = Math.Clamp(Math.Max(320, ProtectedWorkspaceColumn.ActualWidth) * .34, 420, 490);
            return;
        }
        var width = Math.Max(320, ProtectedWorkspaceColumn.ActualWidth);
        ContextDrawer.Width = Math.Clamp(width * .34, 420, 490);
        _scopeDrawerSurface!.Width = Math.Clamp(width * .34, 420, 490);
        // On wide screens both drawers may remain docked without covering the
        // Price/Source analysis. On narrower screens the full-width tender grid
        // keeps scrolling behind them instead of opening as a stacked drawer.
        var drawerGap = _scopeDrawerSurface.Visibility == Visibility.Visible && width >= 1320 ? _scopeDrawerSurface.Width + 12 : 0;
        MechanicalBreakdownPage.Margin = new Thickness(22, 10, 22 + drawerGap, 14);
        ElectricalBreakdownPage.Margin = new Thickness(22, 10, 22 + drawerGap, 14);
    }

    /// <summary>
    /// Does nothing unless the drawer is showing. Focus goes back to the stored element if it is
    /// still visible; otherwise it goes to the grid of the current engineering page.
    /// </summary>
    private void CloseScopeDrawer()
    {
        if (_scopeDrawerSurface is null || _scopeDrawerSurface.Visibility != Visibility.Visible) return;
        _scopeDrawerSurface.Visibility = Visibility.Collapsed;
        _scopeDrawerItem = null;
        ResizeScopeDrawer();
        if (_scopeReturnFocus is UIElement control && control.IsVisible) control.Focus();
        else if (_currentPage == AppPage.Mechanical) MechanicalBreakdownGrid.Focus();
        else if (_currentPage == AppPage.Electrical) ElectricalBreakdownGrid.Focus();
        _scopeReturnFocus = null;
    }

    /// <summary>
    /// A column counts as detailed if its sort path is "__CostBuildUp" or it is a text column bound
    /// to one of the listed cost or building-type paths.
    /// </summary>
    private static IEnumerable<DataGridColumn> DetailedEngineeringColumns(DataGrid grid) =>
        grid.Columns.Where(column => column.SortMemberPath == "__CostBuildUp" || (column is DataGridTextColumn text
            && text.Binding is Binding binding && binding.Path?.Path is "DirectBaseCost" or "TotalIndirectCost" or "MaterialSupplyRate" or "InstallationLabour" or "PlantAndEquipment" or "DisplayBuildingType"));

    /// <summary>
    /// Builds a fresh menu for each click, placed under the row's button and following the current
    /// flow direction, and marks the click handled.
    /// </summary>
    private void OpenItemActionMenu_Click(object sender, RoutedEventArgs args)
    {
        if (sender is not Button button || button.DataContext is not BoqItem item) return;
        var menu = new ActionContextMenu { PlacementTarget = button, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, FlowDirection = _localization.FlowDirection };
        void Add(string english, string arabic, Action action)
        {
            var menuItem = new MenuItem { Header = EngineeringWorkspaceUi.L(IsArabic, english, arabic) };
            menuItem.Click += (_, _) => action();
            menu.Items.Add(menuItem);
        }
        Add("Price Analysis / source", "تحليل السعر / المصدر", () => OpenCostBuildUpSheet(item, button));
        Add("Scope Add-ons", "إضافات النطاق", () => OpenScopeDrawer(item, null));
        Add("Find verified cost", "بحث السعر المعتمد", () => OpenVerifiedCostUpdateDialog(item));
        Add("Edit engineering fields", "تعديل الحقول الهندسية", () => OpenEngineeringAttributesEditor(item));
        menu.IsOpen = true;
        args.Handled = true;
    }

    private void HomeHeroDrop_DragOver(object sender, DragEventArgs e)
    {
        // Copy is offered only when the view model is idle, new processing is allowed, and the
        // data holds a file drop. The colours show accept or reject while dragging.
        var acceptsDrop = !_viewModel.IsBusy && _commercialAccess.Allows(CommercialFeature.NewProcessing) && e.Data.GetDataPresent(DataFormats.FileDrop);
        e.Effects = acceptsDrop ? DragDropEffects.Copy : DragDropEffects.None;
        HomeHeroDropTarget.Background = PreviewBrush(acceptsDrop ? "#DDEEFF" : "#D9F5FAFF");
        HomeHeroDropTarget.BorderBrush = PreviewBrush(acceptsDrop ? "#0066FF" : "#78ACFF");
        e.Handled = true;
    }

    private void HomeHeroDrop_DragLeave(object sender, DragEventArgs e) => ResetHomeDropAppearance();

    private void ResetHomeDropAppearance()
    {
        HomeHeroDropTarget.Background = PreviewBrush("#D9F5FAFF");
        HomeHeroDropTarget.BorderBrush = PreviewBrush("#78ACFF");
    }

    private async void HomeHeroDrop_Drop(object sender, DragEventArgs e)
    {
        // The appearance resets before the await, and only a string array of paths is imported.
        e.Handled = true;
        ResetHomeDropAppearance();
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
            await ImportHomeSourcesAsync(paths);
    }

    /// <summary>
    /// An empty list or a busy view model imports nothing. The target stays disabled for the whole
    /// import and is re-enabled in finally, even when the import throws.
    /// </summary>
    private async Task ImportHomeSourcesAsync(string[] paths)
    {
        if (_viewModel.IsBusy || paths.Length == 0) return;
        HomeHeroDropTarget.IsEnabled = false;
        try
        {
            await _viewModel.RunInstantDropAsync(paths, ImportWorkflowMode.Complete, IsArabic);
        }
        finally
        {
            HomeHeroDropTarget.IsEnabled = true;
            ResetHomeDropAppearance();
        }
    }

    private void HomeHeroDrop_Browse(object sender, RoutedEventArgs e)
    {
        // Stops when busy or when TryUseCommercialFeature refuses new processing, before any menu
        // is shown.
        if (_viewModel.IsBusy || !TryUseCommercialFeature(CommercialFeature.NewProcessing)) return;
        var menu = new ActionContextMenu
        {
            PlacementTarget = HomeHeroDropTarget,
            FlowDirection = HomeHeroActions.FlowDirection
        };
        var filesChoice = new MenuItem
        {
            Header = IsArabic ? "اختيار ملفات Excel أو ZIP" : "Choose Excel files or ZIP packages",
            Style = (Style)FindResource("PremiumMenuItem")
        };
        var foldersChoice = new MenuItem
        {
            Header = IsArabic ? "اختيار مجلد المقايسات" : "Choose BOQ folder",
            Style = (Style)FindResource("PremiumMenuItem")
        };
        filesChoice.Click += async (_, _) =>
        {
            // Multiple workbook or ZIP files can be picked; a cancelled dialog imports nothing.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = HomeHeroDropTitle.Text,
                Filter = "BOQ sources|*.xlsx;*.xls;*.xlsm;*.zip",
                Multiselect = true
            };
            if (dialog.ShowDialog(this) == true) await ImportHomeSourcesAsync(dialog.FileNames);
        };
        foldersChoice.Click += async (_, _) =>
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog { Title = HomeHeroDropTitle.Text, Multiselect = false };
            // One folder is passed to the same import as a single-path array.
            if (dialog.ShowDialog(this) == true) await ImportHomeSourcesAsync([dialog.FolderName]);
        };
        menu.Items.Add(filesChoice);
        menu.Items.Add(foldersChoice);
        menu.IsOpen = true;
    }
}
