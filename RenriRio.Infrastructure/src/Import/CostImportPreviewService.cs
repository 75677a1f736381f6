/*
 * Builds a previewable cost table from a price source file by picking a reader by file extension,
 * finding the header row of each sheet or table, and mapping its columns to canonical cost fields.
 * Each reader scores candidate rows against the alias table, turns the best one into unique column
 * names, and passes rows through Create, which proposes mappings and warnings. When a source
 * yields several tables, MergeNativePreviews rewrites their rows onto the canonical field names.
 * PDFs and images go to the optional document intelligence service instead. Every result then
 * passes through AttachSourceProvenanceAsync, which adds hash, location and raw-text keys prefixed
 * "__" next to the field values, then hands the preview to the commercial classifier.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using Microsoft.VisualBasic.FileIO;
using System.Text.Json;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Domain;
using RenriRio.Core.Classification;
using RenriRio.Core.Intelligence;

namespace RenriRio.Infrastructure.Import;

public sealed class CostImportPreviewService : ICostImportPreviewService
{
    /// <summary>
    /// Reads .xlsx/.xlsm files into rows keyed by column index, with each cell's reference and
    /// formula.
    /// </summary>
    private readonly IWorkbookDataService _workbooks;
    /// <summary>
    /// Optional OCR/layout provider; when it is null, PDF and image extensions fall through to the
    /// unsupported-format branch, and the OCR helpers return fallbacks.
    /// </summary>
    private readonly IPriceListDocumentIntelligenceService? _documents;
    /// <summary>
    /// Row cap applied by every reader, and the threshold behind the truncation warning in Create.
    /// </summary>
    private const int MaximumRows = 200_000;
    /// <summary>
    /// Canonical field name mapped to its header aliases in English and Arabic. BestColumn tries
    /// the aliases in array order, so earlier aliases win, and HeaderScore checks every key, so an
    /// alias listed under two keys (such as "class") scores for both.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> Synonyms = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
    {
        ["Description"] = ["description", "item description", "boq description", "material description", "بيان البند", "وصف البند", "الوصف", "البيان", "item"],
        ["Unit"] = ["unit", "uom", "unit of measure", "الوحدة", "وحدة القياس"],
        ["Rate"] = ["rate", "unit rate", "price", "unit price", "gross price", "u/p egp", "u/p", "sale price", "سعر الوحدة", "السعر"],
        ["NetRate"] = ["net rate", "net price", "discounted price", "السعر الصافي"],
        ["Currency"] = ["currency", "curr", "العملة"],
        ["Date"] = ["date", "price date", "issue date", "التاريخ", "تاريخ السعر"],
        ["Quantity"] = ["quantity", "qty", "الكمية"],
        ["Amount"] = ["amount", "total", "value", "الإجمالي", "القيمة"],
        ["Material"] = ["material", "type", "الخامة", "المادة"],
        ["Size"] = ["size", "diameter", "dimension", "dn", "المقاس", "القطر"],
        ["Capacity"] = ["capacity", "duty", "flow", "السعة", "التصرف"],
        ["Rating"] = ["rating", "class", "pressure rating", "التصنيف", "ضغط التشغيل"],
        ["Voltage"] = ["voltage", "volt", "الجهد"],
        ["Power"] = ["power", "kw", "القدرة"],
        ["Brand"] = ["brand", "make", "trade mark", "الماركة", "العلامة التجارية"],
        ["Manufacturer"] = ["manufacturer", "maker", "المصنع", "الصانع"],
        ["Model"] = ["model", "موديل"],
        ["ProductCode"] = ["product code", "item code", "sku", "code", "part #", "part number", "part no", "الكود"],
        ["Supplier"] = ["supplier", "vendor", "المورد"],
        ["SupplierCode"] = ["supplier code", "vendor code", "كود المورد"],
        ["Project"] = ["project", "project name", "المشروع"],
        ["Discipline"] = ["discipline", "trade", "التخصص"],
        ["System"] = ["system", "النظام"],
        ["ProductFamily"] = ["product family", "technical family", "family", "عائلة المنتج", "العائلة الفنية"],
        ["SubFamily"] = ["sub family", "subfamily", "العائلة الفرعية"],
        ["ItemRole"] = ["item role", "role", "دور البند"],
        ["Pn"] = ["pn", "pressure nominal", "الضغط الاسمي"],
        ["Sdr"] = ["sdr"],
        ["Class"] = ["class", "technical class", "الفئة الفنية"],
        ["Schedule"] = ["schedule", "sch", "الجدول"],
        ["Current"] = ["current", "ampere", "amps", "التيار"],
        ["BreakingCapacity"] = ["breaking capacity", "ka", "قدرة القطع"],
        ["IpRating"] = ["ip rating", "ip", "درجة الحماية"],
        ["VatStatus"] = ["vat status", "tax status", "حالة الضريبة"],
        ["VatPercentage"] = ["vat", "vat %", "tax %", "نسبة الضريبة"],
        ["Validity"] = ["validity", "valid until", "expiry", "الصلاحية", "صالح حتى"],
        ["Year"] = ["year", "السنة"],
        ["Specification"] = ["specification", "spec", "المواصفة"],
        ["Notes"] = ["notes", "remarks", "ملاحظات"],
        ["MaterialComponent"] = ["material cost", "materials", "تكلفة المواد"],
        ["LaborComponent"] = ["labor cost", "labour cost", "تكلفة العمالة"],
        ["EquipmentComponent"] = ["equipment cost", "plant cost", "تكلفة المعدات"],
        ["SubcontractComponent"] = ["subcontract cost", "تكلفة مقاول الباطن"],
        ["TestingComponent"] = ["testing cost", "commissioning cost", "تكلفة الاختبارات"],
        ["OtherComponent"] = ["other cost", "misc cost", "تكاليف أخرى"]
    };

    public CostImportPreviewService(IWorkbookDataService workbooks, IPriceListDocumentIntelligenceService? documents = null)
    {
        _workbooks = workbooks;
        _documents = documents;
    }

    /// <summary>
    /// Entry point: validates the path, checks the size limit while holding the file open,
    /// dispatches by extension, then attaches provenance. The extension decides the reader, so a
    /// renamed file is parsed by the wrong reader and fails there.
    /// </summary>
    public async Task<CostImportPreview> BuildPreviewAsync(string sourceFile, CostSourceType sourceType, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceFile);
        cancellationToken.ThrowIfCancellationRequested();
        // This stream stays open until the method returns and only allows other readers, so the
        // file cannot be rewritten between parsing and hashing; each reader reopens the path
        // separately for reading.
        await using var sourceLease = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.Asynchronous);
        // The 256 MB limit is checked before the source-type check, so an oversized tender file
        // reports size, not workflow.
        if (sourceLease.Length > 256 * 1024 * 1024) throw new InvalidDataException("Source exceeds the 256 MB import limit.");
        if (sourceType == CostSourceType.PreviousTenderDocument) throw new InvalidOperationException("Previous Tender Breakdown is an independent structured-Excel workflow. Use ITenderWorkbookAnalyzer; OCR and generic CSV/table mapping are forbidden for this source type.");
        var extension = Path.GetExtension(sourceFile).ToLowerInvariant();
        // The image/PDF arm has a guard, so without a document service those extensions reach the
        // default arm and throw NotSupportedException.
        var result = extension switch
        {
            ".xlsx" or ".xlsm" => await FromWorkbookAsync(sourceFile, sourceType, cancellationToken),
            ".csv" => await FromDelimitedAsync(sourceFile, sourceType, ',', cancellationToken),
            ".tsv" => await FromDelimitedAsync(sourceFile, sourceType, '\t', cancellationToken),
            ".xls" => await FromLegacyXlsAsync(sourceFile, sourceType, cancellationToken),
            ".pdf" or ".png" or ".jpg" or ".jpeg" or ".tif" or ".tiff" or ".bmp" or ".webp" when _documents is not null => (await _documents.AnalyzeAsync(sourceFile, sourceType, DocumentIngestionPurpose.PriceImport, null, cancellationToken)).Preview,
            ".docx" or ".txt" => await FromWordOrTextAsync(sourceFile, sourceType, cancellationToken),
            _ => throw new NotSupportedException("Unsupported cost source format: " + extension + ". Use XLSX, XLS, CSV, or TSV.")
        };
        // Provenance is attached here for every format, including OCR results, so rows always
        // carry a workbook hash and source location.
        return await AttachSourceProvenanceAsync(result, cancellationToken);

    }

    /// <summary>
    /// These members reach features of the concrete document service only; with any other or no
    /// provider they return a 55-second default, empty metrics, a full preview, no session, or
    /// throw.
    /// </summary>
    internal int OcrPageTimeoutSeconds => _documents is PriceListDocumentIntelligenceService service ? service.OcrPageTimeoutSeconds : 55;
    internal IReadOnlyDictionary<string, double> OcrMetrics => _documents is PriceListDocumentIntelligenceService service ? service.OcrMetrics : new Dictionary<string, double>();
    /// <summary>
    /// With the concrete service, the basic OCR pass is used and provenance is attached here;
    /// otherwise it falls back to the normal pipeline, which attaches provenance itself.
    /// </summary>
    internal async Task<CostImportPreview> BuildBasicImagePreviewAsync(string file, CancellationToken token) => _documents is PriceListDocumentIntelligenceService service ? await AttachSourceProvenanceAsync((await service.AnalyzeBasicAsync(file, CostSourceType.AiExtraction, token)).Preview, token) : await BuildPreviewAsync(file, CostSourceType.AiExtraction, token);
    public IDisposable? BeginOcrSession() => _documents is PriceListDocumentIntelligenceService service ? service.BeginOcrSession() : null;
    internal Task<DocumentPageLayout> ReadOcrPageAsync(string file, string hash, int page, CancellationToken token) => _documents is PriceListDocumentIntelligenceService service ? service.ReadOcrPageAsync(file, hash, page, token) : throw new NotSupportedException("Local OCR provider is not configured.");


    /// <summary>
    /// Builds one candidate preview per sheet with at least two rows, keeps only sheets mapping
    /// both Description and Rate when any exist, and merges when more than one remains.
    /// </summary>
    private async Task<CostImportPreview> FromWorkbookAsync(string path, CostSourceType type, CancellationToken token)
    {
        // Reads with the row cap and a 128 limit whose meaning belongs to the workbook service;
        // failure surfaces as InvalidDataException with the service's reason.
        var workbook = await _workbooks.ReadAsync(path, null, MaximumRows, 128, token);
        if (!workbook.Succeeded) throw new InvalidDataException(workbook.FailureReason ?? "Workbook reading failed.");
        var candidates = new List<CostImportPreview>();
        foreach (var sheet in workbook.Sheets.Where(sheet => sheet.Rows.Count > 1))
        {
            token.ThrowIfCancellationRequested();
            var (header, score) = DetectHeader(sheet.Rows);
            // A score of 2 needs either a Description or Rate header (5 points each) or at least
            // two minor fields, so a sheet with only a "Unit" header (1 point) is skipped.
            if (score < 2) continue;
            var columns = BuildColumnNames(header);
            // Only rows below the detected header are kept; rows above it, such as titles or
            // letterheads, are dropped.
            var rows = sheet.Rows.Where(row => row.RowIndex > header.RowIndex).Select(row =>
            {
                var values = ToPreviewRow(row.RowIndex, row.Cells.ToDictionary(c => c.Key, c => c.Value.Value), columns);
                var enriched = new Dictionary<string, string>(values.Values, StringComparer.OrdinalIgnoreCase);
                // Keeps Excel cell references for the three key fields so later steps can point
                // back to the exact source cell. Rate also keeps its formula and the raw cell
                // text.
                foreach (var (field, cellKey) in new[] { ("Description", "__DescriptionCell"), ("Unit", "__UnitCell"), ("Rate", "__RateCell") })
                {
                    var source = BestColumn(Synonyms[field], columns.Values.ToArray());
                    // The column name is converted back to its column index through a reverse
                    // lookup in columns. If no column was found, Key is 0 and TryGetValue only
                    // succeeds if the row has a cell keyed 0.
                    var columnIndex = columns.FirstOrDefault(c => c.Value == source).Key;
                    if (row.Cells.TryGetValue(columnIndex, out var cell))
                    {
                        enriched[cellKey] = cell.Reference;
                        if (field == "Rate") { enriched["__OriginalFormula"] = cell.Formula ?? ""; enriched["__OriginalRateText"] = cell.Value; }
                    }
                }
                return values with { Values = enriched };
            }).Where(row => row.Values.Values.Any(v => v.Length > 0)).ToArray();
            candidates.Add(Create(path, type, sheet.Name, columns.Values.ToArray(), rows, score));
        }
        // Example: a workbook with "Prices" mapping Description and Rate and "Cover" mapping only
        // Description keeps just "Prices". If no sheet maps both, all candidates are kept and each
        // carries its own warnings.
        var native = candidates.Where(p => p.SuggestedMappings.Any(m => m.Field == "Description" && m.SourceColumn.Length > 0) && p.SuggestedMappings.Any(m => m.Field == "Rate" && m.SourceColumn.Length > 0)).ToList();
        if (native.Count > 0) candidates = native;
        if (candidates.Count == 0) throw new InvalidDataException("No structured table was detected in the workbook.");
        // A single candidate keeps its original column names; only multiple candidates are
        // rewritten onto canonical field names by MergeNativePreviews.
        return candidates.Count == 1 ? candidates[0] : MergeNativePreviews(path, type, candidates);
    }

    /// <summary>
    /// Reads CSV or TSV with quoted fields, trims each value, and uses the best-scoring row among
    /// the first 40 as the header. It has no minimum score; low scores only produce a warning in
    /// Create.
    /// </summary>
    private static async Task<CostImportPreview> FromDelimitedAsync(string path, CostSourceType type, char separator, CancellationToken token)
    {
        // With detectEncoding set, a byte-order mark overrides UTF-8.
        using var reader = new TextFieldParser(path, Encoding.UTF8, detectEncoding: true) { TextFieldType = FieldType.Delimited };
        reader.SetDelimiters(separator.ToString());
        reader.HasFieldsEnclosedInQuotes = true;
        reader.TrimWhiteSpace = false;
        var lines = new List<(int Row, string[] Cells)>();
        while (!reader.EndOfData && lines.Count < MaximumRows)
        {
            token.ThrowIfCancellationRequested();
            // LineNumber is read before ReadFields, so a quoted field spanning several lines is
            // recorded at the line where its record starts.
            var rowNumber = checked((int)reader.LineNumber);
            var fields = reader.ReadFields();
            // Blank or whitespace-only records are skipped and do not count toward MaximumRows.
            if (fields is null || fields.All(string.IsNullOrWhiteSpace)) continue;
            if (fields.Length > 2_000) throw new InvalidDataException("The source has too many columns.");
            lines.Add((rowNumber, fields));
        }
        // The parser is synchronous; this await only keeps the async signature.
        await Task.CompletedTask;
        if (lines.Count < 2) throw new InvalidDataException("The delimited file does not contain a usable table.");
        var headerIndex = DetectHeader(lines.Select(x => x.Cells).ToArray());
        var names = UniqueColumns(lines[headerIndex].Cells);
        // Cells missing from short rows become empty strings, and extra cells past the header
        // width are dropped because values are taken by header index.
        var rows = lines.Skip(headerIndex + 1).Select(x => new CostImportPreviewRow(x.Row, names.Select((name, index) => new { name, value = index < x.Cells.Length ? x.Cells[index].Trim() : string.Empty }).ToDictionary(a => a.name, a => a.value, StringComparer.OrdinalIgnoreCase))).Where(x => x.Values.Values.Any(v => v.Length > 0)).ToArray();
        return Create(path, type, "Delimited data", names, rows, HeaderScore(lines[headerIndex].Cells));
    }

    /// <summary>
    /// Handles .xls files that are really SpreadsheetML 2003 XML, and sends true binary files to
    /// FromBinaryXlsAsync. Sheets need a header score of at least 5, which means a Description or
    /// Rate header or five minor fields.
    /// </summary>
    private static async Task<CostImportPreview> FromLegacyXlsAsync(string path, CostSourceType type, CancellationToken token)
    {
        var stream = File.OpenRead(path);
        try
        {
            // Sniffs at most the first 256 bytes; an empty file yields an empty probe and goes to
            // the binary reader.
            var probe = new byte[Math.Min(256, (int)stream.Length)];
            await stream.ReadExactlyAsync(probe, token);
            stream.Position = 0;
            // Leading BOM and whitespace are removed so an XML declaration after them is still
            // recognised.
            var text = Encoding.UTF8.GetString(probe).TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
            if (!text.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase))
                return await FromBinaryXlsAsync(path, type, token);
            // The stream was rewound to 0, so the XML reader sees the whole file. DTDs are
            // refused, external resolution is off, and documents are capped at 64M characters.
            using var xml = System.Xml.XmlReader.Create(stream, new System.Xml.XmlReaderSettings { Async = true, DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 64L * 1024 * 1024 });
            var document = await XDocument.LoadAsync(xml, LoadOptions.None, token);
            XNamespace ns = "urn:schemas-microsoft-com:office:spreadsheet";
            var candidates = new List<CostImportPreview>();
            foreach (var ws in document.Descendants(ns + "Worksheet"))
            {
                var table = ws.Element(ns + "Table"); if (table is null) continue;
                var rows = new List<(int Row, string[] Cells)>(); var excelRow = 0;
                foreach (var row in table.Elements(ns + "Row").Take(MaximumRows))
                {
                    token.ThrowIfCancellationRequested();
                    // SpreadsheetML omits empty rows and marks the next one with ss:Index;
                    // otherwise the row follows the previous one. Example: rows without Index,
                    // then one with Index 7 → 1, 2, 7.
                    excelRow = (int?)row.Attribute(ns + "Index") ?? excelRow + 1;
                    var cells = new List<string>();
                    foreach (var cell in row.Elements(ns + "Cell"))
                    {
                        // Cells can also skip columns with ss:Index (1-based). Example: "A" at 1
                        // then "D" with Index 4 → padded to ["A","","","D"], keeping values under
                        // the right headers.
                        var index = (int?)cell.Attribute(ns + "Index") ?? cells.Count + 1;
                        if (index > 2_000 || index < 1) throw new InvalidDataException("Invalid SpreadsheetML column index.");
                        while (cells.Count < index - 1) cells.Add("");
                        cells.Add((cell.Element(ns + "Data")?.Value) ?? "");
                    }
                    rows.Add((excelRow, cells.ToArray()));
                }
                // Empty rows are not filtered here; rows without a Description are dropped later
                // in MergeNativePreviews.
                if (rows.Count < 2) continue;
                var header = DetectHeader(rows.Select(r => r.Cells).ToArray());
                var score = HeaderScore(rows[header].Cells);
                if (score < 5) continue;
                var names = UniqueColumns(rows[header].Cells);
                var imported = rows.Skip(header + 1).Select(row => new CostImportPreviewRow(row.Row, names.Select((name, index) => new { name, value = index < row.Cells.Length ? row.Cells[index] : "" }).ToDictionary(v => v.name, v => v.value, StringComparer.OrdinalIgnoreCase))).ToArray();
                candidates.Add(Create(path, type, (string?)ws.Attribute(ns + "Name") ?? "Legacy XLS XML", names, imported, score));
            }
            if (candidates.Count == 0) throw new InvalidDataException("No SpreadsheetML cost tables were found.");
            // The merge runs even for a single sheet, so this path always returns canonical field
            // columns.
            return MergeNativePreviews(path, type, candidates);
        }
        finally { if (stream is not null) await stream.DisposeAsync(); }
    }

    /// <summary>
    /// Runs the synchronous ExcelDataReader on the thread pool, reading each worksheet in turn
    /// through NextResult. Worksheets follow the same header rules as the SpreadsheetML path.
    /// </summary>
    private static Task<CostImportPreview> FromBinaryXlsAsync(string path, CostSourceType type, CancellationToken token) => Task.Run(() =>
    {
        // Registers legacy code pages so the Windows-1252 fallback encoding below can be created.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        using var reader = ExcelDataReader.ExcelReaderFactory.CreateBinaryReader(stream, new ExcelDataReader.ExcelReaderConfiguration { LeaveOpen = false, FallbackEncoding = Encoding.GetEncoding(1252) });
        var candidates = new List<CostImportPreview>();
        do
        {
            token.ThrowIfCancellationRequested();
            var raw = new List<(int Row, string[] Cells)>();
            // rowNumber counts every row read, including blank ones that are skipped, so SourceRow
            // matches the row's position in the sheet.
            var rowNumber = 0;
            while (reader.Read() && raw.Count < MaximumRows)
            {
                token.ThrowIfCancellationRequested();
                rowNumber++;
                var values = new string[reader.FieldCount];
                // Values are converted with the invariant culture, so a numeric 1234.5 becomes
                // "1234.5" whatever the machine's locale.
                for (var i = 0; i < values.Length; i++) values[i] = Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture) ?? string.Empty;
                if (values.Any(v => v.Length > 0)) raw.Add((rowNumber, values));
            }
            // In a do-while, continue jumps to NextResult, so a sheet with fewer than two
            // non-blank rows is skipped rather than ending the loop.
            if (raw.Count < 2) continue;
            var headerIndex = DetectHeader(raw.Select(r => r.Cells).ToArray());
            var score = HeaderScore(raw[headerIndex].Cells);
            if (score < 5) continue;
            var names = UniqueColumns(raw[headerIndex].Cells);
            var rows = raw.Skip(headerIndex + 1).Select(row => new CostImportPreviewRow(row.Row, names.Select((name, index) => new { name, value = index < row.Cells.Length ? row.Cells[index] : string.Empty }).ToDictionary(v => v.name, v => v.value, StringComparer.OrdinalIgnoreCase))).ToArray();
            candidates.Add(Create(path, type, reader.Name, names, rows, score));
        } while (reader.NextResult());
        if (candidates.Count == 0) throw new InvalidDataException("No structured table was detected in the binary XLS workbook.");
        return MergeNativePreviews(path, type, candidates);
    }, token);

    /// <summary>
    /// Scores the first 40 rows and returns the highest-scoring one, taking the earliest row on
    /// ties. It returns the score too, so the caller does not compute it twice.
    /// </summary>
    private static (WorkbookRow Row, int Score) DetectHeader(IReadOnlyList<WorkbookRow> rows)
    {
        var scored = rows.Take(40).Select(row => (row, score: HeaderScore(row.Cells.Values.Select(x => x.Value).ToArray()))).ToArray();
        return scored.OrderByDescending(x => x.score).ThenBy(x => x.row.RowIndex).First();
    }

    /// <summary>
    /// Same rule for plain string rows, returning the row's position in the list instead of the row
    /// itself.
    /// </summary>
    private static int DetectHeader(IReadOnlyList<string[]> rows) => rows.Take(40).Select((row, i) => new { i, score = HeaderScore(row) }).OrderByDescending(x => x.score).ThenBy(x => x.i).First().i;

    /// <summary>
    /// Adds 5 for each of Description and Rate and 1 for each other field that has an exactly
    /// matching normalized cell. Example: ["Item","Unit","Rate","Qty"] gives Description 5 (alias
    /// "item"), Unit 1, Rate 5, Quantity 1, for a total of 12.
    /// </summary>
    private static int HeaderScore(IEnumerable<string> cells)
    {
        var normalized = cells.Select(KnowledgeMatcher.Normalize).Where(x => x.Length > 0).ToArray();
        return Synonyms.Sum(field => normalized.Any(c => field.Value.Any(s => c == KnowledgeMatcher.Normalize(s))) ? field.Key is "Description" or "Rate" ? 5 : 1 : 0);
    }

    /// <summary>
    /// Names workbook columns by index: blank headers become "Column {index}", and repeats get
    /// numbered suffixes. Example: "Rate","Rate","Rate" → "Rate","Rate (2)","Rate (3)".
    /// </summary>
    private static Dictionary<int, string> BuildColumnNames(WorkbookRow header)
    {
        var names = new Dictionary<int, string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var cell in header.Cells.OrderBy(x => x.Key))
        {
            var raw = string.IsNullOrWhiteSpace(cell.Value.Value) ? $"Column {cell.Key}" : cell.Value.Value.Trim();
            // Matching is case-insensitive, so "Rate" and "RATE" also collide and the second
            // becomes "RATE (2)".
            var name = raw; var n = 2; while (!seen.Add(name)) name = $"{raw} ({n++})";
            names[cell.Key] = name;
        }
        return names;
    }

    /// <summary>
    /// Same naming rule for array rows, using 1-based positions for blank headers, so the first
    /// blank cell becomes "Column 1".
    /// </summary>
    private static string[] UniqueColumns(IReadOnlyList<string> values)
    {
        var names = new string[values.Count]; var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < values.Count; i++)
        {
            var raw = string.IsNullOrWhiteSpace(values[i]) ? $"Column {i + 1}" : values[i].Trim(); var name = raw; var n = 2;
            while (!seen.Add(name)) name = $"{raw} ({n++})"; names[i] = name;
        }
        return names;
    }

    /// <summary>
    /// Produces one value per named column, using an empty string where the row has no cell at that
    /// index, and trims each value.
    /// </summary>
    private static CostImportPreviewRow ToPreviewRow(int sourceRow, IReadOnlyDictionary<int, string> cells, IReadOnlyDictionary<int, string> columns) => new(sourceRow, columns.ToDictionary(x => x.Value, x => cells.TryGetValue(x.Key, out var value) ? value.Trim() : string.Empty, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Wraps one table's columns and rows into a preview, proposing a source column for every
    /// canonical field and adding warnings for weak structure, missing key columns or truncation.
    /// </summary>
    private static CostImportPreview Create(string path, CostSourceType type, string sheet, IReadOnlyList<string> columns, IReadOnlyList<CostImportPreviewRow> rows, int score)
    {
        // An empty SourceColumn means no column matched. Example: columns ["item","unit","rate"] →
        // Description "item" (exact alias), Rate "rate", Currency "".
        var mappings = Synonyms.Select(field => new CostColumnMapping(field.Key, BestColumn(field.Value, columns))).ToArray();
        var warnings = new List<string>();
        // A score below 10 means Description and Rate were not both found; for example, a header
        // with only Description and Unit scores 6.
        if (score < 10) warnings.Add("Low-confidence table structure: verify the header and column mapping before import.");
        if (mappings.First(x => x.Field == "Description").SourceColumn.Length == 0) warnings.Add("Description column was not detected.");
        // The Rate warning is raised only when neither Rate nor NetRate is mapped, so a
        // net-price-only list passes.
        if (mappings.First(x => x.Field == "Rate").SourceColumn.Length == 0 && mappings.First(x => x.Field == "NetRate").SourceColumn.Length == 0) warnings.Add("Rate column was not detected.");
        // The readers stop collecting at MaximumRows lines, and the header and blank rows reduce
        // the count, so the check allows one row below the cap.
        if (rows.Count >= MaximumRows - 1) warnings.Add($"Import was limited to {MaximumRows:N0} rows from this file.");
        return new CostImportPreview(path, type, sheet, columns, rows, mappings, warnings);
    }

    // Exact headers are tried in alias order, so an "Item" number column is the description only
    // when no description header exists.
    private static string BestColumn(IEnumerable<string> aliases, IReadOnlyList<string> columns) =>
        aliases.Select(a => columns.FirstOrDefault(c => KnowledgeMatcher.Normalize(c) == KnowledgeMatcher.Normalize(a))).FirstOrDefault(c => c is not null) ??
        columns.FirstOrDefault(c => aliases.Any(a => (" " + KnowledgeMatcher.Normalize(c) + " ").Contains(" " + KnowledgeMatcher.Normalize(a) + " ", StringComparison.Ordinal))) ?? string.Empty;

    private static string[] ParseDelimited(string line, char separator)
    {
        var values = new List<string>(); var current = new StringBuilder(); var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var character = line[i];
            if (character == '"') { if (quoted && i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; } else quoted = !quoted; }
            else if (character == separator && !quoted) { values.Add(current.ToString()); current.Clear(); }
            else current.Append(character);
        }
        values.Add(current.ToString()); return values.ToArray();
    }

    /// <summary>
    /// Reads a .docx (paragraph text plus every table) or a plain text file (one delimited table if
    /// tabs or commas are found), then classifies the document. Specifications and "Other"
    /// documents return requirements instead of price rows.
    /// </summary>
    private async Task<CostImportPreview> FromWordOrTextAsync(string path, CostSourceType type, CancellationToken token)
    {
        string text;
        var previews = new List<CostImportPreview>();
        if (Path.GetExtension(path).Equals(".docx", StringComparison.OrdinalIgnoreCase))
        {
            using var zip = ZipFile.OpenRead(path);
            var entry = zip.GetEntry("word/document.xml") ?? throw new InvalidDataException("The Word document is missing its main content.");
            // The uncompressed entry size is checked before opening it, so a small archive that
            // expands past 64 MB is rejected without being read.
            if (entry.Length > 64L * 1024 * 1024) throw new InvalidDataException("The Word document content exceeds the safe limit.");
            await using var stream = entry.Open();
            using var reader = System.Xml.XmlReader.Create(stream, new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, Async = true, MaxCharactersInDocument = 64L * 1024 * 1024 });
            var document = await XDocument.LoadAsync(reader, LoadOptions.None, token);
            XNamespace ns = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
            // Descendants also reaches paragraphs inside table cells, so table text is part of the
            // classification text too.
            text = string.Join("\n", document.Descendants(ns + "p").Select(p => string.Concat(p.Descendants(ns + "t").Select(t => t.Value))));
            var tableIndex = 0;
            foreach (var table in document.Descendants(ns + "tbl"))
            {
                tableIndex++;
                token.ThrowIfCancellationRequested();
                // Each cell's paragraphs are joined with spaces, so multi-line cell text becomes
                // one value.
                var rows = table.Elements(ns + "tr").Select(row => row.Elements(ns + "tc").Select(cell => string.Join(" ", cell.Descendants(ns + "p").Select(p => string.Concat(p.Descendants(ns + "t").Select(t => t.Value))))).ToArray()).ToArray();
                if (rows.Length < 2) continue;
                var header = DetectHeader(rows);
                if (HeaderScore(rows[header]) < 2) continue;
                var names = UniqueColumns(rows[header]);
                // Source rows are 1-based table rows: with the header at index 0, the first data
                // row is row 2.
                var imported = rows.Skip(header + 1).Select((cells, i) => new CostImportPreviewRow(header + i + 2, names.Select((name, j) => new { name, value = j < cells.Length ? cells[j] : "" }).ToDictionary(pair => pair.name, pair => pair.value!, StringComparer.OrdinalIgnoreCase))).ToArray();
                previews.Add(Create(path, type, $"Word table {tableIndex}", names, imported, HeaderScore(rows[header])));
            }
        }
        else
        {
            text = await File.ReadAllTextAsync(path, token);
            if (text.Length > 16_000_000) throw new InvalidDataException("Text document exceeds the safe content limit.");
            // Any tab anywhere makes it TSV; otherwise a comma in the first line makes it CSV. A
            // file with neither yields no table, and a one-line file makes FromDelimitedAsync
            // throw.
            if (text.Contains('\t')) previews.Add(await FromDelimitedAsync(path, type, '\t', token));
            else if (text.Split('\n').FirstOrDefault()?.Contains(',') == true) previews.Add(await FromDelimitedAsync(path, type, ',', token));
        }
        // The classifier gets the total parsed row count along with the text, so having table rows
        // can affect the document type.
        var profile = CommercialPriceIntelligenceEngine.ClassifyDocument(path, type, text, previews.Sum(p => p.Rows.Count));
        // Requirement documents return no rows or mappings, only the profile and extracted
        // requirements, and the source type comes from the detected document type.
        if (profile.DocumentType is CommercialDocumentType.Specification or CommercialDocumentType.Other)
        {
            var hash = await SourceHashAsync(path, token);
            var requirements = CommercialPriceIntelligenceEngine.ExtractRequirements(path, hash, [new DocumentPageLayout(0, 0, 0, Array.Empty<DocumentWord>(), text, "Native document text", "")]);
            return new CostImportPreview(path, CommercialPriceIntelligenceEngine.SourceTypeFor(profile.DocumentType, type), "Technical Requirements", Array.Empty<string>(), Array.Empty<CostImportPreviewRow>(), Array.Empty<CostColumnMapping>(), ["Technical requirements are stored separately from cost evidence."], profile, requirements);
        }
        // Prose with no table is rejected rather than having prices read from it.
        if (previews.Count == 0) throw new InvalidDataException("No Description and Unit Price table was detected. The document needs manual review; no prices were inferred from prose.");
        return MergeNativePreviews(path, type, previews) with { DocumentProfile = profile };
    }
    /// <summary>
    /// Rewrites every candidate's rows onto the canonical field names using each candidate's own
    /// mappings, keeps "__" keys, and tags each row with its sheet and row. Rows with a blank
    /// Description, or one equal to "Description", are dropped.
    /// </summary>
    private static CostImportPreview MergeNativePreviews(string path, CostSourceType type, IReadOnlyList<CostImportPreview> previews)
    {
        var canonical = Synonyms.Keys.ToArray();
        var rows = new List<CostImportPreviewRow>();
        foreach (var preview in previews)
        {
            var map = preview.SuggestedMappings.Where(m => m.SourceColumn.Length > 0).ToDictionary(m => m.Field, m => m.SourceColumn);
            foreach (var row in preview.Rows)
            {
                // Fields a candidate did not map become empty strings, so every merged row has the
                // same keys.
                var values = canonical.ToDictionary(field => field, field => map.TryGetValue(field, out var source) ? row.Values.GetValueOrDefault(source, "") : "", StringComparer.OrdinalIgnoreCase);
                foreach (var extra in row.Values.Where(v => v.Key.StartsWith("__", StringComparison.Ordinal))) values[extra.Key] = extra.Value;
                values["__SourceSheet"] = preview.SheetName;
                values["__SourceLocation"] = $"{preview.SheetName}:{row.SourceRow}";
                // The "Description" text check removes repeated header rows, such as a header
                // printed again on each page of a long sheet.
                if (!string.IsNullOrWhiteSpace(values["Description"]) && !values["Description"].Equals("Description", StringComparison.OrdinalIgnoreCase)) rows.Add(row with { Values = values });
            }
        }
        // Sheet names are joined with "; ", mappings become identities because rows already use
        // canonical names, and repeated warnings from several sheets appear once.
        return new CostImportPreview(path, type, string.Join("; ", previews.Select(p => p.SheetName)), canonical, rows, canonical.Select(field => new CostColumnMapping(field, field)).ToArray(), previews.SelectMany(p => p.Warnings).Distinct().ToArray());
    }
    /// <summary>
    /// Returns the file's SHA-256 as uppercase hex, used both as the row hash and as the key for
    /// extracted requirements.
    /// </summary>
    private static async Task<string> SourceHashAsync(string path, CancellationToken token)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024, FileOptions.Asynchronous);
        var hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream, token);
        return Convert.ToHexString(hash);
    }
    /// <summary>
    /// Adds provenance keys to each row and then runs commercial enrichment. TryAdd keeps values
    /// set earlier by a reader, such as the workbook's original rate text, while archive-origin
    /// keys are overwritten.
    /// </summary>
    private static async Task<CostImportPreview> AttachSourceProvenanceAsync(CostImportPreview preview, CancellationToken token)
    {
        // The file is hashed once per preview, not once per row.
        var hash = await SourceHashAsync(preview.SourceFile, token);
        var mappings = preview.SuggestedMappings.Where(m => m.SourceColumn.Length > 0).ToDictionary(m => m.Field, m => m.SourceColumn, StringComparer.OrdinalIgnoreCase);
        var rows = preview.Rows.Select(row =>
        {
            var values = new Dictionary<string, string>(row.Values, StringComparer.OrdinalIgnoreCase);
            values.TryAdd("__WorkbookHash", hash);
            // This lookup runs again for every row, and any archive-origin file found in the
            // folder walk below overwrites its values.
            var archiveOrigin = CommercialSourceIntake.ReadOrigin(preview.SourceFile);
            if (archiveOrigin is not null) { values["__ArchiveOrigin"] = archiveOrigin.Archive; values["__ArchiveRelativePath"] = archiveOrigin.RelativePath; values["__OriginalFileName"] = archiveOrigin.FileName; }
            values.TryAdd("__OriginalFields", System.Text.Json.JsonSerializer.Serialize(row.Values.Where(v => !v.Key.StartsWith("__", StringComparison.Ordinal)).ToDictionary(v => v.Key, v => v.Value)));
            // The trailing separator makes the walk cover only folders inside CostSources.
            // Example: for CostSources/a/b/x.xlsx it checks b, then a, then stops at CostSources
            // itself, which lacks the separator.
            var baseRoot = Path.GetFullPath(Path.Combine(AppStorageOptions.CreateDefault().RootFolder, "CostSources")) + Path.DirectorySeparatorChar;
            for (var directory = Path.GetDirectoryName(Path.GetFullPath(preview.SourceFile)); directory is not null && directory.StartsWith(baseRoot, StringComparison.OrdinalIgnoreCase); directory = Path.GetDirectoryName(directory))
            {
                var origin = Path.Combine(directory, "archive-origin.txt");
                if (File.Exists(origin)) { values["__ArchiveOrigin"] = File.ReadAllText(origin); values["__ArchiveRelativePath"] = Path.GetRelativePath(directory, preview.SourceFile); break; }
            }
            values.TryAdd("__RawSourceText", string.Join(" | ", row.Values.Where(v => !v.Key.StartsWith("__", StringComparison.Ordinal)).Select(v => v.Key + ": " + v.Value)));
            // Raw rate text comes from the mapped Rate column; for merged previews that is the
            // canonical "Rate" key.
            values.TryAdd("__OriginalRateText", mappings.TryGetValue("Rate", out var rateColumn) ? row.Values.GetValueOrDefault(rateColumn, "") : "");
            values.TryAdd("__SourceSheet", preview.SheetName);
            values.TryAdd("__SourceLocation", $"{preview.SheetName}:{row.SourceRow}");
            values.TryAdd("__ExtractionProvider", "Native structured document");
            values.TryAdd("__ParserVersion", "commercial-2026.09-v1");
            values.TryAdd("__ExtractionConfidence", "0.98");
            return row with { Values = values };
        }).ToArray();
        var classified = CommercialPriceIntelligenceEngine.EnrichPreview(preview with { Rows = rows });
        // Only AiExtraction sources are given a more specific type here, derived from the profile
        // the enrichment set; every other source keeps the type the caller gave.
        return classified.SourceType == CostSourceType.AiExtraction ? classified with { SourceType = CommercialPriceIntelligenceEngine.SourceTypeFor(classified.DocumentProfile.DocumentType, CostSourceType.AiExtraction) } : classified;
    }
}
