/*
 * Reads a supplier's priced copy of an RFQ from an .xlsx package and turns it into a new quotation
 * record tied to the matching RFQ. Import opens the zip and finds the sheet named "RFQ" through
 * the workbook and its relationships part. It then reads fixed cells through Text and Number,
 * which resolve values against a shared-string table loaded once per import. Each item row is
 * checked against the RFQ's protected quantity, unit and arithmetic, and any mismatch aborts the
 * whole import with InvalidDataException, so no partial quotation is returned. The revision and
 * quotation reference are derived from the already imported quotations passed in.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Import;

public sealed class SupplierQuotationWorkbookImporter
{
    /// <summary>
    /// S qualifies workbook, sheet, row, cell and shared-string elements; R qualifies the r:id
    /// attribute on each sheet entry, and P the Relationship elements of the workbook .rels part.
    /// </summary>
    private static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace P = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>
    /// Builds and returns the quotation without storing it; existing is only read, to number the
    /// new revision and reference.
    /// </summary>
    public SupplierQuotationRecord Import(
        string path,
        IReadOnlyList<RfqRecord> rfqs,
        IReadOnlyList<SupplierQuotationRecord> existing)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("Supplier quotation workbook was not found.", path);

        using var package = ZipFile.OpenRead(path);

        var workbook = Load(package, "xl/workbook.xml");
        var sheetPath = SheetPath(package, workbook, "RFQ");
        var data = Load(package, sheetPath).Root?.Element(S + "sheetData")
            ?? throw new InvalidDataException("RFQ sheet data is missing.");

        var shared = SharedStrings(package);

        var header = Text(data, "B8", shared);

        // B8 holds the RFQ reference, optionally followed by " Rev n": "RFQ-014 Rev 2" gives base
        // "RFQ-014" and revision 2, while a bare reference or a non-numeric suffix leaves the
        // revision unset.
        var parts = header.Split(" Rev ", StringSplitOptions.TrimEntries);

        var baseReference = parts[0];

        int? requestedRevision =
            parts.Length > 1 && int.TryParse(parts[1], out var parsedRevision)
                ? parsedRevision
                : null;

        // With no requested revision the highest revision of the reference wins; with one, only
        // that exact revision matches.
        var rfq =
            rfqs
            .Where(item =>
                item.Reference.Equals(baseReference, StringComparison.OrdinalIgnoreCase)
                &&
                (!requestedRevision.HasValue || item.Revision == requestedRevision.Value))
            .OrderByDescending(item => item.Revision)
            .FirstOrDefault()
            ?? throw new InvalidDataException(
                $"RFQ reference '{baseReference}' does not exist in the current project.");

        var supplier = Text(data, "F5", shared);

        // Only an RFQ with a recipient binds the supplier name; one without a recipient accepts
        // any name in F5.
        if (rfq.Recipient is not null &&
            !supplier.Equals(rfq.Recipient.VendorName, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "Supplier identity differs from the vendor-specific RFQ. " +
                "Review the source before import.");
        }

        // Collects mapped item ids so a second row pointing at the same RFQ item is rejected.
        var itemIds = new HashSet<Guid>();

        // Revision counts per RFQ reference and supplier: with no earlier quotation the -1 default
        // yields 0, and earlier revisions 0 and 1 yield 2. The Qnn suffix instead counts earlier
        // quotations for the reference from any supplier, so two prior quotes give Q03.
        var quote = new SupplierQuotationRecord
        {
            BatchId = rfq.BatchId,
            VendorId = rfq.Recipient?.VendorId,
            RfqId = rfq.Id,
            RfqReference = rfq.Reference,
            SupplierName = supplier,
            Currency = Text(data, "F9", shared),

            OriginalFilePath = Path.GetFullPath(path),

            QuotationDate =
                ParseDate(Text(data, "B9", shared)),

            Validity = Text(data, "F10", shared),

            Revision =
                existing
                .Where(item =>
                    item.RfqReference.Equals(rfq.Reference, StringComparison.OrdinalIgnoreCase)
                    &&
                    item.SupplierName.Equals(supplier, StringComparison.OrdinalIgnoreCase))
                .Select(item => item.Revision)
                .DefaultIfEmpty(-1)
                .Max() + 1,

            QuotationReference =
                $"{rfq.Reference}-{SafeSupplier(supplier)}-" +
                $"Q{existing.Count(item => item.RfqReference.Equals(rfq.Reference, StringComparison.OrdinalIgnoreCase)) + 1:00}"
        };

        // Row 14 is treated as a group heading when it has text in B but no unit in C and a blank,
        // zero or unparsable quantity in D; item rows then start at 15.
        var optionalGroup = Number(data, "D14", shared) == 0
            && string.IsNullOrWhiteSpace(Text(data, "C14", shared))
            && !string.IsNullOrWhiteSpace(Text(data, "B14", shared));

        var firstItemRow = optionalGroup ? 15 : 14;

        // Scans at most one row per RFQ item; a blank, zero or non-numeric A cell ends the scan
        // early, and the count check after the loop then rejects the short list.
        for (var row = firstItemRow;
             row < firstItemRow + rfq.Items.Count;
             row++)
        {
            var number = Number(data, $"A{row}", shared);

            if (number <= 0)
                break;

            // The cast truncates, so 2.5 maps to index 1 and is only rejected by the integer check
            // below, after the range check passes.
            var itemIndex = (int)number - 1;

            if (itemIndex < 0 || itemIndex >= rfq.Items.Count)
            {
                throw new InvalidDataException(
                    $"RFQ item number {number} cannot be mapped to the original RFQ.");
            }

            var original = rfq.Items[itemIndex];

            // Because indexes are bounded and each id may appear once, reaching the item count
            // later means every RFQ item was quoted exactly once.
            if (number != decimal.Truncate(number) ||
                !itemIds.Add(original.Id))
            {
                throw new InvalidDataException(
                    "Duplicate or non-integer RFQ item number.");
            }

            // Quantities must match exactly as decimals; "10.0" equals 10, but a missing D cell
            // reads as 0 and fails unless the RFQ quantity is 0.
            if (Number(data, $"D{row}", shared) != original.Quantity)
            {
                throw new InvalidDataException(
                    $"Supplier quotation changed protected BOQ quantity for item {itemIndex + 1}.");
            }

            if (!Text(data, $"C{row}", shared).Equals(
                    original.Unit,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    $"Supplier quotation changed protected BOQ unit for item {itemIndex + 1}.");
            }

            var unitRate = Number(data, $"F{row}", shared);
            var total = Number(data, $"G{row}", shared);

            // Zero is accepted for both, so an unpriced line still imports.
            if (unitRate < 0 || total < 0)
            {
                throw new InvalidDataException(
                    "Negative supplier prices require commercial review.");
            }

            // A total of 0 skips reconciliation; otherwise it must be within 0.02 of RFQ quantity
            // times rate: quantity 3 at 10.005 gives 30.015, so 30.02 passes and 30.05 fails.
            if (total > 0 &&
                Math.Abs(total - (original.Quantity * unitRate)) > 0.02m)
            {
                throw new InvalidDataException(
                    "Supplier line total does not reconcile with quantity and unit rate.");
            }

            var description = Text(data, $"B{row}", shared);

            // A blank supplier description falls back to the RFQ's description.
            if (string.IsNullOrWhiteSpace(description))
                description = original.EffectiveRfqDescription;

            // Unit and quantity come from the RFQ item, already verified equal to the sheet. A
            // zero total is replaced by quantity times rate, and the normalized rate starts equal
            // to the quoted one.
            quote.Lines.Add(new SupplierQuotationLine
            {
                RfqItemId = original.Id,
                Description = description,
                Unit = original.Unit,
                Quantity = original.Quantity,
                BrandModel = Text(data, $"E{row}", shared),
                OriginalUnitRate = unitRate,

                OriginalTotalPrice =
                    total > 0
                        ? total
                        : original.Quantity * unitRate,

                NormalizedUnitRate = unitRate,

                DeliveryPeriod =
                    Text(data, $"H{row}", shared),

                Remarks =
                    Text(data, $"I{row}", shared)
            });
        }

        if (quote.Lines.Count != rfq.Items.Count)
        {
            throw new InvalidDataException(
                "Supplier quotation does not contain every original RFQ item.");
        }

        var summaryStart =
            (optionalGroup ? 17 : 16)
            + rfq.Items.Count;

        quote.VatRate =
            Number(data, $"I{summaryStart + 1}", shared);

        quote.AuditTrail.Add(new QuotationAuditEntry
        {
            Action = "SUPPLIER_QUOTATION_IMPORTED",

            Details =
                $"Mapped {quote.Lines.Count} line(s) to {rfq.Reference}; " +
                "protected BOQ scope remained unchanged."
        });

        return quote;
    }

    /// <summary>
    /// A missing zip entry raises InvalidDataException naming the part instead of a null stream.
    /// </summary>
    private static System.Xml.Linq.XDocument Load(
        ZipArchive package,
        string path)
    {
        using var stream = package.GetEntry(path)?.Open()
            ?? throw new InvalidDataException(
                $"Workbook part '{path}' is missing.");

        return System.Xml.Linq.XDocument.Load(stream);
    }

    /// <summary>
    /// Maps a sheet name to its zip entry in two steps: the workbook sheet list gives the
    /// relationship id, and the workbook relationships part maps that id to a target path.
    /// </summary>
    private static string SheetPath(
        ZipArchive package,
        System.Xml.Linq.XDocument workbook,
        string name)
    {
        var id = (string?)workbook.Root?
            .Element(S + "sheets")?
            .Elements(S + "sheet")
            .FirstOrDefault(item =>
                string.Equals(
                    (string?)item.Attribute("name"),
                    name,
                    StringComparison.OrdinalIgnoreCase))?
            .Attribute(R + "id")

            ?? throw new InvalidDataException("RFQ sheet is missing.");

        var target = (string?)Load(
            package,
            "xl/_rels/workbook.xml.rels")
            .Root?
            .Elements(P + "Relationship")
            .FirstOrDefault(item =>
                (string?)item.Attribute("Id") == id)?
            .Attribute("Target")

            ?? throw new InvalidDataException(
                "RFQ worksheet relationship is missing.");

        // The relationship target is relative to "xl/", unless it starts with a slash, in which
        // case it is absolute from the package root. So "/xl/worksheets/sheet1.xml" and
        // "worksheets/sheet1.xml" give the same entry.
        return target.StartsWith('/')
            ? target.TrimStart('/')
            : "xl/" + target;
    }

    /// <summary>
    /// Builds the index-ordered table that "s" cells point into; each si entry concatenates its
    /// text runs, so rich text reads as one string, and phonetic runs under rPh are dropped.
    /// Without a shared-strings part the table is empty.
    /// </summary>
    private static IReadOnlyList<string> SharedStrings(ZipArchive package)
    {
        var entry = package.GetEntry("xl/sharedStrings.xml");

        if (entry is null)
            return Array.Empty<string>();

        using var stream = entry.Open();

        return
            XDocument.Load(stream)
            .Root?
            .Elements(S + "si")
            .Select(item =>
                string.Concat(
                    item.Descendants(S + "t")
                        .Where(text => text.Parent?.Name != S + "rPh")
                        .Select(text => text.Value)))
            .ToArray()
            ?? Array.Empty<string>();
    }

    /// <summary>
    /// Finds the cell by its A1 reference by scanning every cell of every row, so each call is a
    /// full pass over the sheet. Missing cells give an empty string, and returned text is always
    /// trimmed.
    /// </summary>
    private static string Text(
        XElement data,
        string reference,
        IReadOnlyList<string> shared)
    {
        var cell =
            data.Elements(S + "row")
                .SelectMany(row => row.Elements(S + "c"))
                .FirstOrDefault(item =>
                    string.Equals(
                        (string?)item.Attribute("r"),
                        reference,
                        StringComparison.OrdinalIgnoreCase));

        if (cell is null)
            return string.Empty;

        // Inline strings carry their text inside the cell rather than in v, using the same run
        // structure as shared strings.
        if ((string?)cell.Attribute("t") == "inlineStr")
            return string.Concat(
                cell.Descendants(S + "t")
                    .Where(item => item.Parent?.Name != S + "rPh")
                    .Select(item => item.Value))
                .Trim();

        var value = cell.Element(S + "v")?.Value ?? string.Empty;

        // Only "s" cells go through the table; an index outside it returns the raw index text.
        // Numbers, booleans and other types return the stored v text.
        return
            (string?)cell.Attribute("t") == "s"
            && int.TryParse(value, out var index)
            && index >= 0
            && index < shared.Count
                ? shared[index].Trim()
                : value.Trim();
    }

    /// <summary>
    /// Invariant culture with permissive styles reads "1,250.50" as 1250.50; blank, missing or
    /// non-numeric cells become 0, which callers treat as absent.
    /// </summary>
    private static decimal Number(
        XElement data,
        string reference,
        IReadOnlyList<string> shared) =>
        decimal.TryParse(
            Text(data, reference, shared),
            NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out var result)
            ? result
            : 0;

    /// <summary>
    /// Text without an offset is taken as local time; unparsable or empty text yields null rather
    /// than throwing.
    /// </summary>
    private static DateTimeOffset? ParseDate(string value) =>
        DateTimeOffset.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal,
            out var result)
            ? result
            : null;

    /// <summary>
    /// Keeps the first 10 letters or digits in upper case, so "Alpha-Beta Trading" becomes
    /// "ALPHABETAT"; a name with none falls back to "SUPPLIER".
    /// </summary>
    private static string SafeSupplier(string value)
    {
        var result = new string(
            value.Where(char.IsLetterOrDigit)
                 .Take(10)
                 .ToArray());

        return result.Length == 0
            ? "SUPPLIER"
            : result.ToUpperInvariant();
    }
}
