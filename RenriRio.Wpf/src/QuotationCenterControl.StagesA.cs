/*
 * Adapts the quotation center's selected-items workspace to the control's size, and fills its
 * headers, metric tiles, selection checkboxes and empty-state text. It also offers a menu of
 * related actions. ResizeSelectedItemsFrame reflows the header, filters, metrics, grid columns and
 * footer by comparing ActualWidth, ActualHeight and the width left beside the navigation column
 * against fixed thresholds. UpdateSelectedItemsPresentation recomputes its counts from _scopes and
 * the grid's current rows, so it has to run again whenever either changes. ArmCountdown shows an
 * undo notice before an RFQ batch is sent, and InstallRemainingQuotationStages builds the later
 * stages and wires the events that keep their presentation in step.
 */
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.ViewModels;
using Microsoft.Win32;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace RenriRio.Wpf;

public sealed partial class QuotationCenterControl : UserControl
{
    /// <summary>
    /// Returns false without changing anything when there is no procurement tab, and true after
    /// reflowing. The casts and index lookups assume a fixed shape: header, filter and footer grids
    /// hold two children, action and option hosts are WrapPanels, and values panels hold two
    /// TextBlocks. Other shapes throw.
    /// </summary>
    private bool ResizeSelectedItemsFrame()
    {
        if (_existingProcurementTab == null) return false;
        bool compact = ActualHeight < 610;
        if (_procurementPanels.Count > 0) _procurementPanels[0].Padding = new Thickness(compact ? 12 : 16);
        // The navigation column takes about a fifth of the width, kept between 192 and 306, and is
        // 0 when the workspace is expanded. At width 1400 it is 275.8; at width 800 the 157.6
        // result is raised to 192. The width that remains after a further 38 is taken off drives
        // the filter and footer stacking below.
        double navigation = _workspaceExpanded ? 0 : Math.Clamp(ActualWidth * 0.197, 192, 306);
        double available = ActualWidth - navigation - 38;
        if (_quotationNavigationWidth != null) _quotationNavigationWidth.Width = new GridLength(navigation);
        if (_quotationHero != null) _quotationHero.MinHeight = compact ? 76 : 94;
        bool smallHero = ActualWidth < 1100 || compact;
        if (_quotationHeroTitle != null) _quotationHeroTitle.FontSize = smallHero ? 22 : 29;
        if (_quotationHeroDescription != null) _quotationHeroDescription.FontSize = smallHero ? 10 : 12;
        if (_selectedItemsTitle != null) _selectedItemsTitle.FontSize = compact ? 20 : 24;
        foreach (var button in _quotationNavigation)
            if (button.Content is Grid content && content.Children[1] is TextBlock caption)
                caption.FontSize = ActualWidth < 1200 ? 12 : 14;
        // Switches a two-child grid between side by side, with the moving element in row 0 and
        // column 1, and stacked, with the moving element in row 1 under the leading one and both
        // spanning two columns.
        static void Stack(UIElement moving, UIElement leading, bool stacked)
        {
            Grid.SetColumn(moving, stacked ? 0 : 1);
            Grid.SetRow(moving, stacked ? 1 : 0);
            Grid.SetColumnSpan(moving, stacked ? 2 : 1);
            Grid.SetColumnSpan(leading, stacked ? 2 : 1);
        }
        bool narrow = ActualWidth < 1000;
        if (_selectedItemsHeader != null)
        {
            _selectedItemsHeader.Margin = new Thickness(0, 0, 0, compact ? 6 : 10);
            var actions = _selectedItemsHeader.Children[1];
            // Action buttons drop below the title once the control is narrower than 1250.
            Stack(actions, _selectedItemsHeader.Children[0], ActualWidth < 1250);
            if (_selectedItemsSubtitle != null) _selectedItemsSubtitle.Visibility = narrow || compact ? Visibility.Collapsed : Visibility.Visible;
            foreach (var action in ((WrapPanel)actions).Children.OfType<Button>())
            {
                action.Padding = narrow ? new Thickness(8, 6, 8, 6) : new Thickness(12, 7, 12, 7);
                if (action.Content is StackPanel face && face.Children[1] is TextBlock text)
                    text.FontSize = narrow ? 11 : 12;
            }
        }
        if (_selectedItemsMetricsPanel != null)
        {
            // Below a height of 510, each tile shows its value and label on one line, with the
            // label shifted 7 units to the right.
            bool flat = ActualHeight < 510;
            foreach (var tile in _selectedItemsMetricsPanel.Children.OfType<Border>())
            {
                tile.MinHeight = narrow || compact ? 40 : 58;
                if (tile.Child is not DockPanel dock) continue;
                dock.Children[0].Visibility = narrow || compact ? Visibility.Collapsed : Visibility.Visible;
                if (dock.Children[1] is StackPanel values)
                {
                    values.Orientation = flat ? Orientation.Horizontal : Orientation.Vertical;
                    ((TextBlock)values.Children[1]).Margin = flat ? new Thickness(7, 0, 0, 0) : new Thickness(0);
                    ((TextBlock)values.Children[0]).FontSize = compact ? 19 : 23;
                    ((TextBlock)values.Children[1]).FontSize = compact ? 11 : 12;
                }
            }
        }
        if (_selectedItemsFilters != null)
        {
            // Filters stack when the width beside the navigation falls under 785. At width 1100
            // with the navigation shown, available is 1100 - 216.7 - 38 = 845.3, so they stay on
            // one row.
            bool stacked = available < 785;
            var options = (WrapPanel)_selectedItemsFilters.Children[1];
            Stack(options, _selectedItemsFilters.Children[0], stacked);
            options.HorizontalAlignment = stacked ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            _selectedItemsFilters.Margin = new Thickness(0, 0, 0, compact || narrow ? 6 : 12);
        }
        // Columns 3 to 6 are resized only when the grid has all eight columns; the other columns
        // keep their widths.
        if (_scopeGrid.Columns.Count == 8)
        {
            bool tight = ActualWidth < 1200;
            foreach (var (index, width) in new[] { (3, tight ? 58d : 84d), (4, tight ? 76d : 100d), (5, tight ? 126d : 164d), (6, tight ? 116d : 140d) })
                _scopeGrid.Columns[index].Width = width;
        }
        if (_selectedItemsFooter != null)
        {
            _selectedItemsFooter.Margin = new Thickness(0, narrow || compact ? 4 : 11, 0, 0);
            // Here Children[0] is the element that moves, and it drops under Children[1] when the
            // available width is below 720.
            Stack(_selectedItemsFooter.Children[0], _selectedItemsFooter.Children[1], available < 720);
        }
        // Turns the procurement columns grid into a single star-height row with auto height and no
        // vertical scrolling. This needs at least three row definitions.
        _procurementColumns.Height = double.NaN;
        if (_procurementColumns.Parent is ScrollViewer scroller) scroller.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        for (int row = 0; row < 3; row++)
            _procurementColumns.RowDefinitions[row].Height = row == 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        foreach (var panel in _procurementPanels.Skip(1))
        {
            // Panels hosted outside the columns grid stay where they are; the others are stacked
            // into row 0 across three columns with no height cap.
            if (!ReferenceEquals(panel.Parent, _procurementColumns)) continue;
            Grid.SetRow(panel, 0);
            Grid.SetColumn(panel, 0);
            Grid.SetColumnSpan(panel, 3);
            panel.MaxHeight = double.PositiveInfinity;
        }
        return true;
    }

