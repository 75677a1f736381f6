/*
 * Reads spreadsheet workbooks into row and cell data and condenses that data into a bounded probe
 * summary. ProbeAsync checks the file extension, calls ReadAsync, and reduces each sheet to
 * counts, truncated text and tender-description evidence. ReadAsync runs the blocking Read on a
 * worker thread inside a transient-file retry. Read picks a reader by extension: .xls and .xlsb go
 * through ExcelDataReader, with NPOI for legacy comments, and every other extension is opened as
 * an Open XML zip package. Both readers share row and column caps, record capped or missing
 * content as capture issues instead of failing, and turn non-temporary read errors into a failed
 * WorkbookData.
 */
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using ExcelDataReader;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Diagnostics;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace RenriRio.Infrastructure.Workbooks;

public sealed class OpenXmlWorkbookProbeService : IWorkbookDataService, IWorkbookProbeService
{
    /// <summary>
    /// Only ProbeAsync checks this set; ReadAsync accepts any path, and Read sends anything that is
    /// not .xls or .xlsb to the zip reader.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".xlsx", ".xlsm", ".xls", ".xlsb"
    };
    /// <summary>
    /// SpreadsheetML main namespace; elements from any other namespace are ignored while parsing
    /// sheets.
    /// </summary>
    private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    /// <summary>
    /// Namespace of the r:id attribute on a workbook sheet element, which names that sheet's
    /// relationship.
    /// </summary>
    private static readonly XNamespace Relationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    /// <summary>
    /// Namespace of Relationship elements in .rels parts, used for both the workbook and the
    /// per-sheet relationship files.
    /// </summary>
    private static readonly XNamespace PackageRelationships = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>
    /// Produces a summary rather than full data: row and column caps come from the scan options,
    /// and a failed read becomes a failed probe carrying the reader's reason.
    /// </summary>
    public async Task<WorkbookProbeResult> ProbeAsync(PackageFileCandidate file, PackageScanOptions options, CancellationToken cancellationToken)
    {
        if (!SupportedExtensions.Contains(file.Extension))
            return WorkbookProbeResult.Unsupported($"{file.Extension} is retained for review; safe native reading supports .xlsx, .xlsm, .xls and .xlsb.");
        var read = await ReadAsync(file.FullPath, maximumRows: options.MaximumProbeRows, maximumColumns: options.MaximumProbeColumns, cancellationToken: cancellationToken).ConfigureAwait(false);
        if (!read.Succeeded)
            return WorkbookProbeResult.Failed(read.FailureReason ?? "Safe workbook inspection failed.");
        var result = new WorkbookProbeResult(
            true,
            true,
            read.Sheets.Select(sheet =>
            {
                // Joins every captured cell value in row order, then cuts the text at
                // MaximumProbeCharacters; with a limit of 10, the text "Item Qty Rate" becomes
                // "Item Qty R".
                var text = string.Join(' ', sheet.Rows.SelectMany(row => row.Cells.Values).Select(cell => cell.Value));
                if (text.Length > options.MaximumProbeCharacters) text = text[..options.MaximumProbeCharacters];
                // Rows are held in ascending row order, so the last row gives the highest captured
                // row index; DefaultIfEmpty makes a sheet with no cells report 0 columns.
                return new WorkbookSheetProbe(
                    sheet.Name,
                    sheet.IsVisible,
                    sheet.Rows.LastOrDefault()?.RowIndex ?? 0,
                    sheet.Rows.SelectMany(row => row.Cells.Keys).DefaultIfEmpty().Max(),
                    text)
                {
                    TenderDescriptionEvidence = BoqItemExtractor.BoundedTenderDescriptionEvidence(sheet)
                };
            }).ToArray(),
            null);
        // Any capture issue, such as a capped row or a missing worksheet part, marks the
        // inspection incomplete; a null issue list counts as none.
        result = result with { IsCompleteInspection = read.CaptureIssues is not { Count: > 0 } };
        return result;
    }

    /// <summary>
    /// The lambda assigns result on each attempt, so once RetryAsync returns, the data from the
    /// successful attempt is what the caller gets.
    /// </summary>
    public async Task<WorkbookData> ReadAsync(string path, IReadOnlyCollection<string>? sheetNames = null, int maximumRows = 200000, int maximumColumns = 128, CancellationToken cancellationToken = default)
    {
        WorkbookData? result = null;
        try
        {
            await TransientFileOperation.RetryAsync(
                async () => result = await Task.Run(() => Read(path, sheetNames, maximumRows, maximumColumns, cancellationToken), cancellationToken).ConfigureAwait(false),
                cancellationToken).ConfigureAwait(false);
        }
        catch (IOException exception) when (TransientFileOperation.IsTemporary(exception))
        {
            // When a temporary IO failure outlasts the retries, the caller still gets a
            // WorkbookData with no sheets and the failure reason set, instead of an exception.
            return new WorkbookData(path, Array.Empty<WorkbookSheetData>(), $"Workbook access could not be restored: {exception.Message}", null);
        }
        return result!;
    }

    /// <summary>
    /// Returns malformed or unreadable packages as failure data, but rethrows temporary IO errors
    /// and cancellation so ReadAsync's retry and the caller's token still work.
    /// </summary>
    private static WorkbookData Read(string path, IReadOnlyCollection<string>? sheetNames, int maximumRows, int maximumColumns, CancellationToken cancellationToken)
    {
        var extension = Path.GetExtension(path);
        // Binary .xls and .xlsb workbooks are not the XML packages this method parses, so they
        // take the ExcelDataReader path; that path is outside the timing measure below.
        if (extension.Equals(".xls", StringComparison.OrdinalIgnoreCase) || extension.Equals(".xlsb", StringComparison.OrdinalIgnoreCase))
            return ReadWithExcelDataReader(path, sheetNames, maximumRows, maximumColumns, cancellationToken);
        using var measure = PipelineTiming.Measure("Excel inspection");
        try
        {
            // FileShare.ReadWrite | Delete lets the workbook be read while another process holds
            // it open for writing or deletes it.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false);
            var workbook = Load(archive, "xl/workbook.xml");
            // Maps each relationship Id to its Target, so a sheet's r:id can be resolved to its
            // worksheet part.
            var relationships = Load(archive, "xl/_rels/workbook.xml.rels")
                .Root!.Elements(PackageRelationships + "Relationship")
                .ToDictionary(node => (string?)node.Attribute("Id")!, node => (string?)node.Attribute("Target")!);
            // Shared strings are loaded once per workbook and indexed by cells with t="s"; the
            // table is disposed when Read returns.
            using var shared = ReadSharedStrings(archive, cancellationToken);
            // Maps a style index to an indent level, for cells whose s attribute points at a
            // cellXfs entry with a nonzero indent.
            var styleIndent = ReadIndentation(archive);
            // Requested sheet names match case-insensitively; null means every sheet is read.
            var wanted = sheetNames is null ? null : new HashSet<string>(sheetNames, StringComparer.OrdinalIgnoreCase);
            // One buffer serves all sheets: StartSheet opens a sheet's row collection, Finish
            // closes it, and Complete runs once after the last sheet.
            using var rowBuffer = new WorkbookRowBuffer();
            var sheets = new List<WorkbookSheetData>();
            var captureIssues = new List<string>();
            // Sheets are visited in workbook order, which is also their order in the result.
            foreach (var sheet in workbook.Descendants(Main + "sheet"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var name = (string?)sheet.Attribute("name") ?? "Unnamed";
                if (wanted is not null && !wanted.Contains(name)) continue;
                var relationId = (string?)sheet.Attribute(Relationships + "id");
                // A sheet whose relationship cannot be resolved is recorded as an issue and
                // skipped, rather than failing the whole workbook.
                if (relationId is null || !relationships.TryGetValue(relationId, out var target)) { captureIssues.Add($"Worksheet relationship missing: {name}"); continue; }
                // Targets are relative to xl/ unless rooted: "worksheets/sheet1.xml" becomes
                // "xl/worksheets/sheet1.xml", and "/xl/worksheets/sheet1.xml" drops its leading
                // slash to give the same part name.
                var part = target.StartsWith('/') ? target.TrimStart('/') : "xl/" + target.TrimStart('/');
                part = part.Replace("xl//", "xl/", StringComparison.Ordinal);
                var sheetEntry = archive.GetEntry(part);
                if (sheetEntry is null) { captureIssues.Add($"Worksheet content missing: {name}"); continue; }
                // Comments are loaded before the rows so that cells holding only a comment can
                // still be kept.
                var comments = ReadComments(archive, part);
                var sheetRows = rowBuffer.StartSheet(cancellationToken);
                var mergedReferences = new List<string>();
                // Tracks the last row number seen, so rows without an r attribute continue the
                // sequence and out-of-order rows are rejected.
                var previousRowIndex = 0;
                // Ensures the row-limit issue is reported at most once per sheet.
                var maximumRowsExceeded = false;
                // DtdProcessing.Prohibit makes a DTD in the part raise XmlException, which the
                // outer catch turns into a failed result.
                using (var required = sheetEntry.Open())
                using (var reader = XmlReader.Create(required, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }))
                    while (reader.Read())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Streaming the worksheet keeps memory bounded: only row elements are
                        // materialized, and mergeCell elements are collected wherever they appear
                        // in the part.
                        if (reader.NodeType != XmlNodeType.Element || reader.NamespaceURI != Main.NamespaceName) continue;
                        if (reader.LocalName == "mergeCell")
                        {
                            var reference = reader.GetAttribute("ref");
                            if (reference is not null) mergedReferences.Add(reference);
                            continue;
                        }
                        if (reader.LocalName != "row") continue;
                        // ReadSubtree plus XElement.Load consumes exactly one row element and
                        // leaves the reader after it, so the loop does not visit that row's cells
                        // again.
                        using var subtree = reader.ReadSubtree();
                        var rowElement = XElement.Load(subtree);
                        // A row without r takes the next number: after row 7 it becomes row 8.
                        var rowIndex = (int?)rowElement.Attribute("r") ?? previousRowIndex + 1;
                        // Row numbers must strictly increase and stay within the sheet maximum of
                        // 1,048,576; otherwise the InvalidDataException fails the whole workbook
                        // read.
                        if (rowIndex <= previousRowIndex || rowIndex > 1_048_576)
                            throw new InvalidDataException($"Invalid source row sequence: {name}, row {rowIndex} after {previousRowIndex}.");
                        previousRowIndex = rowIndex;
                        // Rows beyond the cap are not captured, but reading continues so that
                        // later mergeCell elements are still collected.
                        if (rowIndex > maximumRows)
                        {
                            // Only rows past the cap that hold a value, a formula or a comment
                            // raise the issue; empty formatted rows do not.
                            if (!maximumRowsExceeded
                                && rowElement.Elements(Main + "c").Any(c => !string.IsNullOrWhiteSpace(ReadCell(c, shared))
                                                                            || c.Element(Main + "f") is not null
                                                                            || comments.ContainsKey((string?)c.Attribute("r") ?? "")))
                            {
                                captureIssues.Add($"Nonempty source exceeds row capture limit {maximumRows}: {name}, row {rowIndex}");
                                maximumRowsExceeded = true;
                            }
                            continue;
                        }

                        // Keyed by 1-based column index, so A is 1 and AB is 28.
                        var cells = new Dictionary<int, WorkbookCell>();
                        foreach (var c in rowElement.Elements(Main + "c"))
                        {
                            var reference = (string?)c.Attribute("r") ?? "";
                            var column = ColumnIndex(reference);
                            var value = ReadCell(c, shared);
                            var formula = c.Element(Main + "f")?.Value;
                            // A reference with no letters gives column 0 and is handled like an
                            // over-limit column; the shared ceiling of 100 issues keeps a wide
                            // sheet from flooding the list.
                            if (column <= 0 || column > maximumColumns)
                            {
                                if ((value.Length > 0 || formula is not null) && captureIssues.Count < 100)
                                    captureIssues.Add($"Nonempty source exceeds column capture limit {maximumColumns}: {name}, {reference}");
                                continue;
                            }
                            // A missing s attribute means style 0; styles without an indent give 0
                            // from the lookup.
                            var style = (int?)c.Attribute("s") ?? 0;
                            // Cells with no value, formula or comment are dropped, so a row of
                            // blank styled cells adds no row at all.
                            if (value.Length > 0 || formula is not null || comments.ContainsKey(reference))
                                cells[column] = new WorkbookCell(column, reference, value, formula, styleIndent.GetValueOrDefault(style), comments.GetValueOrDefault(reference));
                        }
                        // The hidden flag accepts both "1" and "true", the two XML boolean
                        // spellings for true.
                        var hidden = string.Equals((string?)rowElement.Attribute("hidden"), "1", StringComparison.OrdinalIgnoreCase)
                            || string.Equals((string?)rowElement.Attribute("hidden"), "true", StringComparison.OrdinalIgnoreCase);
                        if (cells.Count > 0) sheetRows.Add(new WorkbookRow(rowIndex, cells, hidden));
                    }
                // The hidden and veryHidden sheet states both count as not visible; a missing
                // state means visible.
                var sheetState = (string?)sheet.Attribute("state");
                var sheetVisible = !string.Equals(sheetState, "hidden", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(sheetState, "veryHidden", StringComparison.OrdinalIgnoreCase);
                // Merge references collected during streaming are parsed only after the sheet
                // ends, against the same caps.
                var mergedRanges = ReadMergedRanges(mergedReferences, maximumRows, maximumColumns);
                sheets.Add(new WorkbookSheetData(name, sheetVisible, sheetRows.Finish(), part, mergedRanges));
            }
            // Requested names that matched no captured sheet, including sheets skipped for missing
            // parts, are reported as issues.
            if (wanted is not null)
                foreach (var missing in wanted.Except(sheets.Select(sheet => sheet.Name), StringComparer.OrdinalIgnoreCase))
                    captureIssues.Add($"Requested source worksheet was not read: {missing}");
            // Complete is reached only on success; on an exception the buffer is simply disposed
            // by its using.
            rowBuffer.Complete();
            return new WorkbookData(path, sheets, null, captureIssues);
        }
        catch (IOException exception) when (TransientFileOperation.IsTemporary(exception))
        {
            // Temporary IO errors go back to the retry in ReadAsync; this clause must stay ahead
            // of the general IOException clause below, which would otherwise turn them into a
            // final failure.
            throw;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or XmlException)
        {
            // Malformed packages, missing parts, denied access and bad XML become a failed
            // WorkbookData whose reason carries the exception message.
            return new WorkbookData(path, Array.Empty<WorkbookSheetData>(), $"Safe workbook inspection failed: {exception.Message}", null);
        }
    }

    /// <summary>
    /// A missing required part throws InvalidDataException, which Read reports as a failed
    /// inspection.
    /// </summary>
    private static XDocument Load(ZipArchive archive, string name)
    {
        using var stream = (archive.GetEntry(name) ?? throw new InvalidDataException($"Workbook package entry is missing: {name}")).Open();
        return XDocument.Load(stream, LoadOptions.None);
    }

    /// <summary>
    /// Returns comment text keyed by cell reference for one worksheet part, found through that
    /// part's own relationships file; a sheet without that file has no comments.
    /// </summary>
    private static Dictionary<string, string> ReadComments(ZipArchive archive, string sheetEntry)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var slash = sheetEntry.LastIndexOf('/');
        // For "xl/worksheets/sheet1.xml" this gives "xl/worksheets/_rels/sheet1.xml.rels".
        var relationshipEntryName = sheetEntry[..(slash + 1)] + "_rels/" + sheetEntry[(slash + 1)..] + ".rels";
        var relationships = archive.GetEntry(relationshipEntryName);
        if (relationships is null) return result;
        using var relationshipStream = relationships.Open();
        foreach (var relationship in XDocument.Load(relationshipStream).Root!.Elements(PackageRelationships + "Relationship"))
        {
            var type = (string?)relationship.Attribute("Type") ?? "";
            // Both legacy comments and threaded comments are read; other relationship types are
            // ignored.
            if (!type.EndsWith("/comments", StringComparison.Ordinal)
                && !type.EndsWith("/threadedComment", StringComparison.Ordinal)) continue;
            if ((string?)relationship.Attribute("TargetMode") == "External") continue;
            var target = (string?)relationship.Attribute("Target");
            if (string.IsNullOrWhiteSpace(target)) continue;
            // Targets are resolved against a placeholder base URI so relative paths behave like
            // part names: "../comments1.xml" from xl/worksheets/sheet1.xml becomes
            // xl/comments1.xml. An absolute target resolves to another host and is skipped.
            var resolved = new Uri(new Uri("https://workbook.invalid/" + sheetEntry), target);
            if (resolved.Host != "workbook.invalid") continue;
            // Percent-escapes in the resolved path are undone so the name matches zip entry names.
            var partName = Uri.UnescapeDataString(resolved.AbsolutePath.TrimStart('/'));
            var commentPart = archive.GetEntry(partName);
            if (commentPart is null) continue;
            using var partStream = commentPart.Open();
            foreach (var comment in XDocument.Load(partStream).Descendants().Where(x => x.Name.LocalName is "comment" or "threadedComment"))
            {
                var reference = (string?)comment.Attribute("ref");
                // A legacy comment joins all its t runs; a threaded comment uses its direct text
                // child.
                var text = comment.Name.LocalName == "comment"
                    ? string.Concat(comment.Descendants(Main + "t").Select(x => x.Value))
                    : string.Concat(comment.Elements().Where(x => x.Name.LocalName == "text").Select(x => x.Value));
                if (string.IsNullOrWhiteSpace(reference) || string.IsNullOrWhiteSpace(text)) continue;
                // When a cell has several comments, legacy or threaded, their texts are joined
                // with line breaks in reading order.
                result[reference] = result.TryGetValue(reference, out var existing) ? existing + "\n" + text : text;
            }
        }
        return result;
    }

    /// <summary>
    /// Streams the shared-strings part one item at a time, adding one entry per si so that table
    /// positions match the indexes cells use.
    /// </summary>
    private static SharedStringTable ReadSharedStrings(ZipArchive archive, CancellationToken token)
    {
        var entry = archive.GetEntry("xl/sharedStrings.xml");
        // The constructor flag is set when the part is at least 8,388,608 bytes; a workbook
        // without the part gets an empty table.
        var table = new SharedStringTable(entry is not null && entry.Length >= 8_388_608L);
        if (entry is null) return table;
        try
        {
            using var stream = entry.Open();
            using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
            while (reader.Read())
            {
                token.ThrowIfCancellationRequested();
                if (reader.NodeType != XmlNodeType.Element || reader.LocalName != "si" || reader.NamespaceURI != Main.NamespaceName) continue;
                using var subtree = reader.ReadSubtree();
                // Rich-text runs are concatenated, and rPh phonetic runs are left out so that only
                // the displayed text remains.
                table.Add(string.Concat(XElement.Load(subtree).Descendants(Main + "t").Where(text => text.Parent?.Name != Main + "rPh").Select(text => text.Value)));
            }
            return table;
        }
        catch
        {
            // The table is returned only on success; on any failure it is disposed here, because
            // the caller never receives it.
            table.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Keys are positions in cellXfs, which is what a cell's s attribute indexes.
    /// </summary>
    private static Dictionary<int, int> ReadIndentation(ZipArchive archive)
    {
        var entry = archive.GetEntry("xl/styles.xml");
        if (entry is null) return new();
        using var stream = entry.Open();
        var styles = XDocument.Load(stream).Root?.Element(Main + "cellXfs");
        var values = styles?.Elements(Main + "xf") ?? Array.Empty<XElement>();
        // Only nonzero indents are stored; for example, a third xf with indent 2 gives key 2 with
        // value 2.
        return values.Select((style, index) => new
            {
                index,
                indent = (int?)style.Element(Main + "alignment")?.Attribute("indent") ?? 0
            })
            .Where(value => value.indent > 0)
            .ToDictionary(value => value.index, value => value.indent);
    }

    /// <summary>
    /// Turns A1-style ranges into numeric bounds; "B3:D5" yields rows 3 to 5 and columns 2 to 4.
    /// </summary>
    private static IReadOnlyList<WorkbookMergedRange> ReadMergedRanges(IEnumerable<string> references, int maximumRows, int maximumColumns)
    {
        var ranges = new List<WorkbookMergedRange>();
        foreach (var reference in references)
        {
            var cells = reference.Split(':');
            // References without exactly one colon, such as a single cell, are dropped.
            if (cells.Length != 2) continue;
            var startColumn = ColumnIndex(cells[0]);
            var endColumn = ColumnIndex(cells[^1]);
            var startRow = RowNumber(cells[0]);
            var endRow = RowNumber(cells[^1]);
            static int RowNumber(string cell)
                => int.TryParse(new string(cell.Where(char.IsDigit).ToArray()), out var value) ? value : 0;
            // The start must lie inside the capture limits, while the end may reach the sheet
            // maximums of 1,048,576 rows and 16,384 columns; ranges with a reversed end or a zero
            // bound are dropped.
            if (startRow > 0
                && startRow <= maximumRows
                && endRow >= startRow
                && endRow <= 1048576
                && startColumn > 0
                && startColumn <= maximumColumns
                && endColumn >= startColumn
                && endColumn <= 16384) ranges.Add(new WorkbookMergedRange(reference, startRow, endRow, startColumn, endColumn));
        }
        return ranges;
    }

    /// <summary>
    /// Converts a cell to display text: inline strings use their t runs, shared strings look up the
    /// table, booleans become TRUE or FALSE, and other types return the stored v text unchanged.
    /// </summary>
    private static string ReadCell(XElement cell, IReadOnlyList<string> shared)
    {
        var type = (string?)cell.Attribute("t");
        if (type == "inlineStr") return string.Concat(cell.Descendants(Main + "t").Where(node => node.Parent?.Name != Main + "rPh").Select(node => node.Value));
        var value = cell.Element(Main + "v")?.Value ?? "";
        if (type == "s" && int.TryParse(value, out var index) && index >= 0 && index < shared.Count) return shared[index];
        if (type == "b") return value == "1" ? "TRUE" : "FALSE";
        return value;
    }

    /// <summary>
    /// Reads the leading letters as base 26 with A as 1: "AB12" gives 1×26 + 2 = 28. It stops at
    /// the first non-letter and returns 0 when there are no letters.
    /// </summary>
    public static int ColumnIndex(string reference)
    {
        var value = 0;
        foreach (var ch in reference)
        {
            if (!char.IsLetter(ch)) break;
            value = value * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
        }
        return value;
    }

    /// <summary>
    /// Inverse of ColumnIndex for positive numbers; zero or negative input gives an empty string.
    /// </summary>
    public static string ColumnName(int index)
    {
        var builder = new StringBuilder();
        while (index > 0)
        {
            // Decrementing first makes the scheme bijective, with no zero digit: 28 becomes 27,
            // giving B, then 1 becomes 0, giving A, for "AB".
            index--;
            builder.Insert(0, (char)('A' + index % 26));
            index /= 26;
        }
        return builder.ToString();
    }

    /// <summary>
    /// Reads .xls and .xlsb through ExcelDataReader, producing the same WorkbookData shape as the
    /// zip path but without formulas or indentation.
    /// </summary>
    private static WorkbookData ReadWithExcelDataReader(
        string path,
        IReadOnlyCollection<string>? sheetNames,
        int maximumRows,
        int maximumColumns,
        CancellationToken cancellationToken)
    {
        // Makes legacy code-page encodings available, which binary workbooks can need for their
        // text.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var reader = ExcelReaderFactory.CreateReader(stream);
            using var rowBuffer = new WorkbookRowBuffer();
            var sheets = new List<WorkbookSheetData>();
            var captureIssues = new List<string>();
            var sheetOrdinal = 0;
            var comments = new Dictionary<(string Sheet, int Row, int Column), string>();
            // Cell comments are taken only from .xls files, through a second file handle read with
            // NPOI; .xlsb cells carry no comments.
            if (Path.GetExtension(path).Equals(".xls", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    using var commentStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    using var workbook = new HSSFWorkbook(commentStream, true);
                    for (var i = 0; i < workbook.NumberOfSheets; i++)
                    {
                        var sheet = workbook.GetSheetAt(i);
                        // Comment keys use the sheet name with 1-based row and column, so they
                        // match the counters used below when reading values.
                        if (sheetNames is not null && !sheetNames.Contains(sheet.SheetName, StringComparer.OrdinalIgnoreCase)) continue;
                        foreach (IRow row in sheet)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            // RowNum is 0-based, so rows from maximumRows onward are beyond the
                            // cap and their comments are not collected.
                            if (row.RowNum >= maximumRows) continue;
                            foreach (ICell cell in row.Cells)
                            {
                                if (cell.ColumnIndex >= maximumColumns) continue;
                                if (cell.CellComment?.String?.String is { Length: > 0 } text)
                                    comments[(sheet.SheetName, row.RowNum + 1, cell.ColumnIndex + 1)] = text;
                            }
                        }
                    }
                }
                catch (IOException exception) when (TransientFileOperation.IsTemporary(exception))
                {
                    throw;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    // A comment failure is recorded as an issue and reading of values continues;
                    // cancellation and temporary IO errors still propagate.
                    captureIssues.Add("Legacy cell comments could not be fully inspected; original workbook remains preserved for review.");
                }
            }

            do
            {
                // Incremented before the name check, so the part label matches the sheet's
                // position even when earlier sheets are skipped.
                sheetOrdinal++;
                // Inside a do-while, continue jumps to NextResult, so a skipped sheet moves
                // straight on to the next one.
                if (sheetNames is not null && !sheetNames.Contains(reader.Name, StringComparer.OrdinalIgnoreCase)) continue;
                var sheetRows = rowBuffer.StartSheet(cancellationToken);
                var rowNumber = 0;
                while (reader.Read())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Row numbers count the rows the reader returns, starting at 1.
                    rowNumber++;
                    var cells = new Dictionary<int, WorkbookCell>();
                    for (var column = 0; column < reader.FieldCount; column++)
                    {
                        var value = Convert.ToString(reader.GetValue(column), CultureInfo.InvariantCulture) ?? "";
                        var comment = comments.GetValueOrDefault((reader.Name, rowNumber, column + 1));
                        // Empty cells without comments are skipped before the limit check, so only
                        // nonempty content beyond the caps is reported.
                        if (value.Length == 0 && comment is null) continue;
                        if (rowNumber > maximumRows || column >= maximumColumns)
                        {
                            if (captureIssues.Count < 100) captureIssues.Add($"Nonempty source exceeds capture limit: {reader.Name} row {rowNumber}, column {column + 1}");
                            continue;
                        }
                        // The reference is rebuilt from the counters: column 3 in row 5 becomes
                        // "C5".
                        cells[column + 1] = new WorkbookCell(column + 1, ColumnName(column + 1) + rowNumber, value, null, 0, comment);
                    }
                    // A row height of 0 is taken to mean a hidden row.
                    if (cells.Count > 0) sheetRows.Add(new WorkbookRow(rowNumber, cells, reader.RowHeight == 0));
                }
                // ExcelDataReader gives 0-based merge bounds; each is shifted to 1-based and
                // written as an A1 range, so rows 0–1 with columns 1–2 become "B1:C2".
                var mergedRanges = (reader.MergeCells ?? Array.Empty<CellRange>())
                    .Select(m => new WorkbookMergedRange(
                        ColumnName(m.FromColumn + 1) + (m.FromRow + 1) + ":" + ColumnName(m.ToColumn + 1) + (m.ToRow + 1),
                        m.FromRow + 1,
                        m.ToRow + 1,
                        m.FromColumn + 1,
                        m.ToColumn + 1))
                    .ToArray();
                // A sheet counts as visible only when its state equals visible; the part label is
                // biff/sheet followed by the 1-based ordinal.
                sheets.Add(new WorkbookSheetData(reader.Name, string.Equals(reader.VisibleState, "visible", StringComparison.OrdinalIgnoreCase), sheetRows.Finish(), "biff/sheet" + sheetOrdinal, mergedRanges));
            }
            while (reader.NextResult());
            rowBuffer.Complete();
            return new WorkbookData(path, sheets, null, captureIssues);
        }
        catch (IOException exception) when (TransientFileOperation.IsTemporary(exception))
        {
            // Temporary IO errors go back to ReadAsync for another attempt.
            throw;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ExcelDataReader.Exceptions.ExcelReaderException)
        {
            // Unreadable or unsupported files become a failed WorkbookData whose reason is the
            // reader's message.
            return new WorkbookData(path, Array.Empty<WorkbookSheetData>(), exception.Message, null);
        }
    }
}
