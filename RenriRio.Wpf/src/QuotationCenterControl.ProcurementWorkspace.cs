/*
 * Builds the procurement workspace on top of the control's existing root grid. It hides the
 * original content of the first two rows and puts a toolbar and a six-step workflow strip there,
 * then inserts a scope tab holding three panel columns and a four-part status bar into CenterTabs.
 * Workflow buttons and tab selection are kept in step both ways: ActivateStage picks a tab and a
 * focus target from a step, and CenterTabs.SelectionChanged works out the active step from the
 * selected tab. Each localized element registers a closure in _localizers so its text can be
 * applied again later, and _loadingProcurement stays true during setup so the selection handlers
 * don't save or refresh.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using RenriRio.Wpf.ViewModels;
namespace RenriRio.Wpf;

public sealed partial class QuotationCenterControl : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Content must be a Grid with at least two row definitions, or the cast and the RowDefinitions
    /// indexing below throw.
    /// </summary>
    private void InitializeProcurementWorkspace()
    {
        // While this is true, the market and currency SelectionChanged handlers return at once, so
        // setting ItemsSource and SelectedItem during setup triggers no save or refresh.
        _loadingProcurement = true;
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new System.Uri("/MEP RalviNo;component/Resources/QuotationCenterStyles.xaml", System.UriKind.Relative) });
        Resources["VendorLogoConverter"] = new VendorLogoConverter();
        var root = (System.Windows.Controls.Grid)Content;
        root.Margin = new System.Windows.Thickness(12, 8, 12, 12);
        // The existing children of rows 0 and 1 are only collapsed, not removed, so they stay in
        // the tree while the new toolbar and step strip take those rows.
        foreach (var child in root.Children.OfType<System.Windows.UIElement>().Where(c => System.Windows.Controls.Grid.GetRow(c) < 2)) child.Visibility = Visibility.Collapsed;
        root.RowDefinitions[0].Height = new System.Windows.GridLength(62);
        root.RowDefinitions[1].Height = new System.Windows.GridLength(102);
        var toolbar = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(7, 0, 7, 7) };
        var actions = new System.Windows.Controls.WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        _market.Style = QStyle("QuotationSelect"); _market.Width = 142; _market.Margin = new System.Windows.Thickness(8, 0, 4, 0);
        _market.ItemsSource = RenriRio.Core.Procurement.ProcurementMarkets.All; _market.DisplayMemberPath = nameof(RenriRio.Core.Procurement.MarketPack.Name); _market.SelectedValuePath = nameof(RenriRio.Core.Procurement.MarketPack.Iso);
        // The handler stores the ISO value from SelectedValuePath, or an empty string when nothing
        // is selected. It marks the market as manually chosen and clears the vendor and family
        // selections so they don't carry over to the new market. Then it saves and refreshes, in
        // that order. It does nothing if RequestRfqMailCenter returns false.
        _market.SelectionChanged += async (_, _) => { if (_loadingProcurement || !RequestRfqMailCenter()) return; _viewModel.State.Procurement.Market = _market.SelectedValue?.ToString() ?? ""; _viewModel.State.Procurement.MarketManuallySelected = true; _viewModel.State.Procurement.SelectedVendorIds.Clear(); _viewModel.State.Procurement.SelectedVendorFamilyKeys.Clear(); await _viewModel.SaveStateAsync(); await RefreshProcurementAsync(); };
        // If State.PricingCurrency isn't one of these six codes, the combo starts with no
        // selection. In the handler, a null selection falls back to the current ProjectCurrency.
        var currency = new System.Windows.Controls.ComboBox { Style = QStyle("QuotationSelect"), Width = 78, ItemsSource = new[] { "EGP", "SAR", "AED", "KWD", "USD", "EUR" }, SelectedItem = _viewModel.State.PricingCurrency, Margin = new System.Windows.Thickness(5, 0, 5, 0) };
        currency.SelectionChanged += async (_, _) => { if (_loadingProcurement || !RequestRfqMailCenter()) return; _viewModel.ProjectCurrency = currency.SelectedItem?.ToString() ?? _viewModel.ProjectCurrency; await _viewModel.SaveStateAsync(); await RefreshProcurementAsync(); };
        actions.Children.Add(currency);
        actions.Children.Add(_market);
        // The menu is built fresh on each click. Each item jumps straight to its tab by setting
        // CenterTabs.SelectedItem.
        var more = Buttonq("More", "المزيد", () =>
        {
            var menu = NewQuotationMenu();
            foreach (var pair in new[] { ("RFQ history", RfqsTab), ("Vendor Database", VendorsTab), ("History & Audit", HistoryTab) })
            {
                var item = new System.Windows.Controls.MenuItem { Header = pair.Item1 };
                item.Click += (_, _) => CenterTabs.SelectedItem = pair.Item2;
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        });
        actions.Children.Add(Buttonq("Import quotation", "استيراد عرض", () => ImportQuotation_Click(this, new()))); actions.Children.Add(more);
        // DisplayMemberPath is cleared first because WPF throws when both DisplayMemberPath and
        // ItemTemplate are set. The template's TextBlock binds to the given path and trims long
        // text with an ellipsis.
        void Display(System.Windows.Controls.ComboBox c, string path)
        {
            c.DisplayMemberPath = "";
            var text = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
            text.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new System.Windows.Data.Binding(path));
            text.SetValue(System.Windows.Controls.TextBlock.TextTrimmingProperty, System.Windows.TextTrimming.CharacterEllipsis);
            c.ItemTemplate = new System.Windows.DataTemplate { VisualTree = text };
        }
        // The actions are docked right and added before the title, so the title stack, as the last
        // child, fills the remaining width.
        toolbar.Children.Add(actions); System.Windows.Controls.DockPanel.SetDock(actions, System.Windows.Controls.Dock.Right);
        var titleStack = new System.Windows.Controls.StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        titleStack.Children.Add(Labelq("Quotation Center", "مركز عروض الأسعار", 27, true));
        var projectName = new System.Windows.Controls.TextBlock { FontSize = 11, Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(90,120,160)) };
        projectName.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(MainViewModel.ProjectName)) { Source = _viewModel });
        titleStack.Children.Add(projectName);
        toolbar.Children.Add(titleStack); root.Children.Add(toolbar);
        var steps = new System.Windows.Controls.Primitives.UniformGrid { Columns = 6 }; System.Windows.Controls.Grid.SetRow(steps, 1); root.Children.Add(steps);
        var labels = new[] { "Selected Scope", "Country Packs", "Recommended Vendors", "RFQ & Email", "Quotations", "Comparison" };
        var arabicLabels = new[] { "نطاق الطلب", "أسواق الشراء", "الموردون المقترحون", "طلب الأسعار والبريد", "عروض الموردين", "المقارنة" };
        var subtitles = new[] { "Items from breakdown", "Local market context", "Family-specific suppliers", "Prepare private drafts", "Import and track replies", "Compare and select" };
        // Builds the six step buttons. Their indices 0 to 5 are the stage numbers that
        // ActivateStage and the tab handler use.
        for (var i = 0; i < 6; i++)
        {
            // A C# for loop shares one variable across iterations, so n copies i. Without it every
            // closure below would see 6 and index past the label arrays.
            var n = i;
            // Number is zero-padded: i = 0 gives "01", i = 5 gives "06".
            var b = new RenriRio.Wpf.Controls.QuotationWorkflowButton { Number = (i + 1).ToString("00"), Label = labels[i], Subtitle = subtitles[i] };
            _workflow.Add(b); steps.Children.Add(b);
            // Re-applies the text direction, label and subtitle for the current language.
            // InvalidateVisual forces a redraw.
            _localizers.Add(() => { b.RightToLeftText = Ar; b.Label = Ar ? arabicLabels[n] : labels[n]; b.Subtitle = Ar ? new[] { "من بنود المقايسة", "سياق السوق المحلي", "موردون حسب العائلة", "مسودات مستقلة", "استيراد ومتابعة الردود", "مقارنة واختيار" }[n] : subtitles[n]; b.InvalidateVisual(); });
            b.Click += (_, _) => ActivateStage(n);
        }
        // The TabControl template becomes a bare ContentPresenter bound to SelectedContent, so no
        // tab headers show. Tabs are switched only from code: the step strip, the More menu and
        // ActivateStage.
        var tabTemplate = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.TabControl));
        var content = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
        content.SetBinding(System.Windows.Controls.ContentPresenter.ContentProperty, new System.Windows.Data.Binding(nameof(System.Windows.Controls.TabControl.SelectedContent)) { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        tabTemplate.VisualTree = content; CenterTabs.Template = tabTemplate;
        _scopeTab = new System.Windows.Controls.TabItem { Header = "Selected Scope" };
        // The star row holds the scrolling panel columns, and the auto row below holds the status
        // bar.
        var grid = new System.Windows.Controls.Grid(); grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) }); grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
        var columnsScroller = new System.Windows.Controls.ScrollViewer { VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled, Content = _procurementColumns };
        grid.Children.Add(columnsScroller);
        // The first column gets a 1.3 share and the others 1 each. With 1320 px available, that is
        // 1320 × 1.3 / 3.3 = 520 px, and 400 px for each of the other two.
        for (var i = 0; i < 3; i++) _procurementColumns.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(i == 0 ? 1.3 : 1, System.Windows.GridUnitType.Star) });
        for (var i = 0; i < 3; i++) _procurementColumns.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
        // The columns and rows must exist before the panels are built, because Panelq places each
        // panel's border into a column of _procurementColumns.
        BuildScopePanel();
        BuildVendorPanel();
        BuildEmailPanel(); FinalizeProcurementPanels();
        InitializeQuotationFocus(); InstallVendorDataNotice();
        // Rich item labels without changing the underlying combo boxes.
        Display(_market, "Name"); Display(_emailSelect, "Recipient.VendorName"); Display(_templateSelect, "Name");
        InstallVendorSelectionLogos();
        var statusBar = new System.Windows.Controls.Grid();
        for (var i = 0; i < 4; i++) statusBar.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        var statusBorder = new System.Windows.Controls.Border { Style = QStyle("QuotationStatusBar"), Child = statusBar };
        System.Windows.Controls.Grid.SetRow(statusBorder, 1); grid.Children.Add(statusBorder);
        // Each of the four status texts goes in its own equal column. Only the first has no left
        // divider: i = 0 gets a zero border, every later one a 1 px left border.
        var segments = new[] { _packageStatus, _vendorSummary, _status, _familySummary };
        for (var i = 0; i < segments.Length; i++)
        {
            var text = segments[i]; text.FontSize = 10.5; text.TextWrapping = TextWrapping.NoWrap; text.TextTrimming = TextTrimming.CharacterEllipsis; text.VerticalAlignment = VerticalAlignment.Center;
            // The tooltip binds to the TextBlock's own Text, so text cut off by NoWrap and
            // ellipsis can still be read in full.
            text.SetBinding(ToolTipProperty, new System.Windows.Data.Binding(nameof(System.Windows.Controls.TextBlock.Text)) { Source = text });
            var segment = new System.Windows.Controls.Border { Padding = new System.Windows.Thickness(10, 0, 10, 0), BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(218, 229, 241)), BorderThickness = i == 0 ? new System.Windows.Thickness(0) : new System.Windows.Thickness(1,0,0,0), Child = text };
            System.Windows.Controls.Grid.SetColumn(segment, i); statusBar.Children.Add(segment);
        }
        // The scope tab is inserted at index 0 and selected, so the workspace opens on it.
        _scopeTab.Content = grid; CenterTabs.Items.Insert(0, _scopeTab); CenterTabs.SelectedItem = _scopeTab;
        SizeChanged += (_, _) => ResizeProcurement();
        // Cancel pending recommendations and flush email drafts when the control is unloaded.
        Unloaded += (_, _) => { _recommendationCancellation?.Cancel(); FlushMailOnLeave(); };
        InitializeMailAutosave();
        // The Source check skips SelectionChanged events that bubble up from combo boxes or grids
        // inside the tabs. QuotationsTab marks step index 4 active, ComparisonTab index 5, and any
        // other tab index 0.
        CenterTabs.SelectionChanged += (_, e) => { if (ReferenceEquals(e.Source, CenterTabs)) for (var j = 0; j < _workflow.Count; j++) _workflow[j].Active = CenterTabs.SelectedItem == QuotationsTab ? j == 4 : CenterTabs.SelectedItem == ComparisonTab ? j == 5 : j == 0; };
        _workspaceProject = _viewModel.State.ProjectId;
        // Add user-meaningful quote terms to comparison.
        foreach (var pair in new[] { ("VAT", nameof(ComparisonLineView.VatRate)), ("Discount", nameof(ComparisonLineView.Discount)), ("Payment terms", nameof(ComparisonLineView.PaymentTerms)), ("Validity", nameof(ComparisonLineView.Validity)) })
            ComparisonGrid.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = pair.Item1, Binding = new System.Windows.Data.Binding(pair.Item2), Width = 110, IsReadOnly = true });
        // This runs on every Loaded, after the visual tree exists, so buttons created after this
        // point are restyled too.
        Loaded += (_, _) => ModernizeLegacyControls(this);
        InstallSelectedItemsFrame(root, toolbar, actions, grid);
        InstallRemainingQuotationStages();
        ApplyProcurementLocalization();
        // ActivateStage(0) runs while _loadingProcurement is still true, and the flag is cleared
        // only as the last step.
        ResizeProcurement(); ActivateStage(0); _loadingProcurement = false;
    }

    /// <summary>
    /// Recursive walk of the visual tree. Any button without one of the four quotation styles gets
    /// QuotationSecondary. Buttons tagged "QcKeepStyle" and workflow buttons are left alone.
    /// </summary>
    private void ModernizeLegacyControls(DependencyObject parent)
    {
        // Walks every visual child depth-first. The recursion continues into buttons as well,
        // including restyled and skipped ones.
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            // A button is left unchanged if it has the "QcKeepStyle" tag, is a workflow button, or
            // already uses one of the four named styles, compared by reference. Any other button
            // gets QuotationSecondary.
            if (child is System.Windows.Controls.Button button && button.Tag as string != "QcKeepStyle" && button is not Controls.QuotationWorkflowButton && !ReferenceEquals(button.Style, QStyle("QuotationPrimary")) && !ReferenceEquals(button.Style, QStyle("QuotationButton")) && !ReferenceEquals(button.Style, QStyle("QuotationSecondary")) && !ReferenceEquals(button.Style, QStyle("QuotationTertiary")))
                button.Style = QStyle("QuotationSecondary");
            ModernizeLegacyControls(child);
        }
    }

    /// <summary>
    /// If ActivateSelectedItemsStage reports that it handled the index, nothing else happens here.
    /// </summary>
    private void ActivateStage(int index)
    {
        if (ActivateSelectedItemsStage(index)) return;
        // This loop marks the step before the tab changes. Indices 4 and 5 return right after
        // selecting their tab, which the tab handler also maps to steps 4 and 5.
        for (var i = 0; i < _workflow.Count; i++) _workflow[i].Active = i == index;
        if (index == 4) { CenterTabs.SelectedItem = QuotationsTab; return; }
        if (index == 5) { CenterTabs.SelectedItem = ComparisonTab; return; }
        // Indices 1 to 3, and any other value, share the scope tab. Only the focused control tells
        // them apart, and any value not matched below focuses _scopeGrid.
        CenterTabs.SelectedItem = _scopeTab;
        if (index == 1) _market.Focus(); else if (index == 2) _recommended.Focus(); else if (index == 3) _subject.Focus(); else _scopeGrid.Focus();
        // This second pass is needed because selecting _scopeTab can fire the tab handler, which
        // marks step 0. For example, ActivateStage(2) from the Quotations tab would otherwise end
        // with step 0 highlighted.
        for (var i = 0; i < _workflow.Count; i++) _workflow[i].Active = i == index;
    }

    /// <summary>
    /// The text is set once now and registered in _localizers for later language changes. The
    /// strong flag picks both the SemiBold weight and the darker of the two colors.
    /// </summary>
    private System.Windows.Controls.TextBlock Labelq(string en, string ar, double size = 11, bool strong = false)
    {
        var t = new System.Windows.Controls.TextBlock { FontSize = size, FontWeight = strong ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal, Foreground = (Brush)new BrushConverter().ConvertFromString(strong ? "#092A60" : "#5A78A0")!, TextWrapping = TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 2, 0, 6) };
        _localizers.Add(() => t.Text = Ar ? ar : en); t.Text = Ar ? ar : en; return t;
    }
    private System.Windows.Controls.TextBlock SectionLabelq(string en, string ar) { var t = new System.Windows.Controls.TextBlock { Style = QStyle("QuotationSectionLabel") }; _localizers.Add(() => t.Text = Ar ? ar : en); t.Text = Ar ? ar : en; return t; }
    /// <summary>
    /// Every button made here is restyled only if its style is not one of the four accepted styles,
    /// so QuotationPrimary and QuotationSecondary survive ModernizeLegacyControls.
    /// </summary>
    private System.Windows.Controls.Button Buttonq(string en, string ar, Action action, bool primary = false) { var b = new System.Windows.Controls.Button { Style = QStyle(primary ? "QuotationPrimary" : "QuotationSecondary") }; _localizers.Add(() => b.Content = Ar ? ar : en); b.Content = Ar ? ar : en; b.Click += (_, _) => action(); return b; }
    /// <summary>
    /// The async lambda becomes an async void Action in Buttonq, so any exception from action is
    /// caught here and shown through _interaction.Info rather than escaping the click handler.
    /// </summary>
    private System.Windows.Controls.Button AsyncButtonq(string en, string ar, Func<Task> action, bool primary = false) => Buttonq(en, ar, async () => { try { await action(); } catch (Exception ex) { _interaction.Info(ex.Message, "Quotation Center"); } }, primary);
    /// <summary>
    /// Returns the inner StackPanel for the caller to fill. The bordered ScrollViewer around it is
    /// placed in the given column and also added to _procurementPanels.
    /// </summary>
    private System.Windows.Controls.StackPanel Panelq(string en, string ar, int column)
    {
        var p = new System.Windows.Controls.StackPanel();
        var header = new System.Windows.Controls.DockPanel();
        // The column index is captured, so Expand focuses the panel in this same column.
        var expand = Buttonq("⛶ Expand", "⛶ تكبير", () => FocusProcurementPanel(column));
        System.Windows.Controls.DockPanel.SetDock(expand, System.Windows.Controls.Dock.Right);
        header.Children.Add(expand);
        header.Children.Add(Labelq(en, ar, 16, true));
        p.Children.Add(header);
        var border = new System.Windows.Controls.Border { Style = QStyle("QuotationPanel"), Child = new System.Windows.Controls.ScrollViewer { Content = p, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled } };
        System.Windows.Controls.Grid.SetColumn(border, column); _procurementColumns.Children.Add(border); _procurementPanels.Add(border); return p;
    }

    /// <summary>
    /// The scope panel is entirely the selected-items panel.
    /// </summary>
    private void BuildScopePanel() => BuildSelectedItemsPanel();
}
