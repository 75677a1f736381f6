/*
 * Reads an Excel tender workbook as a cell grid and turns each priced BOQ line into a cost-import
 * preview row with a confidence score and source metadata. AnalyzeAsync loads the sheets, then
 * DetectStructures finds header rows that name description, unit and rate columns. Each header's
 * data rows are read until the next header on that sheet. Each accepted row is scored from its
 * header evidence, its layout and whether quantity × rate matches amount. The rows, the column
 * mappings and review notes are bundled into a TenderStudyAnalysis together with the file's
 * SHA-256 hash.
 */
using System.Globalization;
using System.IO;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Workbooks;

namespace RenriRio.Infrastructure.Import;

/// <summary>Structured-grid analyzer for MEP tender/analysis workbooks. It never reads an image.</summary>
public sealed class TenderWorkbookAnalyzer : ITenderWorkbookAnalyzer
{
    /// <summary>
    /// Grid reader for .xlsx and .xlsm files; .xls files go through ReadLegacyAsync instead.
    /// </summary>
    private readonly IWorkbookDataService _workbooks;
    /// <summary>
    /// Row cap per sheet, passed to the workbook service and applied by the legacy reader loop.
    /// </summary>
    private const int MaximumRows = 200_000;
    /// <summary>
    /// Header texts are compared after Header() normalization, in list order; FindColumn returns
    /// the first alias that has a match in the row.
    /// </summary>
    private static readonly string[] DescriptionAliases = { "description", "item description", "boq description", "البيان", "الوصف", "item", "items", "البند" };
    private static readonly string[] UnitAliases = { "unit", "uom", "الوحده", "الوحدة" };
    private static readonly string[] QuantityAliases = { "qty", "quantity", "كمية", "الكميه", "كمية الحصر", "كمية تقديرية" };
    private static readonly string[] AmountAliases = { "amount", "total amount", "extended amount", "الاجمالي", "الإجمالي", "القيمه", "القيمة" };
    /// <summary>
    /// Weight ranks candidate rate headers: 7–8 are explicit unit or final rates, 2–3 are generic.
    /// A weight of 4 or more counts as explicit in DetectStructures. The one entry flagged
    /// IsReference lowers each row's confidence by 18.
    /// </summary>
    private static readonly (string Term, int Weight, bool IsReference)[] RateAliases =
    {
        ("final unit rate", 8, false), ("final unit price", 8, false), ("tender rate", 8, false),
        ("selling rate", 8, false), ("quoted rate", 8, false), ("boq rate", 8, false),
        ("unit rate", 7, false), ("unit price", 7, false), ("final rate", 7, false),
        ("السعر النهائي للوحده", 8, false), ("السعر النهائي للوحدة", 8, false),
        ("السعر النهائي", 8, false), ("سعر الوحده", 7, false), ("سعر الوحدة", 7, false),
        ("سعر البند", 7, false), ("سعر التندر", 8, false), ("سعر البيع", 8, false),
        ("rate", 3, false), ("price", 3, false), ("السعر الاسترشادي", 2, true), ("السعر", 3, false)
    };

    public TenderWorkbookAnalyzer(IWorkbookDataService workbooks) => _workbooks = workbooks;

