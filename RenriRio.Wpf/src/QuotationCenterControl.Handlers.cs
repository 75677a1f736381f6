/*
 * Event handlers and localization for the quotation center. Most commands first call
 * RequestRfqMailCenter and stop when it returns false. They then read the selected RFQ, quotation,
 * comparison line or vendor from the grids, and mutate those records and the shared
 * _viewModel.State. Mutating handlers append audit or log entries, call SaveStateAsync and then
 * RefreshAll, and some reselect the edited record afterwards. ApplyLocalization switches every
 * visible label, tab header, grid header and combo entry between Arabic and English and sets the
 * control's flow direction to match.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Export;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.CommercialAccess;

namespace RenriRio.Wpf;

public sealed partial class QuotationCenterControl : UserControl
{
    public void ApplyLocalization()
    {
        // Only Arabic is treated specially; every other language value falls through to the
        // English strings and left-to-right layout.
        var ar = _localization.Language == AppLanguage.Arabic;
        FlowDirection = ar ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        ApplyProcurementLocalization();
        GreetingText.Text = ar ? "مساحة العمل التجارية" : "Commercial workspace";
        TitleText.Text = ar ? "مركز عروض الأسعار" : "Quotation Center";
        SubtitleText.Text = ar ? "طلبات الأسعار وملفات الموردين والمقارنة واعتماد الأسعار بسجل كامل." : "RFQs, vendor files, comparisons, and auditable rate selection.";
        CreateRfqButtonText.Text = ar ? "إنشاء طلب أسعار من البنود المحددة" : "Create RFQ from Selected Items";
        ImportQuoteButtonText.Text = ar ? "استيراد عرض مورد" : "Import Supplier Quotation";
        ((ContentControl)ImportQuoteInlineButton).Content = ar ? "استيراد عرض مورد" : "Import Supplier Quotation";
        RfqMetricLabel.Text = ar ? "طلبات الأسعار" : "RFQs";
        SentMetricLabel.Text = ar ? "مصدرة / مرسلة" : "Exported / Sent";
        QuoteMetricLabel.Text = ar ? "عروض الموردين" : "Supplier Quotations";
        VendorMetricLabel.Text = ar ? "الموردون النشطون" : "Active Vendors";
        ReviewMetricLabel.Text = ar ? "بنود تحتاج مراجعة" : "Items Requiring Review";
        ((HeaderedContentControl)RfqsTab).Header = ar ? "طلبات الأسعار" : "RFQs";
        ((HeaderedContentControl)QuotationsTab).Header = ar ? "عروض الموردين" : "Supplier Quotations";
        ((HeaderedContentControl)ComparisonTab).Header = ar ? "المقارنة والاختيار" : "Comparison & Selection";
        ((HeaderedContentControl)VendorsTab).Header = ar ? "قاعدة الموردين" : "Vendor Database";
        ((HeaderedContentControl)HistoryTab).Header = ar ? "السجل والتدقيق" : "History & Audit";
        RfqReviewTitle.Text = ar ? "مراجعة نطاق طلب الأسعار" : "RFQ Scope Review";
        RevisionButton.Content = ar ? "إنشاء إصدار جديد" : "Create Revision";
        ClearRfqSelectionButtonText.Text = ar ? "مسح الاختيار" : "Clear Selection";
        OpenRfqExportFolderButtonText.Text = ar ? "فتح مجلد RFQ" : "Open RFQ Folder";
        OpenVendorExportFolderButtonText.Text = ar ? "فتح مجلد الموردين" : "Open Vendor Folder";
        ((ContentControl)ConfirmItemReviewButton).Content = ar ? "تأكيد مراجعة البند" : "Confirm selected item";
        // The chained assignment gives both status buttons the same caption in one statement.
        UpdateRfqStatusButton.Content = UpdateQuotationStatusButton.Content = ar ? "تحديث الحالة" : "Update Status";
        ((ContentControl)ExportSelectedVendorButton).Content = ar ? "تصدير للمورد المحدد" : "Export for Selected Vendor";
        ((ContentControl)ExportActiveVendorsButton).Content = ar ? "تصدير للموردين النشطين المطابقين" : "Export for Matching Active Vendors";
        QuotationsTitle.Text = ar ? "عروض الموردين المستوردة" : "Imported supplier quotations";
        ComparisonTitle.Text = ar ? "المقارنة التجارية" : "Commercial comparison";
        ComparisonNote.Text = ar ? "تظل القيم الأصلية والمعدلة ظاهرة. اعتماد السعر يتطلب تأكيد المهندس." : "Original and normalized values remain visible. Applying a rate requires engineer confirmation.";
        SelectionWarning.Text = ar ? "الوصف والوحدة والكمية في المقايسة محمية." : "BOQ description, unit and quantity are protected.";
        ((ContentControl)ApplyRateButton).Content = ar ? "اعتماد سعر المورد المحدد" : "Apply Selected Supplier Rate";
        ((ContentControl)NewVendorButton).Content = ar ? "مورد جديد" : "New Vendor";
        ((ContentControl)ExportVendorListButton).Content = ar ? "اختيار مجلد وتصدير الموردين" : "Choose Folder & Export Vendor List";
        VendorEditorTitle.Text = ar ? "بيانات المورد" : "Vendor record";
        ((ContentControl)SaveVendorButton).Content = ar ? "حفظ بيانات المورد" : "Save Vendor Record";
        HistoryTitle.Text = ar ? "سجل طلبات الأسعار والعروض واعتماد الأسعار غير القابل للاستبدال" : "Immutable RFQ, quotation and rate-application history";
        // Each header array is matched to grid columns by position, so the order of strings must
        // follow the column order defined for that grid.
        SetHeaders(RfqsGrid, ar ? new[] { "المرجع", "الإصدار", "التخصص", "الحزمة", "البنود", "الحالة", "تاريخ الاستحقاق" } : new[] { "Reference", "Rev", "Discipline", "Package", "Items", "Status", "Due date" });
        SetHeaders(RfqItemsGrid, ar ? new[] { "الوصف", "الوحدة", "الكمية", "المراجعة" } : new[] { "Description", "Unit", "Qty", "Review" });
        SetHeaders(QuantityBreakdownGrid, ar ? new[] { "المصدر / الموقع", "بند المقايسة", "الوحدة", "الكمية" } : new[] { "Source / location", "BOQ item", "Unit", "Qty" });
        SetHeaders(QuotationsGrid, ar ? new[] { "عرض السعر", "طلب السعر", "المورد", "الإصدار", "العملة", "الإجمالي الأصلي", "الإجمالي المعدل", "الحالة", "تاريخ الاستيراد" } : new[] { "Quotation", "RFQ", "Supplier", "Rev", "Currency", "Original total", "Normalized total", "Status", "Imported" });
        SetHeaders(ComparisonGrid, ar ? new[] { "البند", "المورد", "الإصدار", "الماركة / الموديل", "السعر الأصلي", "التعديل", "السعر المعدل", "الإجمالي", "التوريد", "الانحراف" } : new[] { "Item", "Supplier", "Rev", "Brand / model", "Original rate", "Adjustment", "Normalized rate", "Total", "Delivery", "Deviation" });
        SetHeaders(VendorsGrid, ar ? new[] { "الكود", "المورد", "التخصص", "الحزمة", "الماركات", "مسؤول الاتصال", "الدولة", "الحالة" } : new[] { "Code", "Supplier", "Discipline", "Package", "Brands", "Contact", "Country", "Status" });
        SetHeaders(HistoryGrid, ar ? new[] { "التوقيت", "النوع", "المرجع", "الإجراء", "المستخدم", "التفاصيل" } : new[] { "Timestamp", "Type", "Reference", "Action", "User", "Details" });
        // Combo entries are relabelled by index, so the first item must stay the mechanical option
        // and the second the electrical option, matching the arrays.
        SetComboText(DisciplineSelector, ar ? new[] { "ميكانيكا", "كهرباء" } : new[] { "Mechanical", "Electrical" });
        // The filter combos carry an extra leading "all" entry, which shifts their discipline
        // entries one position to the right compared with DisciplineSelector.
        SetComboText(VendorDisciplineFilter, ar ? new[] { "كل التخصصات", "ميكانيكا", "كهرباء" } : new[] { "All disciplines", "Mechanical", "Electrical" });
        SetComboText(VendorStatusFilter, ar ? new[] { "كل الحالات", "نشط", "غير نشط" } : new[] { "All status", "Active", "Inactive" });
        SetComboText(VendorDisciplineBox, ar ? new[] { "ميكانيكا", "كهرباء" } : new[] { "Mechanical", "Electrical" });
        // The template for status choices is built in code: a TextBlock whose Text binds to the
        // item itself through UiChoiceConverter, so each RfqStatus is shown as converted text
        // rather than its raw enum name.
        var uiChoiceTemplate = new System.Windows.FrameworkElementFactory(typeof(TextBlock));
        uiChoiceTemplate.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding { Converter = new LocalizationService.UiChoiceConverter() });
        RfqStatusSelector.ItemTemplate = new System.Windows.DataTemplate { VisualTree = uiChoiceTemplate };
        // Column index 5 is the Status column in the RFQ header list above; its binding is
        // replaced with one that uses the same converter, and the pattern match skips the step if
        // that column is not a text column.
        if (RfqsGrid.Columns[5] is DataGridTextColumn statusColumn)
            statusColumn.Binding = new System.Windows.Data.Binding("Status") { Converter = new LocalizationService.UiChoiceConverter() };
        ViewQuotationSourceButton.Content = ar ? "عرض المصدر" : "View Source";
    }

    private static void SetHeaders(DataGrid grid, IReadOnlyList<string> headers)
    {
        // Stops at the shorter of the two lengths. With 7 columns and 4 headers, only columns 0 to
        // 3 change and the rest keep their current headers; extra headers are ignored.
        for (var i = 0; i < Math.Min(grid.Columns.Count, headers.Count); i++)
            grid.Columns[i].Header = headers[i];
    }
    private static void SetComboText(ComboBox combo, IReadOnlyList<string> values)
    {
        // Entries that are not ComboBoxItem instances are skipped without consuming a value, so
        // values still line up by raw item index.
        for (var i = 0; i < Math.Min(combo.Items.Count, values.Count); i++)
            if (combo.Items[i] is ComboBoxItem item)
                item.Content = values[i];
    }

    private async void CreateRevision_Click(object sender, RoutedEventArgs e)
    {
        // A revision needs an existing RFQ; without a grid selection the user is prompted instead.
        if (RfqsGrid.SelectedItem is not RfqRecord original)
        { ShowSelectRfq(); return; }
        await ExecuteAsync(() => ProvisionRfqRevisionAsync(original));
    }

    private async void ClearRfqSelection_Click(object sender, RoutedEventArgs e)
    {
        if (!RequestRfqMailCenter())
            return;
        // Counts BOQ items marked SelectedForRfq across both the mechanical and electrical lists,
        // for use in the confirmation message.
        var selectedCount = _viewModel.State.MechanicalItems.Concat(_viewModel.State.ElectricalItems).Count(item => item.SelectedForRfq);
        // When nothing is selected the handler returns before asking for confirmation or touching
        // state.
        if (selectedCount == 0)
        {
            _interaction.Info("There are no selected RFQ items to clear.", "MEP RalviNo");
            return;
        }

        if (!_interaction.Confirm($"Clear the RFQ selection from {selectedCount:N0} BOQ item(s)? Existing RFQ records and quotation history will not be deleted.", "Clear RFQ Selection"))
            return;
        // Only the per-item selection is cleared here; the confirmation text tells the user that
        // RFQ records and quotation history are kept.
        await _viewModel.ClearRfqSelectionAsync();
        // RefreshAll runs after the clear completes so the grids show the updated selection flags.
        RefreshAll();
        _interaction.Info("RFQ item selection cleared. Existing RFQs and supplier quotation history were preserved.", "MEP RalviNo");
    }

    private void OpenRfqExportFolder_Click(object sender, RoutedEventArgs e)
    {
        if (!RequestRfqMailCenter())
            return;
        // Directory.Exists returns false for a null, empty or deleted path, so all of these cases
        // show the message instead of opening a folder.
        if (!Directory.Exists(_viewModel.State.LastRfqFolder))
        {
            _interaction.Info("No RFQ export folder has been selected yet. Export an RFQ first.", "MEP RalviNo");
            return;
        }
        _interaction.OpenFolder(_viewModel.State.LastRfqFolder);
    }

    private async void ExportSelectedVendor_Click(object sender, RoutedEventArgs e)
    {
        if (!RequestRfqMailCenter())
            return;
        if (RfqsGrid.SelectedItem is not RfqRecord rfq)
        { ShowSelectRfq(); return; }
        // The vendor must be a VendorRecord from the selector; anything else, including no
        // selection, stops the export.
        if (RfqVendorSelector.SelectedItem is not VendorRecord vendor)
        {
            _interaction.Info("Select an actual Vendor Database record before export.", "MEP RalviNo");
            return;
        }

        // The suggested file name comes from RfqFileName, and the save dialog starts in the last
        // RFQ folder.
        var outputFileName = RfqFileName(rfq, vendor);
        var path = _interaction.SaveXlsx("Export vendor-specific RFQ", outputFileName, _viewModel.State.LastRfqFolder);
        // A null path means the save dialog was cancelled, so nothing is exported.
        if (path is null) return;
        await ExportRfqAsync(rfq, vendor, path);
    }

    private async void ExportActiveVendors_Click(object sender, RoutedEventArgs e)
    {
        if (!RequestRfqMailCenter())
            return;
        if (RfqsGrid.SelectedItem is not RfqRecord rfq)
        { ShowSelectRfq(); return; }
        // The array is taken once so the empty check, the export loop and the final count all use
        // the same vendor list.
        var vendors = MatchingVendors(rfq).ToArray();
        if (vendors.Length == 0)
        {
            _interaction.Info("No active Vendor Database records match this RFQ discipline and package.", "MEP RalviNo");
            return;
        }
        // A cancelled folder dialog returns null and aborts before any file is written.
        var folder = _interaction.SelectFolder("Select RFQ export folder", _viewModel.State.LastRfqFolder);
        if (folder is null) return;
        await ExecuteAsync(async () =>
        {
            // Each vendor gets its own workbook in the chosen folder. The status, folder and save
            // steps run only after the loop finishes, so an exception partway through leaves the
            // RFQ status as it was.
            foreach (var vendor in vendors) ExportRfqFile(rfq, vendor, Path.Combine(folder, RfqFileName(rfq, vendor)));
            rfq.Status = RfqStatus.Sent;
            _viewModel.State.LastRfqFolder = folder;
            await _viewModel.SaveStateAsync();
            RefreshAll();
            _interaction.Info($"Created {vendors.Length:N0} separate vendor RFQ workbook(s) in:\n{folder}", "MEP RalviNo");
        });
    }

    /// <summary>
    /// Shared by the single-vendor export: writes one file, marks the RFQ Sent, remembers the
    /// target folder, saves and refreshes inside ExecuteAsync.
    /// </summary>
    private async Task ExportRfqAsync(RfqRecord rfq, VendorRecord vendor, string path)
    {
        await ExecuteAsync(async () =>
        {
            ExportRfqFile(rfq, vendor, path);
            rfq.Status = RfqStatus.Sent;
            // GetDirectoryName can return null, for example for a root path, and the null case is
            // stored as an empty string.
            _viewModel.State.LastRfqFolder = Path.GetDirectoryName(path) ?? string.Empty;
            await _viewModel.SaveStateAsync();
            RefreshAll();
            _interaction.Info("Vendor-specific RFQ exported from the approved master template:\n" + path, "MEP RalviNo");
        });
    }
    private void ExportRfqFile(RfqRecord rfq, VendorRecord vendor, string path)
    {
        // RequireCommercialFeature and EnsureRfqExportEligible are called before the exporter
        // writes anything, so every export path runs these checks even after the handler-level
        // check has passed.
        _viewModel.RequireCommercialFeature(CommercialFeature.RfqMailCenter);
        SourcePartitionRegistry.EnsureRfqExportEligible(_viewModel.State, rfq);
        // The exporter returns a hash of the written file. It is stored on the export record and
        // quoted as SHA-256 in the audit detail, which ties the history to the exact file.
        var hash = _exporter.ExportRfq(rfq, vendor, path, false, _viewModel.CurrentEngineerIdentity);
        // Adding the id and then applying Distinct keeps one entry per vendor even after repeated
        // exports, and replaces VendorIds with a new list.
        rfq.VendorIds.Add(vendor.Id);
        rfq.VendorIds = rfq.VendorIds.Distinct().ToList();
        // Unlike VendorIds, Exports gets one record for every export, so re-exporting to the same
        // vendor adds a second entry with its own path and hash.
        rfq.Exports.Add(new RfqExportRecord { VendorId = vendor.Id, SupplierName = vendor.SupplierName, FilePath = path, FileSha256 = hash });
        rfq.AuditTrail.Add(new QuotationAuditEntry { Action = "RFQ_EXPORTED", Details = $"Vendor: {vendor.SupplierName}; file: {Path.GetFileName(path)}; SHA-256: {hash}" });
    }

    private async void ImportQuotation_Click(object sender, RoutedEventArgs e)
    {
        if (!RequestRfqMailCenter())
            return;
        // The dialog accepts a single existing .xlsx file; its title follows the current language
        // through Ar.
        var dialog = new OpenFileDialog { Title = Ar ? "استيراد عرض أسعار المورد" : "Import Supplier Quotation", Filter = "Excel Workbook (*.xlsx)|*.xlsx", Multiselect = false, CheckFileExists = true };
        // ShowDialog returns a nullable bool, and comparing with true treats both cancel (false)
        // and null as no file chosen.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        await ExecuteAsync(async () =>
        {
            await ImportSupplierQuotationAsync(dialog.FileName);
        });
    }

    private async void ApplyRate_Click(object sender, RoutedEventArgs e)
    {
        if (!RequestRfqMailCenter())
            return;
        // Only a ComparisonLineView row can be applied; no selection shows a prompt.
        if (ComparisonGrid.SelectedItem is not ComparisonLineView row)
        {
            _interaction.Info("Select one supplier line to apply.", "MEP RalviNo");
            return;
        }
        // The rate is formatted with two decimals, so 12.345 shows as 12.35 in the prompt, while
        // the row's own value is what ApplyComparisonSelectionAsync receives.
        var confirm = _interaction.Confirm(
            $"Apply {row.NormalizedRate:N2} {row.Currency} from {row.SupplierName} to the linked BOQ item(s)?\n\nDescription, unit and quantity will remain unchanged. The supplier file and quotation reference will be recorded.",
            "Explicit supplier-rate confirmation");
        if (!confirm) return;
        await ExecuteAsync(async () =>
        {
            await ApplyComparisonSelectionAsync(row);
        });
    }

    private async void ConfirmItemReview_Click(object sender, RoutedEventArgs e)
    {
        if (!RequestRfqMailCenter())
            return;
        // Both an RFQ and one of its items must be selected; either missing gives the same
        // message.
        if (RfqsGrid.SelectedItem is not RfqRecord rfq || RfqItemsGrid.SelectedItem is not RfqItemRecord item)
        { _interaction.Info("Select an RFQ item to confirm.", "MEP RalviNo"); return; }
        // Review can only be confirmed when description and unit are non-blank and quantity is
        // above zero; a quantity of 0 or -1 is rejected.
        if (string.IsNullOrWhiteSpace(item.ExportDescription) || string.IsNullOrWhiteSpace(item.Unit) || item.Quantity <= 0m)
        { _interaction.Info("Description, unit and positive quantity are required before review can be confirmed.", "MEP RalviNo"); return; }
        if (!_interaction.Confirm("Confirm the reviewed procurement description for this RFQ item?\n\n" + item.ExportDescription, "Engineer RFQ item review")) return;
        // Clearing this item's issues comes before revalidation so the item no longer counts
        // against the RFQ.
        item.ReviewIssues.Clear();
        // The whole RFQ is revalidated: it becomes Ready only when Validate returns an empty list,
        // so remaining issues on other items keep it InReview.
        rfq.Status = RfqScopeBuilder.Validate(rfq).Count == 0 ? RfqStatus.Ready : RfqStatus.InReview;
        rfq.AuditTrail.Add(new QuotationAuditEntry { Action = "RFQ_ITEM_REVIEW_CONFIRMED", Details = item.ExportDescription });
        await _viewModel.SaveStateAsync();
        RefreshAll();
        // The selection is set again after RefreshAll so the user stays on the RFQ and item just
        // confirmed.
        RfqsGrid.SelectedItem = rfq;
        RfqItemsGrid.SelectedItem = item;
    }

    private async void UpdateRfqStatus_Click(object sender, RoutedEventArgs e)
    {
        if (!RequestRfqMailCenter())
            return;
        // The status must be an RfqStatus taken from the selector; the handler sets any selected
        // value and records it in the audit trail.
        if (RfqsGrid.SelectedItem is not RfqRecord rfq || RfqStatusSelector.SelectedItem is not RfqStatus status)
        { _interaction.Info("Select an RFQ and status.", "MEP RalviNo"); return; }
        rfq.Status = status;
        rfq.AuditTrail.Add(new QuotationAuditEntry { Action = "RFQ_STATUS_CHANGED", Details = status.ToString() });
        await _viewModel.SaveStateAsync();
        RefreshAll();
        RfqsGrid.SelectedItem = rfq;
    }

    private async void UpdateQuotationStatus_Click(object sender, RoutedEventArgs e)
    {
        if (!RequestRfqMailCenter())
            return;
        if (QuotationsGrid.SelectedItem is not SupplierQuotationRecord quote || QuotationStatusSelector.SelectedItem is not SupplierQuotationStatus status)
        { _interaction.Info("Select a supplier quotation and status.", "MEP RalviNo"); return; }
        quote.Status = status;
        // LearnAcceptedQuotation is called after the new status is assigned, so it sees the
        // updated status, and this happens for every status change.
        ProcurementActions.LearnAcceptedQuotation(_viewModel.State, quote);
        quote.AuditTrail.Add(new QuotationAuditEntry { Action = "QUOTATION_STATUS_CHANGED", Details = status.ToString() });
        await _viewModel.SaveStateAsync();
        RefreshAll();
        QuotationsGrid.SelectedItem = quote;
    }

    private void ViewQuotationSource_Click(object sender, RoutedEventArgs e)
    {
        if (!RequestRfqMailCenter())
            return;
        if (QuotationsGrid.SelectedItem is not SupplierQuotationRecord quote)
        { _interaction.Info("Select a supplier quotation first.", "MEP RalviNo"); return; }
        // A blank path and a path that no longer exists on disk both lead to the same message
        // rather than an attempt to open it.
        if (string.IsNullOrWhiteSpace(quote.OriginalFilePath) || !File.Exists(quote.OriginalFilePath))
        { _interaction.Info("The original supplier quotation file is not available at its recorded path.", "MEP RalviNo — View Source"); return; }
        // UseShellExecute set to true makes the operating system open the file with its associated
        // application instead of running it as an executable.
        Process.Start(new ProcessStartInfo(quote.OriginalFilePath) { UseShellExecute = true });
    }

    private void NewVendor_Click(object sender, RoutedEventArgs e)
    {
        if (!RequestRfqMailCenter())
            return;
        // Clearing _editingVendor together with the grid selection and editor fields leaves the
        // editor with no vendor record bound before focus moves to the name box.
        _editingVendor = null;
        VendorsGrid.SelectedItem = null;
        ClearVendorEditor();
        VendorNameBox.Focus();
    }

    private async void ExportVendorList_Click(object sender, RoutedEventArgs e)
    {
        if (!RequestRfqMailCenter())
            return;
        var filter = VendorFilter();
        // The filter is applied before any dialog opens, so an empty result is reported without
        // asking for a folder.
        var selected = QuotationTemplateExporter.ApplyFilter(_viewModel.State.Vendors, filter);
        if (selected.Count == 0)
        { _interaction.Info("No actual Vendor Database records match the selected filters.", "MEP RalviNo"); return; }
        var folder = _interaction.SelectFolder("Choose Vendor List export folder", _viewModel.State.LastExportFolder);
        if (folder is null) return;
        // The timestamp is local time to the second, so two exports of the same project within one
        // second resolve to the same path. SafeFile is applied to the project name before it goes
        // into the file name.
        var path = Path.Combine(folder, $"Vendors-{SafeFile(_viewModel.State.ProjectName)}-{DateTime.Now:yyyyMMdd-HHmmss}.xlsx");
        await ExecuteAsync(async () =>
        {
            // A null discipline filter is written as "All"; package, country and brand are written
            // as they stand, which may be empty.
            var filterDescription = $"Discipline={filter.Discipline?.ToString() ?? "All"}; Package={filter.Package}; Country={filter.Country}; Brand={filter.Brand}";
            _exporter.ExportVendorList(_viewModel.State, selected, path, filterDescription);
            _viewModel.State.LastExportFolder = Path.GetDirectoryName(path) ?? string.Empty;
            // The operation log entry uses UTC time, unlike the local time in the file name, and
            // records the count and full path.
            _viewModel.State.Logs.Add(new OperationLog(DateTimeOffset.UtcNow, "VENDOR_LIST_EXPORTED", "COMPLETED", $"{selected.Count} real vendor records; {path}"));
            await _viewModel.SaveStateAsync();
            _interaction.Info(
                $"Exported {selected.Count:N0} filtered vendor record(s) through the approved master template:\n{path}",
                "MEP RalviNo");
        });
    }
}