    private void ApplySelectedItemsHeaders()
    {
        // Headers are left alone unless all eight columns exist. The loop skips the blank first
        // and last entries, so those two column headers are never overwritten.
        if (_scopeGrid.Columns.Count != 8) return;
        string[] headers = Ar
            ? new[] { "", "#", "العنصر / الوصف", "الوحدة", "الكمية", "الحزمة", "العائلة", "" }
            : new[] { "", "#", "Item / Description", "Unit", "Qty", "Package", "Family", "" };
        for (int i = 1; i < headers.Length - 1; i++) _scopeGrid.Columns[i].Header = headers[i];
        AutomationProperties.SetName(_headerSelectVisible, Lq("Select all visible RFQ items", "تحديد كل البنود الظاهرة"));
        AutomationProperties.SetName(_scopeSearch, Lq("Search selected BOQ items", "بحث في البنود المختارة"));
    }

    private void UpdateSelectedItemsPresentation()
    {
        if (_selectedItemsLayout == null) return;
        // Lines found in several scopes are counted once, keeping the first line per BoqItemId.
        // Rows are the grid's current Items, so the metrics cover every selected line while the
        // caption covers only what the grid holds.
        var lines = _scopes.SelectMany(x => x.Lines).DistinctBy(x => x.BoqItemId).ToArray();
        var rows = _scopeGrid.Items.OfType<QuotationScopeRow>().ToArray();
        int included = rows.Count(x => x.Included);
        _selectedItemMetrics[0].Text = lines.Length.ToString("N0");
        // Blank or whitespace package names are not counted as packages; family ids are counted
        // without any such filter.
        _selectedItemMetrics[1].Text = lines.Select(x => x.Package).Where(v => !string.IsNullOrWhiteSpace(v)).Distinct().Count().ToString("N0");
        _selectedItemMetrics[2].Text = lines.Select(x => x.FamilyId).Distinct().Count().ToString("N0");
        _selectedItemMetrics[3].Text = _viewModel.State.PricingCurrency;
        _selectionCaption.Text = Lq($"{included:N0} of {rows.Length:N0} visible items included", $"مدرج {included:N0} من {rows.Length:N0} بند ظاهر");
        _selectionCaption.ToolTip = Lq("Checkboxes include visible items in RFQ; highlighted rows are used for item actions.", "مربعات الاختيار تضم البنود الظاهرة في الطلب؛ الصفوف المظللة تستخدم لإجراءات البنود.");
        // The flag is true only while both checkboxes are being set from code below, and then it
        // drops back.
        _syncingScopeSelection = true;
        // None included gives false, all included gives true, and anything in between gives null,
        // which is shown as indeterminate. With zero rows the result is false and both checkboxes
        // are disabled.
        bool? aggregate = included == 0 ? false : included == rows.Length ? true : null;
        _headerSelectVisible.IsChecked = _selectVisibleItems.IsChecked = aggregate;
        _selectVisibleItems.IsEnabled = _headerSelectVisible.IsEnabled = rows.Length > 0;
        _syncingScopeSelection = false;
        if (_scopeUndoButton != null) _scopeUndoButton.IsEnabled = _lastRemoval != null;
        // Remove acts on highlighted rows or on checked rows, so one of either is enough to enable
        // it.
        if (_scopeRemoveButton != null) _scopeRemoveButton.IsEnabled = _scopeGrid.SelectedItems.Count > 0 || included > 0;
        if (_emptyScopeSurface != null) _emptyScopeSurface.Visibility = rows.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Loading takes precedence over the other messages. Otherwise, no deduplicated lines means
        // nothing was selected, and lines with zero grid rows means the filters hide everything.
        _emptyScopeTitle.Text = _loadingProcurement ? Lq("Loading selected items…", "جارٍ تحميل البنود…") : lines.Length == 0 ? Lq("No RFQ items selected", "لا توجد بنود مختارة لطلب الأسعار") : Lq("No items match these filters", "لا توجد بنود تطابق معايير التصفية هذه");
        _emptyScopeDetail.Text = lines.Length == 0 ? Lq("Mark items for RFQ in Mechanical or Electrical, then send the checked items to Quotation Center.", "حدّد بنود طلب الأسعار في الميكانيكا أو الكهرباء ثم أرسل البنود المحددة إلى مركز عروض الأسعار.") : Lq("Adjust the search or reset filters to show the selected items.", "عدّل البحث أو امسح التصفية لإظهار البنود المحددة.");
    }

