/*
 * Builds the whole tree in code and stores each named element in its field. Buttons, selectors and
 * grids are wired to their handlers as they are created. All grids are read-only except the
 * comparison grid's Adjustment column.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using RenriRio.Core.Domain;

namespace RenriRio.Wpf;

/// <summary>
/// The control's element tree, built in code in place of its markup: header, metrics and the
/// RFQ, quotation, comparison, vendor and history tabs with the named elements the other pieces
/// use. The procurement workspace later hides rows 0 and 1 and re-homes most of these elements
/// into its stages, so the RFQ and vendor actions sit in their tabs' bars, which stay reachable.
/// </summary>
public sealed partial class QuotationCenterControl
{
    private void InitializeComponent()
    {
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var headerActions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(headerActions, Dock.Right);
        header.Children.Add(headerActions);
        ImportQuoteButton = HeaderButton(ImportQuoteButtonText = new TextBlock(), ImportQuotation_Click, headerActions);
        var titles = new StackPanel();
        titles.Children.Add(GreetingText = new TextBlock { FontSize = 11 });
        titles.Children.Add(TitleText = new TextBlock { FontSize = 24, FontWeight = FontWeights.SemiBold });
        titles.Children.Add(SubtitleText = new TextBlock { TextWrapping = TextWrapping.Wrap });
        header.Children.Add(titles);
        Put(root, header, 0);

        var metrics = new UniformGrid { Columns = 5, Margin = new Thickness(0, 0, 0, 10) };
        foreach (var (value, label) in new[] { (RfqMetric = new TextBlock(), RfqMetricLabel = new TextBlock()), (SentMetric = new TextBlock(), SentMetricLabel = new TextBlock()),
            (QuoteMetric = new TextBlock(), QuoteMetricLabel = new TextBlock()), (VendorMetric = new TextBlock(), VendorMetricLabel = new TextBlock()), (ReviewMetric = new TextBlock(), ReviewMetricLabel = new TextBlock()) })
        {
            value.FontSize = 20; value.FontWeight = FontWeights.SemiBold;
            var card = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
            card.Children.Add(value); card.Children.Add(label);
            metrics.Children.Add(card);
        }
        Put(root, metrics, 1);

        CenterTabs = new TabControl();
        Put(root, CenterTabs, 2);

        // RFQs: scope creation, the RFQ register, its items and their quantity sources.
        var rfqBar = new WrapPanel();
        DisciplineSelector = Choices(("Mechanical", "Mechanical"), ("Electrical", "Electrical"));
        DisciplineSelector.SelectionChanged += RfqFilter_Changed;
        PackageBox = new TextBox { MinWidth = 160 };
        CurrencySelector = new ComboBox();
        // The project's currencies, the project's own chosen.
        foreach (var option in _viewModel.CurrencyOptions) CurrencySelector.Items.Add(new ComboBoxItem { Content = option.Code, IsSelected = option.Code == _viewModel.ProjectCurrency });
        DueDatePicker = new DatePicker();
        RevisionButton = Click(new Button(), CreateRevision_Click);
        foreach (var element in new FrameworkElement[] { DisciplineSelector, PackageBox, CurrencySelector, DueDatePicker, RevisionButton }) { element.Margin = new Thickness(0, 0, 8, 8); rfqBar.Children.Add(element); }
        CreateRfqButton = HeaderButton(CreateRfqButtonText = new TextBlock(), OnCreateScopeAndRfq, rfqBar);
        ClearRfqSelectionButton = HeaderButton(ClearRfqSelectionButtonText = new TextBlock(), ClearRfqSelection_Click, rfqBar);
        OpenRfqExportFolderButton = HeaderButton(OpenRfqExportFolderButtonText = new TextBlock(), OpenRfqExportFolder_Click, rfqBar);
        RfqsGrid = Grid(RfqsGrid_SelectionChanged, "Reference", "Revision", "Discipline", "Package", "Items.Count", "Status", "DueDate");
        RfqReviewTitle = new TextBlock { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 6) };
        var review = new WrapPanel();
        RfqVendorSelector = new ComboBox { DisplayMemberPath = nameof(VendorRecord.SupplierName), MinWidth = 180 };
        RfqStatusSelector = new ComboBox { MinWidth = 130 };
        ConfirmItemReviewButton = Click(new Button(), ConfirmItemReview_Click);
        UpdateRfqStatusButton = Click(new Button(), UpdateRfqStatus_Click);
        ExportSelectedVendorButton = Click(new Button(), ExportSelectedVendor_Click);
        ExportActiveVendorsButton = Click(new Button(), ExportActiveVendors_Click);
        foreach (var element in new FrameworkElement[] { RfqVendorSelector, ExportSelectedVendorButton, ExportActiveVendorsButton, RfqStatusSelector, UpdateRfqStatusButton, ConfirmItemReviewButton }) { element.Margin = new Thickness(0, 0, 8, 8); review.Children.Add(element); }
        RfqItemsGrid = Grid(RfqItemsGrid_SelectionChanged, "ExportDescription", "Unit", "Quantity", "RequiresReview");
        QuantityBreakdownGrid = Grid(null, "Location", "BoqItemNumber", "Unit", "Quantity");
        RfqsTab = new TabItem { Name = "RfqsTab", Content = Stack(rfqBar, RfqsGrid, RfqReviewTitle, review, RfqItemsGrid, QuantityBreakdownGrid) };

        // Supplier quotations.
        QuotationsTitle = new TextBlock { FontWeight = FontWeights.SemiBold };
        var quoteBar = new WrapPanel();
        QuotationStatusSelector = new ComboBox { MinWidth = 130 };
        ViewQuotationSourceButton = Click(new Button(), ViewQuotationSource_Click);
        UpdateQuotationStatusButton = Click(new Button(), UpdateQuotationStatus_Click);
        ImportQuoteInlineButton = Click(new Button(), ImportQuotation_Click);
        foreach (var element in new FrameworkElement[] { ImportQuoteInlineButton, ViewQuotationSourceButton, QuotationStatusSelector, UpdateQuotationStatusButton }) { element.Margin = new Thickness(0, 0, 8, 8); quoteBar.Children.Add(element); }
        QuotationsGrid = Grid(QuotationsGrid_SelectionChanged, "QuotationReference", "RfqReference", "SupplierName", "Revision", "Currency", "OriginalTotal", "NormalizedTotal", "Status", "ImportedAtUtc");
        QuotationsTab = new TabItem { Name = "QuotationsTab", Content = Stack(QuotationsTitle, quoteBar, QuotationsGrid) };

        // Comparison and rate selection.
        ComparisonTitle = new TextBlock { FontWeight = FontWeights.SemiBold };
        ComparisonNote = new TextBlock { TextWrapping = TextWrapping.Wrap };
        ComparisonRfqSelector = new ComboBox { DisplayMemberPath = nameof(RfqRecord.Reference), MinWidth = 200, HorizontalAlignment = HorizontalAlignment.Left };
        ComparisonRfqSelector.SelectionChanged += ComparisonRfqSelector_SelectionChanged;
        ComparisonGrid = Grid(null, "ItemDescription", "SupplierName", "QuotationRevision", "BrandModel", "OriginalRate", "Adjustment", "NormalizedRate", "NormalizedTotal", "DeliveryPeriod", "Deviation");
        ComparisonGrid.IsReadOnly = false;
        foreach (var column in ComparisonGrid.Columns) column.IsReadOnly = !Equals(column.Header, "Adjustment");
        SelectionWarning = new TextBlock { TextWrapping = TextWrapping.Wrap };
        ApplyRateButton = Click(new Button { HorizontalAlignment = HorizontalAlignment.Left }, ApplyRate_Click);
        ComparisonTab = new TabItem { Name = "ComparisonTab", Content = Stack(ComparisonTitle, ComparisonNote, ComparisonRfqSelector, ComparisonGrid, SelectionWarning, ApplyRateButton) };

        // Vendor database: filters, register and the record editor.
        var vendorFilters = new WrapPanel();
        VendorDisciplineFilter = Choices(("All disciplines", ""), ("Mechanical", "Mechanical"), ("Electrical", "Electrical"));
        VendorStatusFilter = Choices(("All status", ""), ("Active", "Active"), ("Inactive", "Inactive"));
        VendorPackageFilter = new TextBox { MinWidth = 120 };
        VendorCountryFilter = new TextBox { MinWidth = 100 };
        VendorBrandFilter = new TextBox { MinWidth = 100 };
        foreach (var combo in new[] { VendorDisciplineFilter, VendorStatusFilter }) combo.SelectionChanged += VendorFilter_Changed;
        foreach (var box in new[] { VendorPackageFilter, VendorCountryFilter, VendorBrandFilter }) box.TextChanged += VendorFilter_Changed;
        NewVendorButton = Click(new Button(), NewVendor_Click);
        ExportVendorListButton = Click(new Button(), ExportVendorList_Click);
        foreach (var element in new FrameworkElement[] { VendorDisciplineFilter, VendorPackageFilter, VendorCountryFilter, VendorBrandFilter, VendorStatusFilter, NewVendorButton, ExportVendorListButton,
            Buttonq("Vendors List", "قائمة الموردين", () => _viewModel.ExportVendorsCommand.Execute(null)) }) { element.Margin = new Thickness(0, 0, 8, 8); vendorFilters.Children.Add(element); }
        OpenVendorExportFolderButton = HeaderButton(OpenVendorExportFolderButtonText = new TextBlock(), OpenVendorExportFolder_Click, vendorFilters);
        VendorsGrid = Grid(VendorsGrid_SelectionChanged, "VendorCode", "SupplierName", "Discipline", "PackageScope", "Brands", "ContactPerson", "Country", "IsActive");
        VendorsGrid.SelectionMode = DataGridSelectionMode.Extended;
        VendorEditorTitle = new TextBlock { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 6) };
        var editor = new WrapPanel();
        VendorDisciplineBox = Choices(("Mechanical", "Mechanical"), ("Electrical", "Electrical"));
        VendorActiveBox = new CheckBox { Content = "Active", IsChecked = true, VerticalAlignment = VerticalAlignment.Center };
        SaveVendorButton = Click(new Button(), OnSaveVendor);
        var fields = new FrameworkElement[] { VendorNameBox = new TextBox(), VendorCodeBox = new TextBox(), VendorDisciplineBox, VendorPackageBox = new TextBox(), VendorBrandsBox = new TextBox(),
            VendorContactBox = new TextBox(), VendorJobTitleBox = new TextBox(), VendorEmailBox = new TextBox(), VendorMobileBox = new TextBox(), VendorTelephoneBox = new TextBox(),
            VendorWebsiteBox = new TextBox(), VendorCountryBox = new TextBox(), VendorCityBox = new TextBox(), VendorAddressBox = new TextBox(), VendorCurrencyBox = new TextBox(),
            VendorValidityBox = new TextBox(), VendorPaymentBox = new TextBox(), VendorDeliveryBox = new TextBox(), VendorNotesBox = new TextBox(), VendorActiveBox, SaveVendorButton };
        foreach (var element in fields) { element.Margin = new Thickness(0, 0, 8, 8); element.MinWidth = element is TextBox ? 150 : element.MinWidth; editor.Children.Add(element); }
        VendorsTab = new TabItem { Name = "VendorsTab", Content = Stack(vendorFilters, VendorsGrid, VendorEditorTitle, editor) };

        // History and audit.
        HistoryTitle = new TextBlock { FontWeight = FontWeights.SemiBold };
        HistoryGrid = Grid(null, "Timestamp", "Type", "Reference", "Action", "User", "Details");
        HistoryTab = new TabItem { Name = "HistoryTab", Content = Stack(HistoryTitle, HistoryGrid) };

        foreach (var tab in new[] { RfqsTab, QuotationsTab, ComparisonTab, VendorsTab, HistoryTab }) CenterTabs.Items.Add(tab);
        Content = root;

        Button HeaderButton(TextBlock text, RoutedEventHandler handler, Panel host)
        {
            var button = Click(new Button { Content = text, Margin = new Thickness(6, 0, 0, 6) }, handler);
            host.Children.Add(button);
            return button;
        }
        static Button Click(Button button, RoutedEventHandler handler) { button.Click += handler; return button; }
        static ComboBox Choices(params (string Content, string Tag)[] items)
        {
            var combo = new ComboBox { MinWidth = 120 };
            foreach (var (content, tag) in items) combo.Items.Add(new ComboBoxItem { Content = content, Tag = tag });
            combo.SelectedIndex = 0;
            return combo;
        }
        static DataGrid Grid(SelectionChangedEventHandler? changed, params string[] paths)
        {
            var grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, MinHeight = 120, MaxHeight = 320 };
            foreach (var path in paths) grid.Columns.Add(new DataGridTextColumn { Header = path, Binding = new Binding(path) });
            if (changed is not null) grid.SelectionChanged += changed;
            return grid;
        }
        static StackPanel Stack(params UIElement[] children)
        {
            var panel = new StackPanel { Margin = new Thickness(4) };
            foreach (var child in children) panel.Children.Add(child);
            return panel;
        }
    }
}