    /// <summary>
    /// Throws NotSupportedException for other extensions and InvalidDataException when reading
    /// fails. Otherwise it returns one preview row per accepted data row, numbered from 1 across
    /// all sheets.
    /// </summary>
    public async Task<TenderStudyAnalysis> AnalyzeAsync(string sourceFile, CancellationToken cancellationToken = default)
    {
        // Lowercasing makes the check case-insensitive, so "BOQ.XLSX" is accepted.
        string extension = Path.GetExtension(sourceFile).ToLowerInvariant();
        if (extension is not (".xlsx" or ".xlsm" or ".xls"))
            throw new NotSupportedException("Previous Tender Breakdown import accepts XLSX, XLSM, or XLS only. OCR is forbidden for this workflow.");

        // The row cap and 256 are passed through; the legacy path applies the same 256-column
        // limit itself.
        WorkbookData workbook = extension == ".xls"
            ? await ReadLegacyAsync(sourceFile, cancellationToken)
            : await _workbooks.ReadAsync(sourceFile, null, MaximumRows, 256, cancellationToken);
        if (!workbook.Succeeded) throw new InvalidDataException(workbook.FailureReason ?? "Tender workbook reading failed.");
        string hash = await HashFileAsync(sourceFile, cancellationToken);
        // The study date is the file's last-write time, which is why rows record "Workbook Last
        // Modified" as their date source.
        DateTimeOffset studyDate = new DateTimeOffset(File.GetLastWriteTime(sourceFile));
        var candidateRows = new List<CostImportPreviewRow>();
        int lowConfidenceCount = 0, mappedRows = 0, sheetsWithStructure = 0;

        // Hidden sheets and sheets with a single row are skipped, because a header needs at least
        // one data row below it.
        foreach (WorkbookSheetData sheet in workbook.Sheets.Where(sheet => sheet.IsVisible && sheet.Rows.Count > 1))
        {
            cancellationToken.ThrowIfCancellationRequested();
            Structure[] structures = DetectStructures(sheet).ToArray();
            if (structures.Length == 0) continue;
            sheetsWithStructure++;
            foreach (Structure map in structures)
            {
                // A header's block ends at the next header row on the same sheet, so two tables
                // stacked on one sheet do not read each other's rows.
                int nextHeader = structures.Where(candidate => candidate.HeaderRow > map.HeaderRow).Select(candidate => candidate.HeaderRow).DefaultIfEmpty(int.MaxValue).Min();
                int emptyRun = 0;
                foreach (WorkbookRow row in sheet.Rows.Where(row => row.RowIndex > map.HeaderRow && row.RowIndex < nextHeader))
                {
                    WorkbookCell? descriptionCell = Cell(row, map.Description);
                    WorkbookCell? unitCell = Cell(row, map.Unit);
                    WorkbookCell? rateCell = Cell(row, map.Rate);
                    // A missing cell becomes an empty string, so the checks below see "" instead
                    // of null.
                    string description = descriptionCell?.Value.Trim() ?? string.Empty;
                    string rawUnit = unitCell?.Value.Trim() ?? string.Empty;
                    string modelUnit = CostTechnicalNormalizer.NormalizeUnit(rawUnit);
                    decimal? parsedRate = PriceListNumericParser.Parse(rateCell?.Value).Value;
                    // Rows with neither description nor rate count as empty. Text-only rows such
                    // as section titles reset the run, so only 41 empty rows in a row end the
                    // block early.
                    if (description.Length == 0 && parsedRate is null)
                    {
                        if (++emptyRun > 40) break;
                        continue;
                    }
                    emptyRun = 0;
                    // A row is kept only with a parsed rate, a real-looking description and a unit
                    // that normalizes to one of the accepted codes.
                    if (parsedRate is null || !IsDescription(description) || !IsRecognizedUnit(modelUnit)) continue;
                    decimal? quantity = PriceListNumericParser.Parse(Cell(row, map.Quantity)?.Value).Value;
                    decimal? amount = PriceListNumericParser.Parse(Cell(row, map.Amount)?.Value).Value;
                    // Example: qty 10 × rate 5.5 = 55 against amount 55.5 gives 0.5/55.5 ≈ 0.009 ≤
                    // 0.015, so the row reconciles. A zero quantity never reconciles.
                    bool amountReconciles = quantity is not null && amount is not null && quantity.Value != 0m && RelativeDifference(quantity.Value * parsedRate.Value, amount.Value) <= 0.015m;
                    // Example: header 88 + 20 + 8 (rate within 2 columns of unit) + 15
                    // (reconciles) + 5 (rate cell holds a formula) = 136. That is stored clamped
                    // to 1. A generic far rate header (52) with no extras gives 72, which is
                    // Medium.
                    decimal confidence = map.HeaderConfidence + 20m + (Math.Abs(map.Rate - map.Unit) <= 2 ? 8m : 0m) + (amountReconciles ? 15m : 0m) + (rateCell?.Formula is null ? 0m : 5m);
                    if (map.AmbiguousRate) confidence -= 25m;
                    if (map.IsReferenceRate) confidence -= 18m;
                    // High needs 78 or more, Medium 62 or more. Medium and Low rows are both
                    // counted for review.
                    var status = confidence >= 78m ? DocumentExtractionConfidence.High : confidence >= 62m ? DocumentExtractionConfidence.Medium : DocumentExtractionConfidence.Low;
                    if (status != DocumentExtractionConfidence.High) lowConfidenceCount++;
                    var identity = new MepStructuredEntityExtractor().Parse(description, modelUnit);
                    // The sheet name wins over the description-based discipline; see
                    // InferDiscipline.
                    MepDiscipline discipline = InferDiscipline(sheet.Name, identity);
                    // If there is no rate cell reference, the location is rebuilt from the rate
                    // column letter and the row index.
                    string location = sheet.Name + "!" + (rateCell?.Reference ?? OpenXmlWorkbookProbeService.ColumnName(map.Rate) + row.RowIndex);
                    // Keys are case-insensitive. Entries prefixed "__" are provenance metadata and
                    // are listed separately from the core columns below.
                    var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["Description"] = description,
                        ["Unit"] = rawUnit,
                        ["Rate"] = parsedRate.Value.ToString(CultureInfo.InvariantCulture),
                        ["Currency"] = string.Empty,
                        ["Discipline"] = discipline.ToString(),
                        ["System"] = identity.System,
                        ["Material"] = identity.Material,
                        ["Size"] = identity.NormalizedSize,
                        ["Capacity"] = identity.CapacityValue is null ? string.Empty : $"{identity.CapacityValue:0.###} {identity.CapacityUnit}",
                        ["Rating"] = identity.Rating,
                        ["Quantity"] = quantity?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                        ["Amount"] = amount?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                        ["__RawSourceText"] = string.Join(" | ", row.Cells.OrderBy(cell => cell.Key).Select(cell => cell.Value.Value)),
                        ["__OriginalRateText"] = rateCell?.Value ?? string.Empty,
                        ["__SourceSheet"] = sheet.Name,
                        ["__DescriptionCell"] = descriptionCell?.Reference ?? string.Empty,
                        ["__UnitCell"] = unitCell?.Reference ?? string.Empty,
                        ["__RateCell"] = rateCell?.Reference ?? string.Empty,
                        ["__OriginalFormula"] = rateCell?.Formula ?? string.Empty,
                        ["__WorkbookHash"] = hash,
                        ["__StudyDateSource"] = "Workbook Last Modified",
                        ["__ExtractionConfidence"] = Math.Clamp(confidence / 100m, 0m, 1m).ToString("0.####", CultureInfo.InvariantCulture),
                        ["__ExtractionStatus"] = status.ToString(),
                        ["__SourceLocation"] = location
                    };
                    // The pre-increment numbers rows from 1, continuing across blocks and sheets.
                    candidateRows.Add(new CostImportPreviewRow(++mappedRows, values));
                }
            }
        }

