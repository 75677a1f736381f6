/*
 * Fills two embedded .xlsx master templates, an RFQ workbook and a vendor list workbook, by
 * editing the spreadsheet XML parts directly inside the zip package, and returns the SHA-256 hex
 * digest of the finished file. Each export copies the template resource to the target path and
 * opens it for update. It finds sheets through workbook.xml and its relationships, writes cells as
 * inline strings, numbers or formulas, drops any calcChain part, and saves the parts back.
 * Inserting rows shifts later rows, merges and row breaks, so the template layout below a table
 * stays aligned. The update archive is disposed before the file is reopened to check the required
 * sheets and, for RFQs, brand text and media, and only then hashed.
 */
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;
using ExcelDataReader;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;

namespace RenriRio.Infrastructure.Export;

/// <summary>
/// Keeps no instance state: the two export methods only call static helpers, so one instance can
/// run any number of exports.
/// </summary>
public sealed class QuotationTemplateExporter
{
    /// <summary>
    /// S is the SpreadsheetML main namespace of every workbook and worksheet element, R the office
    /// relationships namespace of the r:id attribute on sheet elements, and P the package
    /// relationships namespace used inside .rels parts.
    /// </summary>
    private static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace P = "http://schemas.openxmlformats.org/package/2006/relationships";
    /// <summary>
    /// Each entry is matched as a case-insensitive substring against the output file name, every
    /// entry name and the scanned text parts of an RFQ package.
    /// </summary>
    private static readonly string[] ForbiddenRfqBrandText = { "MEP RalviNo", "MEP RalviNo", "RenriRio", "MEP-X" };
    /// <summary>
    /// Manifest resources are found by name suffix, and exactly one resource may end with it;
    /// SingleOrDefault throws if two do.
    /// </summary>
    private const string RfqTemplateSuffix = "Templates.RFQ Template.xlsx";
    private const string VendorTemplateSuffix = "Templates.Vendors List Template.xlsx";

    /// <summary>
    /// Overwrites path with the RFQ template and fills it. supplierOnly strips every sheet but RFQ
    /// and is passed on to item descriptions. A complete identity replaces the RFQ's own creator
    /// and company. Throws InvalidOperationException listing the blockers when the RFQ fails export
    /// validation.
    /// </summary>
    public string ExportRfq(RfqRecord rfq, VendorRecord? vendor, string path, bool supplierOnly = false, EngineerIdentity? identity = null)
    {
        ArgumentNullException.ThrowIfNull(rfq);
        var blockers = RfqScopeBuilder.ValidateForExportOrSend(rfq);
        if (blockers.Count > 0) throw new InvalidOperationException("RFQ REQUIRES REVIEW\n\n" + string.Join("\n", blockers));
        WriteMasterTemplate(RfqTemplateSuffix, path, "RFQ MASTER TEMPLATE NOT AVAILABLE");
        // The archive must be disposed before ValidatePackage and the hash reopen and read the
        // file, because the edited entries are only written out on dispose.
        using (var package = ZipFile.Open(path, ZipArchiveMode.Update))
        {
            var workbook = LoadXml(package, "xl/workbook.xml");
            var rfqPath = SheetPath(package, workbook, "RFQ", "RFQ MASTER TEMPLATE NOT AVAILABLE");
            var quantityPath = SheetPath(package, workbook, "Quantity Breakdown", "RFQ MASTER TEMPLATE NOT AVAILABLE");
            var rfqSheet = LoadXml(package, rfqPath);
            var quantitySheet = LoadXml(package, quantityPath);
            PopulateRfqSheet(workbook, rfqSheet, rfq, vendor, supplierOnly, identity);
            // Both sheets are filled before the calc chain is dropped, because each populate step
            // also writes a print area into the shared in-memory workbook document.
            PopulateQuantitySheet(workbook, quantitySheet, rfq);
            InvalidateCalculationChain(package);
            // SetFormula writes formulas with no cached values, so these flags make the
            // spreadsheet application recalculate every formula when the file is opened.
            var calcPr = workbook.Root?.Element(S + "calcPr");
            if (calcPr is null) { calcPr = new XElement(S + "calcPr"); workbook.Root?.Add(calcPr); }
            calcPr.SetAttributeValue("forceFullCalc", "1");
            calcPr.SetAttributeValue("fullCalcOnLoad", "1");
            SaveXml(package, rfqPath, rfqSheet);
            SaveXml(package, quantityPath, quantitySheet);
            // workbook.xml has to be saved before RemoveSupplierQuantitySheets runs: that method
            // reloads the part from the package, and a later save of this document would bring the
            // removed sheets back.
            SaveXml(package, "xl/workbook.xml", workbook);
            if (supplierOnly) RemoveSupplierQuantitySheets(package);
        }
        // A supplier-only file keeps only the RFQ sheet, so only that sheet is required.
        ValidatePackage(path, supplierOnly ? new[] { "RFQ" } : new[] { "RFQ", "Quantity Breakdown" });
        ValidateRfqBrandNeutrality(path);
        return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
    }

    /// <summary>
    /// Drops vendors with a blank supplier name, sorts the rest by discipline, package scope and
    /// supplier name, and throws when nothing remains. Returns the SHA-256 hex digest of the
    /// written file.
    /// </summary>
    public string ExportVendorList(ProjectState state, IEnumerable<VendorRecord> vendors, string path, string exportLabel = "All Vendors")
    {
        ArgumentNullException.ThrowIfNull(state);
        // The sort also sets the order of the groups in PopulateVendorSheet, because GroupBy keeps
        // groups in order of first appearance.
        var ordered = vendors.Where(vendor => !string.IsNullOrWhiteSpace(vendor.SupplierName))
            .OrderBy(vendor => vendor.Discipline)
            .ThenBy(vendor => vendor.PackageScope)
            .ThenBy(vendor => vendor.SupplierName)
            .ToArray();
        if (ordered.Length == 0) throw new InvalidOperationException("No actual Vendor Database records match the selected export filter.");
        WriteMasterTemplate(VendorTemplateSuffix, path, "VENDOR LIST MASTER TEMPLATE NOT AVAILABLE");
        using (var package = ZipFile.Open(path, ZipArchiveMode.Update))
        {
            var workbook = LoadXml(package, "xl/workbook.xml");
            var vendorPath = SheetPath(package, workbook, "Vendor List", "VENDOR LIST MASTER TEMPLATE NOT AVAILABLE");
            var sheet = LoadXml(package, vendorPath);
            PopulateVendorSheet(workbook, sheet, state.ProjectName, ordered, exportLabel);
            InvalidateCalculationChain(package);
            SaveXml(package, vendorPath, sheet);
            SaveXml(package, "xl/workbook.xml", workbook);
        }
        ValidatePackage(path, "Vendor List");
        return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
    }

