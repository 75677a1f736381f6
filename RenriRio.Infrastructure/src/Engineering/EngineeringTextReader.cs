/*
 * Converts an evidence file into labelled text blocks that can be shown or searched as a preview.
 * Workbooks go through the shared OpenXML workbook probe and become one block per row. Word bodies
 * and CSV or text lines are read on a worker thread under fixed size and count caps. Any other
 * extension, and any error except cancellation, comes back as an unsuccessful snapshot carrying a
 * message, so callers get a snapshot instead of an exception.
 */
using System.Xml;
using System.Xml.Linq;
using System.IO;
using System.IO.Compression;
using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Engineering;

internal static class EngineeringTextReader
{
    public static async Task<EngineeringTextSnapshot> ReadAsync(
        string path, string fingerprint, CancellationToken token)
    {
        try
        {
            var type = Path.GetExtension(path).ToLowerInvariant();
            if (type is ".xlsx" or ".xlsm")
            {
                var package = await new Workbooks.OpenXmlWorkbookProbeService()
                    .ReadAsync(path, null, 5000, 64, token);
                // Each row becomes one block labelled "Sheet!row N", with its cells ordered by key
                // and written as "reference: value" separated by pipes. At most 10000 blocks are
                // kept.
                var blocks = package.Sheets
                    .SelectMany(sheet => sheet.Rows.Select(row => new EngineeringTextBlock(
                        $"{sheet.Name}!row {row.RowIndex}",
                        string.Join(" | ", row.Cells
                            .OrderBy(cell => cell.Key).Select(cell => cell.Value.Reference + ": " + cell.Value.Value)))))
                    .Take(10000).ToArray();
                return new EngineeringTextSnapshot(path, fingerprint, package.Succeeded, false,
                    blocks, ["Workbook evidence is a bounded row/column preview; verify the referenced source cells."]);
            }
            return await Task.Run(() =>
            {
                var blocks = new List<EngineeringTextBlock>();
                // This flag starts true and is cleared whenever a cap is hit. Clearing it also
                // adds the limit message to the snapshot.
                var limited = true;
                switch (type)
            {
                case ".docx":
                    using (var archive = ZipFile.OpenRead(path))
                    {
                        var content = archive.GetEntry("word/document.xml")
                            ?? throw new InvalidDataException("The Word document body is unavailable.");
                        // The entry's uncompressed length is checked before the XML is opened, so
                        // an oversized body is rejected without reading it.
                        if (content.Length > 16L * 1024 * 1024)
                            throw new InvalidDataException("The Word document exceeds the safe evidence-text limit.");
                        using var stream = content.Open();
                        // Prohibiting DTDs and setting no resolver means no external entities are
                        // loaded. The character cap matches the 16 MiB entry limit.
                        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 16L * 1024 * 1024 };
                        using var reader = XmlReader.Create(stream, settings);
                        var document = XDocument.Load(reader);
                        XNamespace ns = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
                        var paragraphIndex = 0;
                        foreach (var paragraph in document.Descendants(ns + "p"))
                        {
                            token.ThrowIfCancellationRequested();
                            if (blocks.Count >= 10000) { limited = false; break; }
                            // The index advances for empty paragraphs too, so each label matches
                            // the paragraph's position in the body.
                            paragraphIndex++;
                            // A paragraph's text is split across its run text elements, which are
                            // joined without separators.
                            var text = string.Concat(paragraph.Descendants(ns + "t").Select(value => value.Value));
                            if (text.Length > 0) blocks.Add(new($"Paragraph {paragraphIndex}", text));
                        }
                    }
                    break;
                case ".csv":
                case ".txt":
                    foreach (var line in File.ReadLines(path))
                    {
                        token.ThrowIfCancellationRequested();
                        if (blocks.Count >= 10000) { limited = false; break; }
                        // Overlong lines are kept but cut to their first 10000 characters, and the
                        // cap flag is cleared.
                        if (line.Length > 10000) limited = false;
                        blocks.Add(new($"Line {blocks.Count + 1}", line.Length > 10000 ? line[..10000] : line));
                    }
                    break;
                default:
                    return new EngineeringTextSnapshot(path, fingerprint, false, false, [],
                        ["This format needs a drawing provider or a supported text document."]);
            }
                return new EngineeringTextSnapshot(path, fingerprint, true, limited, blocks,
                    limited ? [] : ["Text preview reached its safe limit."]);
            }, token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return new EngineeringTextSnapshot(path, fingerprint, false, false, [], [ex.Message]); }
    }
}