    private void ResetSelectedItemsFilters()
    {
        // Each filter goes back to its first entry, and the search text is cleared last.
        _disciplineFilter.SelectedIndex = 0;
        _packageFilter.SelectedIndex = 0;
        _familyFilter.SelectedIndex = 0;
        _scopeSearch.Clear();
    }

    private void ShowSelectedItemsMenu(Button target)
    {
        // A new menu is built on every call; it opens below the button and flows right to left
        // when Ar is set.
        var menu = new ActionContextMenu { PlacementTarget = target, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, FlowDirection = Ar ? FlowDirection.RightToLeft : FlowDirection.LeftToRight };
        // Each entry's header comes from Lq with the given pair, and its Click runs the action
        // directly.
        void addItem(string en, string ar, Action action)
        {
            var item = new System.Windows.Controls.MenuItem { Header = Lq(en, ar) };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
        addItem("RFQ family / item actions", "عائلة طلب السعر / إجراءات البنود", ShowRfqFamilyMenu);
        addItem("Clear visible checkboxes", "إلغاء تحديد البنود الظاهرة", () => SetVisibleScopeInclusion(false));
        addItem("Reset filters", "مسح التصفية", ResetSelectedItemsFilters);
        menu.Items.Add(new Separator());
        // The existing click handlers are reused, with this control as the sender and an empty
        // RoutedEventArgs.
        addItem("View RFQ folder", "فتح مجلد طلبات الأسعار", () => OpenRfqExportFolder_Click(this, new RoutedEventArgs()));
        addItem("Import supplier quotation", "استيراد عرض مورد", () => ImportQuotation_Click(this, new RoutedEventArgs()));
        addItem("RFQ history", "سجل طلبات الأسعار", ShowSentRfqs);
        // Tab entries switch CenterTabs to whatever ExistingTab returns for the named tab.
        addItem("Vendor Database", "قاعدة الموردين", () => CenterTabs.SelectedItem = ExistingTab("VendorsTab"));
        addItem("History & Audit", "السجل والمراجعة", () => CenterTabs.SelectedItem = ExistingTab("HistoryTab"));
        addItem("Country Packs", "أسواق الشراء", () => CenterTabs.SelectedItem = ExistingTab("ChannelsTab"));
        menu.Items.Add(new Separator());
        addItem("Expand selected items", "تكبير واجهة البنود", FocusSelectedItems);
        menu.IsOpen = true;
    }

    private void FocusSelectedItems()
    {
        ToggleWorkspaceExpansion();
    }

    /// <summary>
    /// Runs ArmCountdown on the control's dispatcher, and Unwrap flattens the Task&lt;Task&gt;, so
    /// callers on any thread await the countdown itself. That task completes when the time runs out
    /// and is canceled on Undo, token cancellation, hiding, unloading or closing the notice.
    /// </summary>
    private Task WaitForUndoAsync(ProjectState project, RfqBatch batch, CancellationToken token)
        => Dispatcher.InvokeAsync(() => ArmCountdown(project, batch, token)).Task.Unwrap();

    private Task ArmCountdown(ProjectState project, RfqBatch batch, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var owner = Window.GetWindow(this);
        // Refuses to arm when the control has no window or is hidden, or when the project or batch
        // is no longer the current one. A stale request therefore ends as canceled instead of
        // sending.
        if (owner == null || !IsVisible || !ReferenceEquals(project, _viewModel.State) || !ReferenceEquals(batch, _activeBatch)) throw new OperationCanceledException();
        // The delay is read from stored preferences on every call. A value of zero or less settles
        // as a send on the first 150 ms tick.
        int seconds = new UserPreferencesStore().LoadUndoSendSeconds();
        var clock = Stopwatch.StartNew();
        var label = new TextBlock { FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) };
        var undo = new Button { MinWidth = 105, HorizontalAlignment = HorizontalAlignment.Left };
        undo.SetResourceReference(StyleProperty, "ModalSecondaryButton");
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(label); panel.Children.Add(undo);
        var notice = new Window { Owner = owner, Width = 370, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = panel };
        // Continuations run asynchronously, so awaiting code does not resume inside TrySettle
        // while it is still unhooking handlers on the UI thread.
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        // Guards against a second settlement, since the token, Undo, the timer, visibility,
        // unloading and window closing can all fire.
        bool settled = false;
        CancellationTokenRegistration registration = default;
        // Cancelling the token settles the countdown without sending; the registration is disposed
        // during settlement.
        registration = token.Register(() => TrySettle(false, null));
        void refresh(object? sender, EventArgs e)
        {
            // Elapsed time is truncated to whole seconds. With seconds = 5 and 2.7 s elapsed,
            // (int)2.7 = 2 and the label shows 3; it never goes below 0. LanguageChanged reruns
            // this method to rewrite the text.
            var remaining = Math.Max(0, seconds - (int)clock.Elapsed.TotalSeconds);
            label.Text = Lq($"Sending RFQ in {remaining}s — Undo to abort before export.", $"سيتم إرسال الطلب خلال {remaining} ثانية — تراجع لإلغائه قبل التصدير.");
            undo.Content = Lq("Undo", "تراجع");
        }
        // Stops the timer, removes every handler hooked below and disposes the registration before
        // closing the notice, so Closed cannot re-enter. Only an expired countdown sets a result
        // (true); every other path cancels the task.
        void TrySettle(bool sendRequested, bool? userResult)
        {
            if (settled) return; settled = true;
            tick.Stop(); IsVisibleChanged -= Visible; Unloaded -= Detached; _localization.LanguageChanged -= refresh;
            notice.Closed -= Closed; undo.Click -= Undo; tick.Tick -= Tick; registration.Dispose();
            notice.Close();
            if (!sendRequested) done.TrySetCanceled();
            else done.TrySetResult(sendRequested);
        }
        // Hiding or unloading the control ends the countdown without sending.
        void Visible(object? sender, DependencyPropertyChangedEventArgs e) { if (!IsVisible) TrySettle(false, null); }
        void Detached(object sender, RoutedEventArgs e) => TrySettle(false, null);
        void Tick(object? sender, EventArgs e) { refresh(sender, e); if (clock.Elapsed.TotalSeconds >= seconds) TrySettle(true, null); }
        // A user closing the notice counts the same as Undo.
        void Closed(object? sender, EventArgs e) { if (!settled) TrySettle(false, null); }
        void Undo(object? sender, RoutedEventArgs e) => TrySettle(false, false);
        // Handlers are attached only after all the locals they use exist. The text is then filled
        // once, before the notice shows and the timer starts.
        IsVisibleChanged += Visible; Unloaded += Detached; _localization.LanguageChanged += refresh; notice.Closed += Closed; undo.Click += Undo; tick.Tick += Tick;
        refresh(null, EventArgs.Empty);
        notice.Show(); tick.Start();
        return done.Task;
    }
    private void InstallRemainingQuotationStages()
    {
        // Styles are merged before the stage builders run, and the stages are then installed in
        // this order.
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/MEP RalviNo;component/Resources/QuotationStagesStyles.xaml", UriKind.Relative) });
        InstallRecommendedVendorStage();
        InstallMailPresentationStage();
        InstallQuotationPresentationStage();
        InstallComparisonPresentationStage();
        // Each remaining stage gets an expand button whose automation id is QcExpand followed by
        // the automation id of the stage's surface.
        foreach (var stage in _remainingStages)
            stage.Actions.Children.Add(WorkspaceExpandButton("QcExpand" + AutomationProperties.GetAutomationId(stage.Surface)));
        // In the existing procurement tab, the shell's first child and every element in row 1 of
        // its columns grid are hidden.
        if (_existingProcurementTab?.Content is Grid shell)
        {
            shell.Children[0].Visibility = Visibility.Collapsed;
            if (shell.Children[1] is Grid columns)
                foreach (UIElement child in columns.Children)
                    if (Grid.GetRow(child) == 1) child.Visibility = Visibility.Collapsed;
        }
        // Each call subscribes the handlers below again, so calling it more than once would run
        // each refresh more than once.
        _remainingStagesInstalled = true;
        SizeChanged += (_, _) => ResizeRemainingStages();
        // SelectionChanged bubbles up from selectors nested inside the tabs, so only changes
        // raised by CenterTabs itself refresh and resize the stages.
        CenterTabs.SelectionChanged += (_, e) => { if (ReferenceEquals(e.Source, CenterTabs)) { UpdateRemainingStagePresentation(); ResizeRemainingStages(); } };
        // Recommended-vendor selection changes are ignored while procurement data is loading, but
        // item changes still trigger a refresh.
        _recommended.SelectionChanged += (_, _) => { if (!_loadingProcurement) UpdateRemainingStagePresentation(); };
        _recommended.ItemContainerGenerator.ItemsChanged += (_, _) => UpdateRemainingStagePresentation();
        _emailSelect.SelectionChanged += (_, _) => UpdateRemainingStagePresentation();
        // Watches the Text of both status blocks through a property descriptor and refreshes the
        // mail and selected-items presentation whenever either text changes.
        foreach (var text in new[] { _packageStatus, _status }) DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock)).AddValueChanged(text, (_, _) =>
        {
            UpdateMailPresentation();
            UpdateSelectedItemsPresentation();
        });
        // Each change to the comparison collection refreshes the stages and queues a matrix
        // rebuild.
        _comparison.CollectionChanged += (_, _) =>
        {
            UpdateRemainingStagePresentation();
            QueueComparisonMatrix();
        };
        QuotationsGrid.SelectionChanged += (_, _) => UpdateRemainingStagePresentation();
        // Ends with one localization pass and one presentation pass, so the stages start filled
        // without waiting for an event.
        ApplyRemainingStageLocalization();
        UpdateRemainingStagePresentation();
    }
}