    /// <summary>
    /// A null or blank filter field matches everything. Package, brand and country are
    /// case-insensitive substring matches, so "duct" matches "Ductwork". Discipline and IsActive
    /// must match exactly.
    /// </summary>
    public static IReadOnlyList<VendorRecord> ApplyFilter(IEnumerable<VendorRecord> vendors, VendorExportFilter filter)
        => vendors.Where(vendor =>
            (filter.Discipline is null || vendor.Discipline == filter.Discipline) &&
            (string.IsNullOrWhiteSpace(filter.Package) || vendor.PackageScope.Contains(filter.Package, StringComparison.OrdinalIgnoreCase)) &&
            (string.IsNullOrWhiteSpace(filter.Brand) || vendor.Brands.Contains(filter.Brand, StringComparison.OrdinalIgnoreCase)) &&
            (string.IsNullOrWhiteSpace(filter.Country) || vendor.Country.Contains(filter.Country, StringComparison.OrdinalIgnoreCase)) &&
            (filter.IsActive is null || vendor.IsActive == filter.IsActive)).ToArray();

    /// <summary>
    /// Items fill rows 15 onward, and row 14 holds the general description. Rows cloned from 14 are
    /// inserted before 15, so template rows from 15 down move by the item count. The totals,
    /// requirements and prepared-by cells therefore address template rows 17, 25 and 31 plus
    /// itemCount. With 3 items, the items sit in rows 15 to 17, the subtotal to grand total in rows
    /// 20 to 23, the requirements in row 28 and the prepared-by line in row 34.
    /// </summary>
    private static void PopulateRfqSheet(XDocument workbook, XDocument sheet, RfqRecord rfq, VendorRecord? vendor, bool supplierOnly, EngineerIdentity? identity)
    {
        var data = SheetData(sheet);
        // The name and the company both come from the identity or both from the RFQ, so the two
        // sources are never mixed.
        var preparedBy = identity is { IsComplete: true } ? identity.FullName : rfq.CreatedBy;
        var preparingCompany = identity is { IsComplete: true } ? identity.CompanyName : rfq.Company;
        var itemCount = rfq.Items.Count;
        // Must run before any cell at row 15 or below is written, because insertion renumbers
        // existing rows; with zero items nothing is inserted.
        InsertStyledRows(sheet, data, templateRow: 14, insertBeforeRow: 15, count: itemCount);
        SetText(data, "A3", rfq.Project);
        SetText(data, "B5", preparingCompany);
        SetText(data, "B6", rfq.Project);
        SetText(data, "B7", rfq.Package);
        SetText(data, "B8", ReferenceWithRevision(rfq));
        // Converted to the machine's local time and formatted with the invariant culture, so the
        // month is always an English three-letter abbreviation.
        SetText(data, "B9", rfq.CreatedAtUtc.LocalDateTime.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture));
        SetText(data, "B10", rfq.DueDate?.LocalDateTime.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture) ?? string.Empty);
        // Commercial data comes only from the selected persisted Vendor Database record.
        SetText(data, "F5", vendor?.SupplierName ?? string.Empty);
        SetText(data, "F6", vendor?.ContactPerson ?? string.Empty);
        // The telephone is used when it is non-empty, otherwise the mobile; with no vendor the
        // cell is empty.
        SetText(data, "F7", vendor?.Telephone is { Length: > 0 } ? vendor.Telephone : vendor?.Mobile ?? string.Empty);
        SetText(data, "F8", vendor?.Email ?? string.Empty);
        SetText(data, "F9", rfq.Currency);
        SetText(data, "F10", vendor?.QuotationValidity ?? string.Empty);
        SetText(data, "E13", "Variant / Brand / Model");
        SetText(data, "F13", $"Unit Rate\n({rfq.Currency})");
        SetText(data, "G13", $"Total Price\n({rfq.Currency})");
        // General description is one explicit block row above the item table.
        var general = RfqWorkbookContent.GeneralDescription(rfq);
        // The requested scope is added on its own line only when it is non-empty.
        if (rfq.RequestedScope.Length > 0) general += "\nRequested scope: " + rfq.RequestedScope;
        SetBlank(data, "A14");
        SetText(data, "B14", general);
        foreach (var column in new[] { "C", "D", "E", "F", "G", "H", "I" }) SetBlank(data, $"{column}14");
        // Every text line counts as ceil(length / 40) wrapped lines, at least 1, at 13 points each
        // plus 8, clamped to 32 to 409 points, Excel's maximum row height. Lines of 50 and 10
        // characters give 2 + 1 = 3, so 3 × 13 + 8 = 47.
        SetRowHeight(data, 14, Math.Min(409d, Math.Max(32d, general.Split('\n').Sum(line => Math.Max(1, (int)Math.Ceiling(line.Length / 40d))) * 13d + 8d)));
        for (var i = 0; i < itemCount; i++)
        {
            var r = 15 + i;
            var item = rfq.Items[i];
            var description = RfqWorkbookContent.Description(item, supplierOnly);
            SetNumber(data, $"A{r}", i + 1);
            SetText(data, $"B{r}", description);
            SetText(data, $"C{r}", item.Unit);
            SetNumber(data, $"D{r}", item.EffectiveRfqQuantity);
            SetRowHeight(data, r, Math.Min(409d, Math.Max(32d, description.Split('\n').Sum(line => Math.Max(1, (int)Math.Ceiling(line.Length / 40d))) * 13d + 8d)));
            SetBlank(data, $"E{r}");
            SetBlank(data, $"F{r}");
            // E and F stay empty for the supplier to fill in; the total stays blank until both
            // quantity and unit rate are entered.
            SetFormula(data, $"G{r}", $"IF(OR(D{r}=\"\",F{r}=\"\"),\"\",D{r}*F{r})");
            SetBlank(data, $"H{r}");
            SetText(data, $"I{r}", item.SupplierNotes);
        }
        if (rfq.ProcurementRequirements.Length > 0)
        {
            // Requirements ["A", "B"] give "3. Please confirm: A, B.".
            var requirements = "3. Please confirm: " + string.Join(", ", rfq.ProcurementRequirements) + ".";
            SetText(data, $"A{25 + itemCount}", requirements);
            // SetText has already created the row, so SetRowHeight's Single lookup finds it. The
            // estimate assumes 125 characters per line at 14 points: 260 characters give
            // ceil(2.08) = 3 lines, so 3 × 14 + 8 = 50.
            SetRowHeight(data, 25 + itemCount, Math.Min(409d, Math.Max(30d, Math.Ceiling(requirements.Length / 125d) * 14d + 8d)));
        }
        SetText(data, $"A{31 + itemCount}", $"Prepared By: {preparedBy} · {preparingCompany}");
        var totals = 17 + itemCount;
        SetText(data, $"G{totals}", $"Subtotal ({rfq.Currency})");
        SetText(data, $"G{totals + 1}", "VAT %");
        SetText(data, $"G{totals + 2}", $"VAT Amount ({rfq.Currency})");
        SetText(data, $"G{totals + 3}", $"Grand Total ({rfq.Currency})");
        // The sum covers exactly the item rows, G15 to G(14 + itemCount).
        var subtotal = $"SUM(G15:G{14 + itemCount})";
        // The subtotal shows blank instead of 0. The VAT % cell is left for the supplier, the VAT
        // amount appears only when both subtotal and rate exist, and the grand total adds the VAT
        // amount only when one is present.
        SetFormula(data, $"I{totals}", $"IF({subtotal}=0,\"\",{subtotal})");
        SetBlank(data, $"I{totals + 1}");
        SetFormula(data, $"I{totals + 2}", $"IF(OR(I{totals}=\"\",I{totals + 1}=\"\"),\"\",I{totals}*I{totals + 1})");
        SetFormula(data, $"I{totals + 3}", $"IF(I{totals}=\"\",\"\",I{totals}+IF(I{totals + 2}=\"\",0,I{totals + 2}))");
        // The used range and the print area both end at the prepared-by row.
        SetDimension(sheet, $"A1:I{31 + itemCount}");
        SetPrintArea(workbook, "RFQ", 31 + itemCount, "I");
    }

    /// <summary>
    /// Breakdown lines are flattened across items in item order, and the sheet throws when there
    /// are none. The template has 12 data rows, 6 to 17; extra lines get rows cloned from row 6 and
    /// inserted before 18, which moves the total row 19 and the source row 22. With 15 lines, 3
    /// rows are inserted, data fills 6 to 20, the total sits in row 22 summing E6:E20, and the
    /// source note is in row 25.
    /// </summary>
    private static void PopulateQuantitySheet(XDocument workbook, XDocument sheet, RfqRecord rfq)
    {
        var data = SheetData(sheet);
        var rows = rfq.Items.SelectMany((item, itemIndex) => item.QuantityBreakdown.Select(line => new { Item = item, ItemIndex = itemIndex, Line = line })).ToArray();
        if (rows.Length == 0) throw new InvalidOperationException("RFQ REQUIRES REVIEW\n\nQuantity breakdown is empty.");
        if (rows.Length > 12) InsertStyledRows(sheet, data, templateRow: 6, insertBeforeRow: 18, count: rows.Length - 12);
        SetText(data, "A1", $"{rfq.Package.ToUpperInvariant()} – QUANTITY BREAKDOWN");
        SetText(data, "A3", $"{rfq.Project.ToUpperInvariant()} – {rfq.Discipline.ToString().ToUpperInvariant()} BOQ");
        var maxRow = Math.Max(12, rows.Length);
        for (var i = 0; i < maxRow; i++)
        {
            var rowIndex = 6 + i;
            // When there are fewer than 12 lines, the unused template rows are blanked in columns
            // A to F.
            if (i >= rows.Length)
            {
                foreach (var column in new[] { "A", "B", "C", "D", "E", "F" }) SetBlank(data, $"{column}{rowIndex}");
                continue;
            }
            var row = rows[i];
            SetNumber(data, $"A{rowIndex}", i + 1);
            SetText(data, $"B{rowIndex}", row.Line.Location);
            SetText(data, $"C{rowIndex}", row.Line.BoqItemNumber);
            SetText(data, $"D{rowIndex}", row.Line.Unit);
            SetNumber(data, $"E{rowIndex}", row.Line.Quantity);
            // The multi-line supplier description is flattened with " | " so each breakdown row
            // stays on one line, and remarks follow after a dash.
            var supplierNote = SupplierDescription(row.Item).Replace(Environment.NewLine, " | ", StringComparison.Ordinal);
            SetText(data, $"F{rowIndex}", string.IsNullOrWhiteSpace(row.Line.Remarks) ? supplierNote : $"{supplierNote} — {row.Line.Remarks}");
        }
        var totalRow = 19 + Math.Max(0, rows.Length - 12);
        SetFormula(data, $"E{totalRow}", $"SUM(E6:E{5 + maxRow})");
        SetText(data, $"F{totalRow}", $"{rfq.Items.Count} RFQ item(s) · Rev {rfq.Revision:00}");
        var source = 22 + Math.Max(0, rows.Length - 12);
        SetText(data, $"A{source}", $"Source: {rfq.Project} project BOQ breakdown; every row retains its workbook/sheet trace.");
        SetDimension(sheet, $"A1:F{source}");
        SetPrintArea(workbook, "Quantity Breakdown", source, "F");
        // Fits the sheet to one page wide and any number of pages tall. fitToHeight 0 means
        // unlimited height, and the fixed scale and column breaks are removed so the fit settings
        // take effect.
        var sheetPr = sheet.Root!.Element(S + "sheetPr");
        // sheetPr is added as the first child of the worksheet element, where the worksheet schema
        // expects it.
        if (sheetPr is null) { sheetPr = new XElement(S + "sheetPr"); sheet.Root.AddFirst(sheetPr); }
        var pageSetUp = sheetPr.Element(S + "pageSetUpPr");
        if (pageSetUp is null) { pageSetUp = new XElement(S + "pageSetUpPr"); sheetPr.Add(pageSetUp); }
        pageSetUp.SetAttributeValue("fitToPage", "1");
        var setup = sheet.Root.Element(S + "pageSetup");
        if (setup is not null)
        {
            setup.SetAttributeValue("fitToWidth", "1");
            setup.SetAttributeValue("fitToHeight", "0");
            setup.Attribute("scale")?.Remove();
        }
        sheet.Root.Element(S + "colBreaks")?.Remove();
    }

    /// <summary>
    /// Rows 4, 5, 6 and 11 of the template serve as banner, header, data and spacer styles, and
    /// each must exist exactly once or Single throws. They are cloned before every row from 4 down
    /// and every merge starting there is removed. Each group gets a banner merged across A:D, a
    /// header, vendor rows numbered from 1 and two spacers. With groups of 2 and 1 vendors: banner
    /// 4, header 5, data 6 and 7, spacers 8 and 9, banner 10, header 11, data 12, spacers 13 and
    /// 14, so the range ends at D14.
    /// </summary>
    private static void PopulateVendorSheet(XDocument workbook, XDocument sheet, string project, IReadOnlyList<VendorRecord> vendors, string exportLabel)
    {
        var data = SheetData(sheet);
        var rowsBefore = data.Elements(S + "row").ToArray();
        var categoryTemplate = Clone(rowsBefore.Single(row => RowIndex(row) == 4));
        var headerTemplate = Clone(rowsBefore.Single(row => RowIndex(row) == 5));
        var firstDataTemplate = Clone(rowsBefore.Single(row => RowIndex(row) == 6));
        var spacerTemplate = Clone(rowsBefore.Single(row => RowIndex(row) == 11));
        foreach (var oldRow in rowsBefore.Where(row => RowIndex(row) >= 4).ToArray()) oldRow.Remove();
        var merges = sheet.Root?.Element(S + "mergeCells");
        if (merges is not null)
            foreach (var item in merges.Elements(S + "mergeCell").Where(item => ParseRange((string?)item.Attribute("ref")).Item2 >= 4).ToArray()) item.Remove();
        SetText(data, "A1", "List of Manufacturers / Vendors");
        SetText(data, "A2", $"{project} – {exportLabel}");
        var row = 4;
        // The group key is the package scope, or the discipline name when the scope is blank,
        // compared case-insensitively, so the first vendor's spelling names the group. The new
        // rows are appended in ascending order after the kept rows 1 to 3, which keeps sheetData
        // in row order.
        foreach (var group in vendors.GroupBy(vendor => string.IsNullOrWhiteSpace(vendor.PackageScope) ? vendor.Discipline.ToString() : vendor.PackageScope, StringComparer.OrdinalIgnoreCase))
        {
            data.Add(CloneAt(categoryTemplate, row));
            SetText(data, $"A{row}", group.Key.ToUpperInvariant() + " WORKS");
            // If the sheet has no mergeCells element, one is created directly after sheetData.
            var merges2 = sheet.Root?.Element(S + "mergeCells") ?? EnsureMergeCells(sheet);
            merges2.Add(new XElement(S + "mergeCell", new XAttribute("ref", $"A{row}:D{row}")));
            row++;
            data.Add(CloneAt(headerTemplate, row));
            SetText(data, $"A{row}", "No.");
            SetText(data, $"B{row}", "Item Category");
            SetText(data, $"C{row}", "Recommended Manufacturers / Vendors");
            SetText(data, $"D{row}", "Remarks");
            row++;
            var number = 1;
            foreach (var vendor in group)
            {
                data.Add(CloneAt(firstDataTemplate, row));
                SetNumber(data, $"A{row}", number++);
                SetText(data, $"B{row}", string.IsNullOrWhiteSpace(vendor.PackageScope) ? vendor.Discipline.ToString() : vendor.PackageScope);
                SetText(data, $"C{row}", VendorIdentity(vendor));
                SetText(data, $"D{row}", VendorCommercialNotes(vendor));
                row++;
                // The height is the larger line count of the two text blocks × 14 + 8, at least
                // 72; 7 identity lines give 106.
                SetRowHeight(data, row - 1, Math.Max(72d, Math.Max(VendorIdentity(vendor).Split('\n').Length, VendorCommercialNotes(vendor).Split('\n').Length) * 14d + 8d));
            }
            data.Add(CloneAt(spacerTemplate, row++));
            data.Add(CloneAt(spacerTemplate, row++));
        }
        SetDimension(sheet, $"A1:D{row - 1}");
        SetPrintArea(workbook, "Vendor List", row - 1, "D");
    }

    /// <summary>
    /// The supplier name comes first, followed by a labelled line for each non-empty field, joined
    /// with Environment.NewLine.
    /// </summary>
    private static string VendorIdentity(VendorRecord vendor)
    {
        var lines = new List<string> { vendor.SupplierName };
        if (vendor.VendorCode.Length > 0) lines.Add("Code: " + vendor.VendorCode);
        if (vendor.Brands.Length > 0) lines.Add("Brands: " + vendor.Brands);
        if (vendor.ContactPerson.Length > 0) lines.Add("Contact: " + vendor.ContactPerson);
        // With no primary contact, the lifted comparison is false and the job title line is
        // skipped.
        if (vendor.PrimaryContact?.JobTitle.Length > 0) lines.Add("Job title: " + vendor.PrimaryContact.JobTitle);
        if (vendor.Telephone.Length > 0) lines.Add("Tel: " + vendor.Telephone);
        if (vendor.Mobile.Length > 0) lines.Add("Mobile: " + vendor.Mobile);
        if (vendor.Email.Length > 0) lines.Add("Email: " + vendor.Email);
        return string.Join(Environment.NewLine, lines);
    }
    /// <summary>
    /// The size is appended on a new line only when the description does not already contain it,
    /// ignoring case. "Pipe" with "DN50" gives two lines, while "Pipe DN50" with "dn50" stays
    /// unchanged.
    /// </summary>
    private static string SupplierDescription(RfqItemRecord item)
    {
        var description = item.EffectiveRfqDescription.Trim();
        var size = item.EffectiveRfqSize.Trim();
        if (size.Length > 0 && !description.Contains(size, StringComparison.OrdinalIgnoreCase))
            description += (description.Length > 0 ? Environment.NewLine : string.Empty) + size;
        return description;
    }
    // Commercial terms belong to the Vendor Database record only; nothing is
    // added that the vendor record does not supply.
    private static string VendorCommercialNotes(VendorRecord vendor)
    {
        var lines = new List<string>();
        // City and country are joined with a comma, and empty parts are skipped.
        var location = string.Join(", ", new[] { vendor.City, vendor.Country }.Where(value => value.Length > 0));
        if (location.Length > 0) lines.Add(location);
        if (vendor.Address.Length > 0) lines.Add(vendor.Address);
        if (vendor.PaymentTerms.Length > 0) lines.Add("Payment: " + vendor.PaymentTerms);
        if (vendor.TypicalDeliveryPeriod.Length > 0) lines.Add("Delivery: " + vendor.TypicalDeliveryPeriod);
        if (vendor.QuotationValidity.Length > 0) lines.Add("Validity: " + vendor.QuotationValidity);
        // The status line is always added, so the notes are never empty.
        lines.Add(vendor.IsActive ? "Status: Active" : "Status: Inactive");
        if (vendor.Notes.Length > 0) lines.Add(vendor.Notes);
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Shifts every row at or after insertBeforeRow down by count. Each merge endpoint moves on its
    /// own, so a merge spanning the insertion point grows. Row breaks move too, then count empty
    /// clones of templateRow are placed after the last earlier row. templateRow has to lie above
    /// insertBeforeRow, or the lookup would find whichever row took its number after the shift.
    /// </summary>
    private static void InsertStyledRows(XDocument sheet, XElement data, int templateRow, int insertBeforeRow, int count)
    {
        if (count <= 0) return;
        foreach (var row in data.Elements(S + "row").Where(row => RowIndex(row) >= insertBeforeRow).OrderByDescending(RowIndex)) ReindexRow(row, RowIndex(row) + count);
        var merges = sheet.Root?.Element(S + "mergeCells");
        if (merges is not null)
            foreach (var item in merges.Elements(S + "mergeCell"))
            {
                var range = ParseRange((string?)item.Attribute("ref"));
                var first = range.Item2 >= insertBeforeRow ? range.Item2 + count : range.Item2;
                var last = range.Item4 >= insertBeforeRow ? range.Item4 + count : range.Item4;
                item.SetAttributeValue("ref", $"{range.Item1}{first}:{range.Item3}{last}");
            }
        foreach (var item in sheet.Descendants(S + "rowBreaks").Elements(S + "brk"))
            if (int.TryParse((string?)item.Attribute("id"), out var id) && id >= insertBeforeRow) item.SetAttributeValue("id", id + count);
        var template = data.Elements(S + "row").Single(row => RowIndex(row) == templateRow);
        // Each clone goes after the previous one, so the new rows stay in ascending order inside
        // sheetData.
        var anchor = data.Elements(S + "row").LastOrDefault(row => RowIndex(row) < insertBeforeRow) ?? template;
        for (var i = 0; i < count; i++)
        {
            var clone = CloneAt(template, insertBeforeRow + i);
            anchor.AddAfterSelf(clone);
            anchor = clone;
        }
    }
    /// <summary>
    /// The copy keeps the row attributes and each cell's style, but its values, formulas and type
    /// attributes are removed, leaving an empty styled row at the new index.
    /// </summary>
    private static XElement CloneAt(XElement template, int rowIndex)
    {
        var row = Clone(template);
        ReindexRow(row, rowIndex);
        foreach (var cell in row.Elements(S + "c"))
        {
            cell.RemoveNodes();
            cell.Attribute("t")?.Remove();
        }
        return row;
    }
    /// <summary>
    /// Deep copy made by serialising and reparsing, so the result is detached from the source
    /// document.
    /// </summary>
    private static XElement Clone(XElement element) => XElement.Parse(element.ToString(SaveOptions.DisableFormatting), LoadOptions.PreserveWhitespace);
    /// <summary>
    /// Sets the row number and rewrites each cell reference with the same column letters; a cell
    /// without a reference becomes column A.
    /// </summary>
    private static void ReindexRow(XElement row, int target)
    {
        row.SetAttributeValue("r", target);
        foreach (var cell in row.Elements(S + "c"))
        {
            var reference = (string?)cell.Attribute("r") ?? "A";
            cell.SetAttributeValue("r", ColumnOf(reference) + target.ToString(CultureInfo.InvariantCulture));
        }
    }
    /// <summary>
    /// A row with no r attribute counts as row 0.
    /// </summary>
    private static int RowIndex(XElement row) => int.Parse((string?)row.Attribute("r") ?? "0", CultureInfo.InvariantCulture);
    private static XElement SheetData(XDocument sheet) => sheet.Root?.Element(S + "sheetData") ?? throw new InvalidDataException("Template sheet data is missing.");
    /// <summary>
    /// Finds or creates the row and the cell for a reference such as "F13" (row 13, column 6). New
    /// rows and cells are inserted in ascending position, as SpreadsheetML requires. Matching the
    /// reference ignores case.
    /// </summary>
    private static XElement CellAt(XElement data, string reference)
    {
        var rowNumber = RowOf(reference);
        var row = data.Elements(S + "row").FirstOrDefault(item => RowIndex(item) == rowNumber);
        if (row is null)
        {
            row = new XElement(S + "row", new XAttribute("r", rowNumber));
            var after = data.Elements(S + "row").FirstOrDefault(item => RowIndex(item) > rowNumber);
            if (after is null) data.Add(row); else after.AddBeforeSelf(row);
        }
        var cell = row.Elements(S + "c").FirstOrDefault(item => string.Equals((string?)item.Attribute("r"), reference, StringComparison.OrdinalIgnoreCase));
        if (cell is not null) return cell;
        cell = new XElement(S + "c", new XAttribute("r", reference));
        var column = ColumnNumber(ColumnOf(reference));
        var next = row.Elements(S + "c").FirstOrDefault(item => ColumnNumber(ColumnOf((string?)item.Attribute("r") ?? "A")) > column);
        if (next is null) row.Add(cell); else next.AddBeforeSelf(cell);
        return cell;
    }
    /// <summary>
    /// Writes an inline string with xml:space preserve, so spaces and newlines are kept, and a null
    /// value becomes empty. The cell's style attribute is left in place.
    /// </summary>
    private static void SetText(XElement data, string reference, string value)
    { var cell = CellAt(data, reference); cell.RemoveNodes(); cell.SetAttributeValue("t", "inlineStr"); cell.Add(new XElement(S + "is", new XElement(S + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), value ?? string.Empty))); }
    /// <summary>
    /// Written with the invariant culture, so the decimal separator is always a dot; int arguments
    /// convert to decimal implicitly.
    /// </summary>
    private static void SetNumber(XElement data, string reference, decimal value)
    { var cell = CellAt(data, reference); cell.RemoveNodes(); cell.Attribute("t")?.Remove(); cell.Add(new XElement(S + "v", value.ToString(CultureInfo.InvariantCulture))); }
    /// <summary>
    /// Stores the formula without a cached value, so the cell shows a result only after
    /// recalculation.
    /// </summary>
    private static void SetFormula(XElement data, string reference, string formula)
    { var cell = CellAt(data, reference); cell.RemoveNodes(); cell.Attribute("t")?.Remove(); cell.Add(new XElement(S + "f", formula)); }
    /// <summary>
    /// Empties the cell but keeps it and its style.
    /// </summary>
    private static void SetBlank(XElement data, string reference)
    { var cell = CellAt(data, reference); cell.RemoveNodes(); cell.Attribute("t")?.Remove(); }
    private static XElement EnsureMergeCells(XDocument sheet)
    {
        var element = new XElement(S + "mergeCells");
        SheetData(sheet).AddAfterSelf(element);
        return element;
    }
    private static void SetDimension(XDocument sheet, string reference)
    {
        var dimension = sheet.Root?.Element(S + "dimension");
        if (dimension is null) { sheet.Root?.AddFirst(new XElement(S + "dimension", new XAttribute("ref", reference))); return; }
        dimension.SetAttributeValue("ref", reference);
    }

    /// <summary>
    /// The row must exist exactly once, otherwise this throws. customHeight stops the application
    /// from auto-fitting the row, and the "0.##" format writes 47 as "47" and 32.5 as "32.5".
    /// </summary>
    private static void SetRowHeight(XElement data, int rowIndex, double height)
    {
        var row = data.Elements(S + "row").Single(item => RowIndex(item) == rowIndex);
        row.SetAttributeValue("ht", height.ToString("0.##", CultureInfo.InvariantCulture));
        row.SetAttributeValue("customHeight", "1");
    }

    /// <summary>
    /// localSheetId is the sheet's zero-based position in the sheets list. The value quotes the
    /// sheet name and doubles any apostrophe, for example 'RFQ'!$A$1:$I$34, and an existing print
    /// area for that sheet is overwritten.
    /// </summary>
    private static void SetPrintArea(XDocument workbook, string sheetName, int lastRow, string lastColumn)
    {
        var root = workbook.Root ?? throw new InvalidDataException("Workbook XML is missing.");
        var sheets = root.Element(S + "sheets")?.Elements(S + "sheet").ToArray() ?? throw new InvalidDataException("Workbook sheets are missing.");
        var sheetIndex = Array.FindIndex(sheets, item => string.Equals((string?)item.Attribute("name"), sheetName, StringComparison.OrdinalIgnoreCase));
        var definedNames = root.Element(S + "definedNames");
        // A missing definedNames element is created directly after the sheets element.
        if (definedNames is null) { definedNames = new XElement(S + "definedNames"); root.Element(S + "sheets")?.AddAfterSelf(definedNames); }
        var printArea = definedNames.Elements(S + "definedName").FirstOrDefault(name => (string?)name.Attribute("name") == "_xlnm.Print_Area" && (string?)name.Attribute("localSheetId") == sheetIndex.ToString(CultureInfo.InvariantCulture));
        var value = $"'{sheetName.Replace("'", "''", StringComparison.Ordinal)}'!$A$1:${lastColumn}${lastRow}";
        if (printArea is null) definedNames.Add(new XElement(S + "definedName", new XAttribute("name", "_xlnm.Print_Area"), new XAttribute("localSheetId", sheetIndex), value));
        else printArea.Value = value;
    }

    /// <summary>
    /// Deletes every part linked by a calcChain relationship, along with the relationship and its
    /// content-type override. The two parts are saved only when a chain was found, and workbook.xml
    /// is not touched, so the caller's loaded copy stays current.
    /// </summary>
    private static void InvalidateCalculationChain(ZipArchive package)
    {
        var workbook = LoadXml(package, "xl/_rels/workbook.xml.rels");
        var relationships = workbook.Root!.Elements(P + "Relationship").Where(r => ((string?)r.Attribute("Type"))?.EndsWith("/calcChain", StringComparison.Ordinal) == true).ToArray();
        if (relationships.Length == 0) return;
        var content = LoadXml(package, "[Content_Types].xml");
        foreach (var relationship in relationships)
        {
            var target = (string?)relationship.Attribute("Target") ?? "calcChain.xml";
            // A target starting with a slash is taken as a package path; any other target is
            // resolved under xl/.
            var part = target.StartsWith('/') ? target.TrimStart('/') : "xl/" + target;
            package.GetEntry(part)?.Delete();
            relationship.Remove();
            foreach (var item in content.Root!.Elements().Where(t => (string?)t.Attribute("PartName") == "/" + part).ToArray()) item.Remove();
        }
        SaveXml(package, "xl/_rels/workbook.xml.rels", workbook);
        SaveXml(package, "[Content_Types].xml", content);
    }

    /// <summary>
    /// Throws InvalidDataException naming the part when it is absent; whitespace is preserved on
    /// load.
    /// </summary>
    private static XDocument LoadXml(ZipArchive package, string path)
    { using var stream = (package.GetEntry(path) ?? throw new InvalidDataException($"Template part '{path}' is missing.")).Open(); return XDocument.Load(stream, LoadOptions.PreserveWhitespace); }
    /// <summary>
    /// Replaces the part entirely by deleting the entry and creating it again.
    /// </summary>
    private static void SaveXml(ZipArchive package, string path, XDocument document)
    { package.GetEntry(path)?.Delete(); using var stream = package.CreateEntry(path, CompressionLevel.Optimal).Open(); document.Save(stream, SaveOptions.DisableFormatting); }
    /// <summary>
    /// Maps a sheet name, ignoring case, to its r:id, then to the Target in the workbook
    /// relationships, and returns it under xl/. A Target "worksheets/sheet1.xml" gives
    /// "xl/worksheets/sheet1.xml". Throws the given error when either step fails.
    /// </summary>
    private static string SheetPath(ZipArchive package, XDocument workbook, string name, string error)
    {
        var id = (string?)workbook.Root?.Element(S + "sheets")?.Elements(S + "sheet")
            .FirstOrDefault(item => string.Equals((string?)item.Attribute("name"), name, StringComparison.OrdinalIgnoreCase))?.Attribute(R + "id") ?? throw new InvalidDataException(error);
        var relationship = (string?)LoadXml(package, "xl/_rels/workbook.xml.rels").Root?.Elements(P + "Relationship").FirstOrDefault(item => (string?)item.Attribute("Id") == id)?.Attribute("Target")
            ?? throw new InvalidDataException(error);
        return "xl/" + relationship.TrimStart('/');
    }
    /// <summary>
    /// Creates the target directory, then overwrites path with the embedded template and holds the
    /// file exclusively while copying.
    /// </summary>
    private static void WriteMasterTemplate(string suffix, string path, string error)
    {
        var assembly = typeof(QuotationTemplateExporter).Assembly;
        var resource = assembly.GetManifestResourceNames().SingleOrDefault(name => name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) ?? throw new FileNotFoundException(error);
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
        using var source = assembly.GetManifestResourceStream(resource) ?? throw new FileNotFoundException(error);
        using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        source.CopyTo(file);
    }
    /// <summary>
    /// Checks only that every required sheet name is listed in workbook.xml, ignoring case.
    /// </summary>
    private static void ValidatePackage(string path, params string[] requiredSheets)
    {
        using var package = ZipFile.OpenRead(path);
        var categories = LoadXml(package, "xl/workbook.xml").Root?.Element(S + "sheets")?.Elements(S + "sheet").Select(item => (string?)item.Attribute("name") ?? string.Empty).ToHashSet(StringComparer.OrdinalIgnoreCase) ?? new HashSet<string>();
        foreach (var required in requiredSheets) if (!categories.Contains(required)) throw new InvalidDataException($"Required template sheet '{required}' is missing.");
    }

    /// <summary>
    /// Supplier RFQs keep only the RFQ sheet. Removing the other sheets must
    /// leave no stale sheet element, sheet-scoped name, relationship or
    /// content-type reference in the package.
    /// </summary>
    private static void RemoveSupplierQuantitySheets(ZipArchive package)
    {
        // Reloads workbook.xml as saved by ExportRfq, so the print areas written during population
        // are present here.
        var workbook = LoadXml(package, "xl/workbook.xml");
        var relationships = LoadXml(package, "xl/_rels/workbook.xml.rels");
        var contentTypes = LoadXml(package, "[Content_Types].xml");
        var sheets = workbook.Root?.Element(S + "sheets")?.Elements(S + "sheet")
            .Where(sheet => !string.Equals((string?)sheet.Attribute("name"), "RFQ", StringComparison.OrdinalIgnoreCase))
            .ToArray() ?? Array.Empty<XElement>();
        foreach (var sheet in sheets)
        {
            var relationshipId = (string?)sheet.Attribute(R + "id");
            var relationship = relationships.Root?.Elements(P + "Relationship").FirstOrDefault(item => (string?)item.Attribute("Id") == relationshipId);
            if (relationship is not null)
            {
                var target = (string?)relationship.Attribute("Target") ?? string.Empty;
                var part = target.StartsWith("/", StringComparison.Ordinal) ? target.TrimStart('/') : "xl/" + target;
                package.GetEntry(part)?.Delete();
                foreach (var type in contentTypes.Root?.Elements()
                    .Where(item => (string?)item.Attribute("PartName") == "/" + part).ToArray() ?? Array.Empty<XElement>())
                    type.Remove();
                relationship.Remove();
            }
            sheet.Remove();
        }
        // Every defined name carrying localSheetId is removed, whichever sheet it belonged to, the
        // RFQ sheet's included.
        workbook.Root?.Element(S + "definedNames")?.Elements(S + "definedName")
            .Where(item => item.Attribute("localSheetId") is not null)
            .ToArray().ToList().ForEach(item => item.Remove());
        SaveXml(package, "xl/workbook.xml", workbook);
        SaveXml(package, "xl/_rels/workbook.xml.rels", relationships);
        SaveXml(package, "[Content_Types].xml", contentTypes);
    }

    /// <summary>
    /// Verifies that the final RFQ package carries no application branding in its
    /// file name, entry names or text parts, apart from an exact e-mail address in
    /// the RFQ sheet's F8 cell, and that its media is identical to the master template.
    /// </summary>
    public static void ValidateRfqBrandNeutrality(string path)
    {
        // The file name is checked before the package is opened.
        if (ForbiddenRfqBrandText.Any(value => Path.GetFileName(path).Contains(value, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("RFQ workbook filename contains application branding.");
        using var package = ZipFile.OpenRead(path);
        foreach (var entry in package.Entries)
        {
            if (ForbiddenRfqBrandText.Any(value => entry.FullName.Contains(value, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("RFQ workbook package contains application branding.");
            var extension = Path.GetExtension(entry.FullName);
            // Only .xml, .rels and .txt entries of at most 8,388,608 bytes are read; any other
            // entry is skipped.
            if (extension is not (".xml" or ".rels" or ".txt") || entry.Length > 8_388_608L) continue;
            using var reader = new StreamReader(entry.Open());
            var text = reader.ReadToEnd();
            if (!ContainsBrandText(text)) continue;
            // The RFQ worksheet is accepted only when the branded text is the
            // vendor e-mail address in F8.
            if (entry.FullName.StartsWith("xl/worksheets/", StringComparison.Ordinal) &&
                entry.FullName == SheetPath(package, LoadXml(package, "xl/workbook.xml"), "RFQ", "RFQ worksheet is missing.") &&
                ContainsOnlyRecipientBrandText(text)) continue;
            throw new InvalidDataException($"RFQ workbook contains application branding in '{entry.FullName}'.");
        }
        // Every xl/media entry must have the same name and the same SHA-256 digest as in the
        // master template, so added, removed or altered media all fail.
        var resource = typeof(QuotationTemplateExporter).Assembly.GetManifestResourceNames()
            .SingleOrDefault(name => name.EndsWith(RfqTemplateSuffix, StringComparison.OrdinalIgnoreCase)) ?? throw new FileNotFoundException("RFQ MASTER TEMPLATE NOT AVAILABLE");
        using var masterStream = typeof(QuotationTemplateExporter).Assembly.GetManifestResourceStream(resource) ?? throw new FileNotFoundException("RFQ MASTER TEMPLATE NOT AVAILABLE");
        using var master = new ZipArchive(masterStream, ZipArchiveMode.Read, false);
        if (!MediaHashes(master).OrderBy(pair => pair.Key).SequenceEqual(MediaHashes(package).OrderBy(pair => pair.Key)))
            throw new InvalidDataException("RFQ workbook media differs from the canonical company template.");
    }

    private static bool ContainsBrandText(string text) => ForbiddenRfqBrandText.Any(value => text.Contains(value, StringComparison.OrdinalIgnoreCase));

    private static bool ContainsOnlyRecipientBrandText(string sheetXml)
    {
        var sheet = XDocument.Parse(sheetXml, LoadOptions.PreserveWhitespace);
        // F8 holds the selected vendor's e-mail address as an inline string.
        var cell = sheet.Root?.Element(S + "sheetData")?.Elements(S + "row").SelectMany(row => row.Elements(S + "c"))
            .SingleOrDefault(c => (string?)c.Attribute("r") == "F8");
        var text = cell?.Element(S + "is")?.Element(S + "t");
        if ((string?)cell?.Attribute("t") != "inlineStr" || text is null || text.HasElements) return false;
        // Every address in the cell must be an exact e-mail address.
        if (text.Value.Split([';', ','], StringSplitOptions.TrimEntries).Any(address =>
            !System.Net.Mail.MailAddress.TryCreate(address, out var mail) || !string.Equals(mail.Address, address, StringComparison.Ordinal))) return false;
        text.Value = string.Empty;
        return !ContainsBrandText(sheet.ToString(SaveOptions.DisableFormatting));
    }

    /// <summary>
    /// Keyed by entry name ignoring case; ToDictionary throws if two entries differ only in case.
    /// </summary>
    private static Dictionary<string, string> MediaHashes(ZipArchive package) => package.Entries
        .Where(entry => entry.FullName.StartsWith("xl/media/", StringComparison.OrdinalIgnoreCase))
        .ToDictionary(entry => entry.FullName, entry =>
        {
            using var stream = entry.Open();
            return Convert.ToHexString(SHA256.HashData(stream));
        }, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The revision is padded to two digits, so revision 3 gives "Rev 03".
    /// </summary>
    private static string ReferenceWithRevision(RfqRecord rfq) => $"{rfq.Reference} Rev {rfq.Revision:00}";
    /// <summary>
    /// Keeps only the digits, so "AB12" gives 12; a reference without digits throws
    /// FormatException.
    /// </summary>
    private static int RowOf(string reference) => int.Parse(new string(reference.Where(char.IsDigit).ToArray()), CultureInfo.InvariantCulture);
    private static string ColumnOf(string reference) => new(reference.Where(char.IsLetter).ToArray());
    /// <summary>
    /// Reads the letters as base 26: "A" is 1, "Z" is 26 and "AA" is 27.
    /// </summary>
    private static int ColumnNumber(string column) { var result = 0; foreach (var c in column.ToUpperInvariant()) result = result * 26 + c - 'A' + 1; return result; }
    /// <summary>
    /// Returns (first column, first row, last column, last row). A single cell reference becomes a
    /// one-cell range, and null is treated as A1:A1.
    /// </summary>
    private static (string, int, string, int) ParseRange(string? reference) { var parts = (reference ?? "A1:A1").Split(':'); var end = parts.Length > 1 ? parts[1] : parts[0]; return (ColumnOf(parts[0]), RowOf(parts[0]), ColumnOf(end), RowOf(end)); }
}
