/*
 * Exports one supplier's RFQ workbook for a saved email draft. It selects the single non-cancelled
 * RFQ in the batch that the draft points to, then checks that the RFQ is eligible, that its scope
 * passes validation, and that its vendor matches the draft recipient. The workbook is written to a
 * hidden temporary file in the destination folder and opened as a zip package for checks: it must
 * hold only the RFQ worksheet, contain none of the internal pricing words, and pass the
 * brand-neutrality check. Only then is it moved to its final name, and the finally block deletes
 * any leftover temporary file whether the export succeeds or fails.
 */
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using RenriRio.Core.UseCases;
namespace RenriRio.Infrastructure.Export;
public sealed class RfqGroupedWorkbookExporter
{
    public string Export(ProjectState state, RfqBatch batch, RfqEmailDraft draft, string destinationFolder)
    {
        ArgumentNullException.ThrowIfNull(state); ArgumentNullException.ThrowIfNull(batch); ArgumentNullException.ThrowIfNull(draft);
        // A draft with an empty RfqIds list falls back to its single RfqId, and the hash set makes
        // a repeated id count once.
        var ids = (draft.RfqIds.Count > 0 ? draft.RfqIds : new List<Guid> { draft.RfqId }).ToHashSet();
        var selected = state.Rfqs.Where(record => record.BatchId == batch.Id && ids.Contains(record.Id) && record.Status != RfqStatus.Cancelled).ToArray();
        if (selected.Length == 0) throw new InvalidOperationException("No RFQ group is available for the selected supplier.");
        // Several matches are refused rather than merged, because the workbook checks below accept
        // exactly one group.
        if (selected.Length > 1) throw new InvalidOperationException("This saved draft contains more than one commercial RFQ group. Recreate the RFQ so every family has its own workbook and private email.");
        var record = selected[0];
        SourcePartitionRegistry.EnsureRfqExportEligible(state, record);
        if (RfqScopeBuilder.ValidateForExportOrSend(record).Count > 0)
            throw new InvalidOperationException(RfqScopeBuilder.ExportOrSendBlockingMessage(selected));
        // An RFQ without a recipient gives null here, which never equals the draft's vendor id, so
        // it is rejected too.
        if (record.Recipient?.VendorId != draft.Recipient.VendorId) throw new InvalidOperationException("Supplier workbook cannot contain another supplier's RFQ scope.");
        Directory.CreateDirectory(destinationFolder);
        var final = Path.Combine(destinationFolder, FileName(record, draft));
        // The leading dot and the 32-digit RFQ id keep the temporary name apart from final
        // workbook names and from other RFQs' temporary files.
        var temporary = Path.Combine(destinationFolder, $".{record.Id:N}.tmp.xlsx");
        try
        {
            var recipient = RfqWorkbookContent.Recipient(draft);
            // A draft contact without an id gets a new Guid, so the single primary contact always
            // has one.
            var vendor = new VendorRecord { Id = recipient.VendorId, SupplierName = recipient.VendorName, Country = recipient.Country, Contacts = new() { new VendorContact { Id = recipient.ContactId ?? Guid.NewGuid(), Name = recipient.ContactName, Email = recipient.Email, Telephone = recipient.Telephone, Mobile = recipient.Mobile, Department = recipient.Department, IsPrimary = true } } };
            new QuotationTemplateExporter().ExportRfq(record, vendor, temporary, supplierOnly: true, state.OutputIdentity);
            // Checking before the move means a rejected workbook never appears under the final
            // name; the move then overwrites any earlier export with the same name.
            ValidateSupplierWorkbook(temporary, 1);
            File.Move(temporary, final, true);
            return final;
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// Checks run in order: group count, file presence, sheet names and count, forbidden text, then
    /// brand neutrality once the zip is closed.
    /// </summary>
    public static void ValidateSupplierWorkbook(string path, int expectedGroupSheets)
    {
        if (expectedGroupSheets != 1)
            throw new InvalidDataException("Each supplier RFQ workbook must contain exactly one commercial RFQ group.");
        if (!File.Exists(path)) throw new FileNotFoundException("RFQ workbook was not created.", path);
        using (var package = ZipFile.OpenRead(path))
        {
            var workbook = Read(package, "xl/workbook.xml");
            // Sheet names are matched as literal name attributes in workbook.xml, and any second
            // entry under xl/worksheets/sheet fails whatever its name.
            if (!workbook.Contains("name=\"RFQ\"", StringComparison.Ordinal) || workbook.Contains("name=\"Quantity Breakdown\"", StringComparison.Ordinal) || workbook.Contains("name=\"Quantity Survey\"", StringComparison.Ordinal) || package.Entries.Count(entry => entry.FullName.StartsWith("xl/worksheets/sheet", StringComparison.OrdinalIgnoreCase)) != 1)
                throw new InvalidDataException("Supplier RFQ workbook must contain only the RFQ worksheet.");
            // Matching is a case-insensitive substring search, so "Risk" is also found inside
            // "Asterisk".
            var supplierText = string.Join(" ", package.Entries.Where(entry => entry.FullName.StartsWith("xl/worksheets/", StringComparison.OrdinalIgnoreCase) || entry.FullName == "xl/sharedStrings.xml").Select(entry => VisibleText(package, entry.FullName)));
            if (ForbiddenSupplierHeaders.Any(header => supplierText.Contains(header, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Supplier workbook contains confidential internal pricing fields.");
        }
        QuotationTemplateExporter.ValidateRfqBrandNeutrality(path);
    }
    private static string Read(ZipArchive package, string name)
    {
        using var reader = new StreamReader((package.GetEntry(name) ?? throw new InvalidDataException($"RFQ workbook part '{name}' is missing.")).Open());
        return reader.ReadToEnd();
    }
    private static string VisibleText(ZipArchive package, string name)
    {
        // Only t elements in the SpreadsheetML main namespace are collected, so formulas, numbers
        // and attributes are not searched.
        var document = XDocument.Parse(Read(package, name), LoadOptions.PreserveWhitespace);
        var ns = (XNamespace)"http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        return string.Join(" ", document.Descendants(ns + "t").Select(node => node.Value));
    }
    private static readonly string[] ForbiddenSupplierHeaders = ["Internal Rate", "Estimated Cost", "Cost Library", "Markup", "Margin", "Profit", "Overhead", "Risk", "Contingency", "Budget"];
    private static string FileName(RfqRecord record, RfqEmailDraft draft)
    {
        var reference = Safe(record.Reference, 34);
        // An empty or fully trimmed reference becomes "RFQ-" plus the first 8 hex digits of the
        // id.
        if (reference.Length == 0) reference = "RFQ-" + record.Id.ToString("N")[..8];
        var vendor = Safe(draft.Recipient.VendorName, 24);
        if (vendor.Length == 0) vendor = "Supplier";
        // For example, reference "ABC/12", revision 3 and vendor "Acme" give
        // "ABC-12-R03-Acme.xlsx".
        return $"{reference}-R{record.Revision:00}-{vendor}.xlsx";
    }
    private static string Safe(string value, int maximum)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // A null value is treated as empty; invalid characters become '-', then whitespace and
        // trailing dots are trimmed before the text is cut to the maximum length.
        var text = new string((value ?? string.Empty).Select(character => invalid.Contains(character) ? '-' : character).ToArray()).Trim().TrimEnd('.');
        return text[..Math.Min(text.Length, maximum)];
    }
}
