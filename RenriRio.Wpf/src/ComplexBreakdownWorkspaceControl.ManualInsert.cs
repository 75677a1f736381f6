/*
 * Adds three kinds of behaviour to the BOQ grid: dialogs that review an item's source conditions
 * and locations, a staged manual-insert flow, and drag-to-reorder grips. OpenItemLocation opens a
 * single occurrence directly. For several occurrences it builds a tree of package, container, file
 * and sheet nodes, and a leaf node's Tag carries the SourceOccurrence that the Open button reads.
 * StageManualInsertAsync attaches a ManualInsertSession to grid, control and window events, awaits
 * the session's completion source, and detaches everything afterwards. For ordering, FamilyChanged
 * fills orderFamilies, grips call OrderHandleDown, and CanOrder decides whether a drag may start.
 */
using RenriRio.Core.Domain;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.ViewModels;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Threading;
using System.Windows.Threading;

namespace RenriRio.Wpf;

public sealed partial class ComplexBreakdownWorkspaceControl : UserControl
{
    private void OpenItemAttention(BoqItem item)
    {
        // The dialog is modal and centred on the owning window, and it only shows the item's
        // PricingAttentionReason as wrapped, scrollable text.
        var window = new Window { Title = L("Source conditions · review", "مراجعة شروط المصدر"), Owner = Window.GetWindow(this), Width = 500, Height = 300, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = new ScrollViewer { Content = new TextBlock { Text = item.PricingAttentionReason, Margin = new Thickness(18), TextWrapping = TextWrapping.Wrap, FontSize = 13 } } };
        window.ShowDialog();
    }
    private void OpenItemLocation(BoqItem item)
    {
        // Ordinal set of hidden ids, checked for each occurrence below to label it Active or
        // Hidden.
        var hidden = Core.UseCases.SourcePartitionRegistry.HiddenIds(_vm.State).ToHashSet(StringComparer.Ordinal);
        var locations = RenriRio.Core.UseCases.UniqueItemLocationProjection.Create(item);
        // Counts occurrences across all groups, for example groups holding 2 and 1 entries give 3.
        var locationCount = locations.Sum(group => group.Entries.Count);
        // With exactly one occurrence the tree is skipped and a modeless source window opens. With
        // zero occurrences the code falls through to an empty tree.
        if (locationCount == 1)
        {
            new SourceOccurrenceWindow(locations.SelectMany(group => group.Entries).Single().Source, _arabic)
                { Owner = Window.GetWindow(this) }.Show();
            return;
        }

        // Counts distinct source paths case-insensitively, so the same file listed under two
        // groups counts once.
        var packageCount = locations.SelectMany(group => group.Entries)
            .Select(entry => entry.SourcePath).Distinct(StringComparer.OrdinalIgnoreCase).Count();

        var tree = new TreeView { BorderThickness = new Thickness(0), Margin = new Thickness(8) };
        foreach (var group in locations)
        {
            var package = new TreeViewItem { Header = group.PackageName, IsExpanded = true };
            // The container and source path levels group case-insensitively. SheetOrSection below
            // uses the default comparer.
            foreach (var sheet in group.Entries.GroupBy(entry => entry.Container, StringComparer.OrdinalIgnoreCase))
            {
                var node = new TreeViewItem { Header = sheet.Key, IsExpanded = true };
                foreach (var file in sheet.GroupBy(entry => entry.SourcePath, StringComparer.OrdinalIgnoreCase))
                {
                    // The header shows the first entry's file name, and the tooltip carries the
                    // full path that is the group key.
                    var fileNode = new TreeViewItem { Header = file.First().FileName, ToolTip = file.Key, IsExpanded = true };
                    foreach (var table in file.GroupBy(entry => entry.SheetOrSection))
                    {
                        var tableNode = new TreeViewItem { Header = table.Key, IsExpanded = true };
                        // Within a table, rows are ordered by the source's sheet order and then by
                        // row number.
                        foreach (var occurrence in table.OrderBy(entry => entry.Source.SourceSheetOrder).ThenBy(entry => entry.SourceRow))
                        {
                            var source = occurrence.Source;
                            // An occurrence is active only when the item's package is included in
                            // export and the source is export-eligible given the hidden ids.
                            var active = item.ScopePackageIncludedInExport
                                && Core.UseCases.SourcePartitionRegistry.ExportEligible(source, hidden);
                            // Only leaf rows get a Tag. The selection and open handlers use it to
                            // tell a source row from a grouping node.
                            var row = new TreeViewItem {
                                Tag = source,
                                Header = L($"Row {occurrence.SourceRow} · Qty {occurrence.Quantity:N2} {occurrence.Unit} · {(active ? "Active" : "Hidden")}",
                                    $"صف {occurrence.SourceRow} · الكمية {occurrence.Quantity:N2} {occurrence.Unit} · {(active ? "نشط" : "مخفي")}"),
                                ToolTip = string.Join("\n", (source.SourceNotes ?? []).Select(note => note.Text))
                            };
                            row.Foreground = active ? Brushes.DarkSlateBlue : Brushes.Gray;
                            tableNode.Items.Add(row);
                        }
                        fileNode.Items.Add(tableNode);
                    }
                    node.Items.Add(fileNode);
                }
                package.Items.Add(node);
            }
            tree.Items.Add(package);
        }
        var dock = new DockPanel { Margin = new Thickness(12) };
        var summary = new TextBlock {
            Text = item.Description + "\n" + L(
                $"Found in {packageCount:N0} BOQ(s) · {locationCount:N0} occurrence(s) · Total Qty {item.Quantity:N2} {item.Unit}",
                $"موجود في {packageCount:N0} مقايسة · {locationCount:N0} موضع · إجمالي الكمية {item.Quantity:N2} {item.Unit}"),
            FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8)
        };
        DockPanel.SetDock(summary, Dock.Top); dock.Children.Add(summary);
        var open = new Button {
            Content = L("Open selected source", "فتح المصدر المحدد"), IsEnabled = false,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(8), MinHeight = 34
        };
        open.SetResourceReference(FrameworkElement.StyleProperty, "PrimaryActionButton");
        // The button is enabled only while a leaf row holding a SourceOccurrence is selected.
        tree.SelectedItemChanged += (_, e) => open.IsEnabled = e.NewValue is TreeViewItem { Tag: SourceOccurrence };
        open.Click += (_, _) =>
        {
            if (tree.SelectedItem is TreeViewItem { Tag: SourceOccurrence source })
                new SourceOccurrenceWindow(source, _arabic) { Owner = Window.GetWindow(this) }.Show();
        };
        // Double-click goes through the same click handler, so double-clicking a grouping node
        // opens nothing.
        tree.MouseDoubleClick += (_, _) => open.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The summary docks top and the button bottom. The tree is added last so the DockPanel's
        // last child fills the space left between them.
        DockPanel.SetDock(open, Dock.Bottom); dock.Children.Add(open);
        dock.Children.Add(tree);
        // ShowDialog blocks until the location window is closed.
        new Window { Title = L("Location", "المصدر"), Content = dock, Owner = Window.GetWindow(this),
            Width = 520, Height = 440, MinWidth = 360, MinHeight = 260,
            ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brushes.White }.ShowDialog();
    }
    /// <summary>
    /// Stages a draft row in the grid where the user clicks: hovering shows where it goes, the
    /// staged row takes a description, unit and quantity and lists matching sources to link.
    /// Returns the draft, or null when cancelled (Escape, Cancel row, the view changed or the
    /// workspace closed).
    /// </summary>
    public async Task<ManualInsertDraft?> StageManualInsertAsync(RenriRio.Core.UseCases.ManualSourceIndex index)
    {
        // Without a current grid view nothing is staged and null is returned at once.
        if (qsView is null) return null;
        // RunContinuationsAsynchronously keeps the code after the await from running inline inside
        // whichever session handler sets the result.
        var session = new ManualInsertSession
        {
            completion = new(TaskCreationOptions.RunContinuationsAsynchronously), owner = this, index = index,
            description = new TextBox(), unit = new TextBox(), quantity = new TextBox(),
            matchLabel = new TextBlock { Margin = new Thickness(0, 6, 0, 2) }, matches = new StackPanel(),
            selected = new HashSet<string>(StringComparer.Ordinal), previousDescription = "",
            indicator = new OrderAdorner(_boq, _arabic), originalView = qsView, originalCursor = _boq.Cursor
        };
        // The adorner layer may be null. The insert indicator is then not shown, but staging still
        // proceeds.
        var layer = AdornerLayer.GetAdornerLayer(_boq);
        layer?.Add(session.indicator);
        var window = Window.GetWindow(this);
        _boq.Cursor = Cursors.Cross;
        // Every handler attached here has a matching removal in the finally block, so a finished
        // session leaves the grid untouched.
        _boq.PreviewKeyDown += session.OnKeyDown; _boq.MouseMove += session.OnMouseMove; _boq.PreviewMouseLeftButtonDown += session.OnMouseDown;
        _boq.LoadingRow += session.OnLoadingRow; _boq.UnloadingRow += session.OnUnloadingRow; Unloaded += session.OnUnloaded;
        session.description.TextChanged += session.OnTextChanged; session.unit.TextChanged += session.OnTextChanged;
        if (window is not null) window.Closed += session.OnWindowClosed;
        // The finally block runs however the task ends: with a draft, with null, or with an
        // exception.
        try { return await session.completion.Task; }
        finally
        {
            // The session is marked done and any pending match search is cancelled before its
            // handlers are detached.
            session.done = true;
            session.search?.Cancel();
            _boq.PreviewKeyDown -= session.OnKeyDown; _boq.MouseMove -= session.OnMouseMove; _boq.PreviewMouseLeftButtonDown -= session.OnMouseDown;
            _boq.LoadingRow -= session.OnLoadingRow; _boq.UnloadingRow -= session.OnUnloadingRow; Unloaded -= session.OnUnloaded;
            if (window is not null) window.Closed -= session.OnWindowClosed;
            layer?.Remove(session.indicator);
            _boq.Cursor = session.originalCursor;
            // When the session swapped in a staged view, the original ItemsSource is restored
            // before the staged view is disposed.
            if (session.stagedView is not null) { _boq.ItemsSource = session.originalView; session.stagedView.Dispose(); }
        }
    }


    private void InitializeOrdering()
    {
        Focusable = true;
        // A presentation change sets the presentation-only flag before queueing, so the queued
        // rebuild sees it.
        _vm.BreakdownPresentationChanged += () => { qsPresentationOnlyRebuild = true; QueueQsRebuild(); };
        FamilyChanged += () =>
        {
            // The map is rebuilt from scratch on every family change. If an item id appears in two
            // groups, the later group wins.
            orderFamilies.Clear();
            foreach (var group in _families)
                foreach (var item in group.Items)
                    orderFamilies[item.Id] = group.Key;
        };
        _boq.AllowDrop = true;
        _boq.PreviewDragOver += OrderOver;
        _boq.PreviewDrop += OrderDrop;
        // Leaving the grid clears the drop target, hides the adorner and resets the scroll
        // direction to 0.
        _boq.DragLeave += (_, _) => { orderTarget = null; orderAdorner?.Hide(); orderScrollDirection = 0; };
        Unloaded += (_, _) => ClearOrderFeedback();
    }

    private DataGridTemplateColumn CreateOrderColumn()
    {
        // The grip hosts its own local press/release state and captures the
        // mouse. A WPF Thumb keeps an internal drag flag that can remain true
        // after its owning row is virtualised away; a stateless button avoids
        // that ghost source entirely.
        var root = new FrameworkElementFactory(typeof(DockPanel));
        root.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        var grip = new FrameworkElementFactory(typeof(Button));
        grip.SetValue(DockPanel.DockProperty, Dock.Left);
        grip.SetValue(ContentControl.ContentProperty, "⠿");
        grip.SetValue(FrameworkElement.WidthProperty, 22.0);
        grip.SetValue(Control.PaddingProperty, new Thickness(0));
        grip.SetValue(Control.BorderThicknessProperty, new Thickness(0));
        grip.SetValue(FrameworkElement.CursorProperty, Cursors.SizeAll);
        grip.SetValue(UIElement.FocusableProperty, false);
        grip.SetValue(FrameworkElement.StyleProperty, OrderGripStyle());
        grip.SetBinding(FrameworkElement.ToolTipProperty, LocalizationService.UiBinding("Drag to arrange item · Ctrl+Z / Ctrl+Y"));
        // Adding the handler on the factory attaches it to every grip generated for a cell.
        grip.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OrderHandleDown));
        // Beside the grip, the tender sequence number is shown read-only;
        // its tooltip pairs it with the source item number.
        var number = new FrameworkElementFactory(typeof(TextBlock));
        number.SetBinding(TextBlock.TextProperty, new Binding("TenderSequence"));
        number.SetValue(TextBlock.TextWrappingProperty, TextWrapping.NoWrap);
        number.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        // The sequence number is forced left-to-right so it reads the same in a right-to-left
        // layout.
        number.SetValue(FrameworkElement.FlowDirectionProperty, FlowDirection.LeftToRight);
        var identityTip = new MultiBinding { StringFormat = "{0} · {1}" };
        identityTip.Bindings.Add(new Binding("TenderSequence"));
        identityTip.Bindings.Add(new Binding("ItemNumber"));
        number.SetBinding(FrameworkElement.ToolTipProperty, identityTip);
        number.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        root.AppendChild(grip); root.AppendChild(number);
        return new DataGridTemplateColumn
        {
            Header = "#", Width = new DataGridLength(64), MinWidth = 58,
            IsReadOnly = true, CanUserSort = false,
            CellTemplate = new DataTemplate { VisualTree = root }
        };
    }

    private Button OrderGrip(string family, Guid? item)
    {
        // Unlike the column grip, this grip carries its OrderSource in Tag, with an optional item
        // id, so the handler needs no lookup.
        var grip = new Button { Content = "⠿", Tag = new OrderSource(this, family, item), Width = 22, Padding = new Thickness(0), BorderThickness = new Thickness(0), Cursor = Cursors.SizeAll, Focusable = false, Style = OrderGripStyle(), ToolTip = L("Drag complete family · Ctrl+Z / Ctrl+Y", "اسحب العائلة كاملة · Ctrl+Z / Ctrl+Y") };
        grip.PreviewMouseLeftButtonDown += OrderHandleDown;
        return grip;
    }




    private static Style OrderGripStyle()
    {
        // A new Style instance is built on each call.
        var style = new Style(typeof(Button));
        // Quiet by default; the hover state is the affordance.
        style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        style.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(111, 142, 173))));
        var hot = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hot.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(15, 105, 246))));
        hot.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(232, 242, 255))));
        style.Triggers.Add(hot);
        return style;
    }

    /// <summary>
    /// Dragging is refused while the view model is busy, a worksheet rebuild is queued, or an index
    /// cancellation source exists.
    /// </summary>
    private bool CanOrder() => !_vm.IsBusy && !_vm.IsBreakdownEditBusy
        && !qsRebuildQueued && qsIndexCancellation is null;
    private void OrderHandleDown(object sender, MouseButtonEventArgs e)
    {
        // The press is marked handled first, so even an early return keeps it from reaching the
        // button or the row selection.
        e.Handled = true;
        if (sender is not Button grip) return;
        var payload = grip.Tag as OrderSource;
        // The DataContext fallback applies only to Boq viewport rows whose id has a known family.
        if (payload is null && grip.DataContext is BoqItem item && item.QsViewportKind == QsViewportKind.Boq
            && orderFamilies.TryGetValue(item.Id, out var itemFamily))
            payload = new OrderSource(this, itemFamily, item.Id);
        if (payload is null) return;
        if (!CanOrder())
        {
            // When blocked, the message is reported to the view model and also shown as a tooltip
            // on the grip that closes after 2 seconds.
            var message = L("Wait for the current worksheet update, then drag again.", "انتظر اكتمال تحديث الجدول ثم اسحب مجددًا.");
            _vm.ReportBreakdownInputIssue(message);
            var tip = new ToolTip { Content = message, PlacementTarget = grip, IsOpen = true, StaysOpen = false };
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            timer.Tick += (_, _) => { tip.IsOpen = false; timer.Stop(); }; timer.Start();
            return;
        }
        // The start point is taken relative to the grip, matching the positions measured in the
        // move handler.
        var start = e.GetPosition(grip);
        MouseEventHandler? move = null; MouseButtonEventHandler? release = null;
        move = (_, args) =>
        {
            var now = args.GetPosition(grip); var delta = now - start;
            // Movement below the system drag distance on both axes is ignored. Moving past it on
            // either axis starts the drag.
            if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // Capture is released and both handlers are detached before DoDragDrop, which blocks
            // until the drop ends, so they cannot fire again during or after it.
            grip.ReleaseMouseCapture(); grip.PreviewMouseMove -= move; if (release is not null) grip.PreviewMouseLeftButtonUp -= release;
            var data = new DataObject(OrderFormat, payload);
            DragDrop.DoDragDrop(grip, data, DragDropEffects.Move);
        };
        // Releasing without enough movement starts no drag and only undoes the capture and
        // handlers.
        release = (_, _) => { grip.ReleaseMouseCapture(); grip.PreviewMouseMove -= move; grip.PreviewMouseLeftButtonUp -= release; };
        grip.PreviewMouseMove += move; grip.PreviewMouseLeftButtonUp += release;
        // Capturing the mouse keeps move and release events coming to the grip while the pointer
        // leaves it.
        grip.CaptureMouse();
    }
}