        string[] coreColumns = { "Description", "Unit", "Rate", "Currency", "Discipline", "System", "Material", "Size", "Capacity", "Rating", "Quantity", "Amount" };
        string[] metadataColumns = { "__RawSourceText", "__OriginalRateText", "__SourceSheet", "__DescriptionCell", "__UnitCell", "__RateCell", "__OriginalFormula", "__WorkbookHash", "__StudyDateSource", "__ExtractionConfidence", "__ExtractionStatus", "__SourceLocation" };
        // Core fields map to the columns of the same name. Every other target field is paired with
        // an empty source, so it is not filled from the tender.
        CostColumnMapping[] mappings = coreColumns.Select(field => new CostColumnMapping(field, field))
            .Concat(new[] { "NetRate", "Date", "Brand", "Model", "ProductCode", "Supplier", "Project", "Specification", "Notes", "Voltage", "Power", "MaterialComponent", "LaborComponent", "EquipmentComponent", "SubcontractComponent", "TestingComponent", "OtherComponent" }.Select(field => new CostColumnMapping(field, ""))).ToArray();
        var notes = new List<string> { "Structured Excel parsing only. OCR provider calls: 0.", "Only the detected BOQ Final Unit Rate column is mapped; quantity, amount, and breakdown components are never substituted for it." };
        if (candidateRows.Count == 0) notes.Add("No trustworthy Description + Unit + Final Unit Rate structure was detected.");
        // Counts Medium and Low rows alike, formatted with thousands separators.
        if (lowConfidenceCount > 0) notes.Add($"{lowConfidenceCount:N0} rate(s) require review because the Final Rate evidence or currency was not fully explicit.");
        var preview = new CostImportPreview(sourceFile, CostSourceType.TenderStudy, $"Tender Study • {sheetsWithStructure} pricing sheet(s)", coreColumns.Concat(metadataColumns).ToArray(), candidateRows, mappings, notes);
        return new TenderStudyAnalysis(preview, SuggestProjectName(sourceFile), studyDate, "Workbook Last Modified", hash, sheetsWithStructure, candidateRows.Count, lowConfidenceCount);
    }

    /// <summary>
    /// Every row is tested as a possible header. A row qualifies only if it has a description, a
    /// unit and at least one rate alias, and it yields one Structure scored from column layout.
    /// </summary>
    private static IEnumerable<Structure> DetectStructures(WorkbookSheetData sheet)
    {
        var headers = new List<Structure>();
        foreach (WorkbookRow row in sheet.Rows.OrderBy(row => row.RowIndex))
        {
            int description = FindColumn(row, DescriptionAliases);
            int unit = FindColumn(row, UnitAliases);
            (int Column, int Weight, bool IsReference)[] rates = FindColumns(row, RateAliases).ToArray();
            if (description == 0 || unit == 0 || rates.Length == 0) continue;
            int quantity = FindColumn(row, QuantityAliases);
            int amount = FindColumn(row, AmountAliases);
            // The rate column chosen is the one with the highest weight. Distance to the unit
            // column only breaks weight ties, so "final unit rate" further away beats a generic
            // "rate" right beside unit.
            var bestRate = rates.OrderByDescending(candidate => candidate.Weight).ThenBy(candidate => Math.Abs(candidate.Column - unit)).First();
            // Nearby means the rate is within 3 columns of unit and the unit within 4 of
            // description. For example description in C, unit in E and rate in G counts as nearby.
            bool nearby = Math.Abs(bestRate.Column - unit) <= 3 && Math.Abs(unit - description) <= 4;
            bool explicitRate = bestRate.Weight >= 4;
            // Example: 35 + 20 (nearby) + 25 (explicit) + 8 (quantity and amount present) = 88.
            // The lowest is 35 + 5 + 12 = 52.
            decimal confidence = 35m + (nearby ? 20m : 5m) + (explicitRate ? 25m : 12m) + (quantity > 0 && amount > 0 ? 8m : 0m);
            // The rate is ambiguous when another candidate in the same row has the same top
            // weight, such as two "unit rate" columns. Each row's score then drops by 25.
            headers.Add(new Structure(row.RowIndex, description, unit, bestRate.Column, quantity, amount, confidence, rates.Length > 1 && rates.Count(candidate => candidate.Weight == bestRate.Weight) > 1, bestRate.IsReference));
        }
        // Keeps the highest-confidence structure for each header row.
        return headers.GroupBy(map => map.HeaderRow).Select(group => group.OrderByDescending(map => map.HeaderConfidence).First());
    }

    // Aliases are tried in order, so an "Item" number column is the description only when no
    // description header exists.
    private static int FindColumn(WorkbookRow row, IReadOnlyList<string> aliases) =>
        aliases.Select(alias => row.Cells.Values.FirstOrDefault(cell => Header(cell.Value) == Header(alias))?.ColumnIndex ?? 0).FirstOrDefault(column => column > 0);
    /// <summary>
    /// Yields at most one candidate per cell: the first alias in list order that matches the cell's
    /// header text.
    /// </summary>
    private static IEnumerable<(int Column, int Weight, bool IsReference)> FindColumns(WorkbookRow row, IReadOnlyList<(string Term, int Weight, bool IsReference)> aliases)
    {
        foreach (WorkbookCell cell in row.Cells.Values)
            foreach (var alias in aliases)
                if (Header(cell.Value) == Header(alias.Term)) { yield return (cell.ColumnIndex, alias.Weight, alias.IsReference); break; }
    }
    /// <summary>
    /// Both the cell text and the alias go through this, and line breaks become spaces, so a header
    /// wrapped over two lines still matches.
    /// </summary>
    private static string Header(string value) => MepDescriptionNormalizer.Normalize(value).Replace('\n', ' ').Trim();
    /// <summary>
    /// Column 0 means "not found", so optional columns such as quantity yield null instead of a
    /// lookup.
    /// </summary>
    private static WorkbookCell? Cell(WorkbookRow row, int column) => column > 0 && row.Cells.TryGetValue(column, out WorkbookCell? cell) ? cell : null;
    /// <summary>
    /// Needs 4+ characters and a letter, and rejects rows whose normalized text starts with a total
    /// or cost-summary word. For example "Total Floor 1" is dropped.
    /// </summary>
    private static bool IsDescription(string value) => value.Length >= 4 && value.Any(char.IsLetter) &&
        !new[] { "total", "subtotal", "summary", "material cost", "labour cost", "equipment cost", "اجمالي", "الإجمالي", "تكلفة" }.Any(term => Header(value).StartsWith(Header(term), StringComparison.Ordinal));
    /// <summary>
    /// Compares against codes produced by CostTechnicalNormalizer.NormalizeUnit, exactly and
    /// case-sensitively.
    /// </summary>
    private static bool IsRecognizedUnit(string value) => value is "ea" or "m²" or "m³" or "kg" or "LS" or "m" or "t" or "set" or "roll" or "coil" or "box" or "pack";
    private static decimal RelativeDifference(decimal left, decimal right) => Math.Abs(left - right) / Math.Max(Math.Abs(right), 1m);
    /// <summary>
    /// Electrical is checked first, so a sheet named "Elec &amp; Mech" is classed as Electrical.
    /// </summary>
    private static MepDiscipline InferDiscipline(string sheet, MepCostIdentity identity)
    {
        if (sheet.Contains("elec", StringComparison.OrdinalIgnoreCase) || sheet.Contains("كهرب", StringComparison.Ordinal)) return MepDiscipline.Electrical;
        if (sheet.Contains("mech", StringComparison.OrdinalIgnoreCase) || sheet.Contains("ميكا", StringComparison.Ordinal)) return MepDiscipline.Mechanical;
        return identity.Discipline;
    }

    /// <summary>
    /// Example: "Tender Breakdown - Tower A" becomes "   - Tower A", then the whitespace collapses
    /// to " - Tower A" and trimming gives "Tower A".
    /// </summary>
    private static string SuggestProjectName(string path)
    {
        string stem = Path.GetFileNameWithoutExtension(path);
        foreach (string term in new[] { "Tender", "Breakdown", "Cost Analysis", "Price Analysis", "Mechanical", "Electrical", "تسعير", "تحليل اسعار", "تحليل أسعار" })
            stem = stem.Replace(term, " ", StringComparison.OrdinalIgnoreCase);
        return System.Text.RegularExpressions.Regex.Replace(stem, @"\s+", " ").Trim(' ', '-', '_');
    }

    /// <summary>
    /// Shared read/write/delete access lets the file be hashed while another program has it open.
    /// The result is uppercase hex from Convert.ToHexString.
    /// </summary>
    private static async Task<string> HashFileAsync(string path, CancellationToken token)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 128 * 1024, true);
        byte[] hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream, token);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// ExcelDataReader reads synchronously, so the work runs on the thread pool. Each result set
    /// becomes one sheet, and every sheet is marked visible.
    /// </summary>
    private static Task<WorkbookData> ReadLegacyAsync(string path, CancellationToken token) => Task.Run(() =>
    {
        // Legacy .xls files need the code-page encodings, which .NET Core does not register by
        // default.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        var sheets = new List<WorkbookSheetData>();
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var reader = ExcelDataReader.ExcelReaderFactory.CreateBinaryReader(stream);
        do
        {
            var rows = new List<WorkbookRow>();
            int index = 0;
            // The index counts every row read, including blank ones, so row numbers and cell
            // references stay positional, starting at 1.
            while (reader.Read() && index++ < MaximumRows)
            {
                token.ThrowIfCancellationRequested();
                var cells = new Dictionary<int, WorkbookCell>();
                for (int column = 0; column < Math.Min(256, reader.FieldCount); column++)
                {
                    string text = reader.GetValue(column)?.ToString() ?? string.Empty;
                    // Columns are stored 1-based to match FindColumn's use of 0 as "missing", and
                    // only non-empty cells are kept.
                    if (text.Length > 0) cells[column + 1] = new WorkbookCell(column + 1, OpenXmlWorkbookProbeService.ColumnName(column + 1) + index, text, null, 0);
                }
                if (cells.Count > 0) rows.Add(new WorkbookRow(index, cells));
            }
            // Sheets with no non-empty rows are left out.
            if (rows.Count > 0) sheets.Add(new WorkbookSheetData(reader.Name, true, rows, string.Empty));
        } while (reader.NextResult());
        return new WorkbookData(path, sheets);
    }, token);

    /// <summary>
    /// Column fields are 1-based indexes. Quantity and Amount are 0 when the header row lacks them.
    /// </summary>
    private sealed record Structure(int HeaderRow, int Description, int Unit, int Rate, int Quantity, int Amount, decimal HeaderConfidence, bool AmbiguousRate, bool IsReferenceRate);
}
