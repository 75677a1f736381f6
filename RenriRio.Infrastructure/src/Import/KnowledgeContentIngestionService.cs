/*
 * Reads knowledge fact rows from a JSON, CSV or Excel file, picked by its extension, and turns
 * each valid row into a KnowledgeFactRecord. All records go to the repository in one
 * ImportFactsAsync call. Read or parse exceptions and unsupported extensions return a result with
 * nothing imported and one failure. Rows lacking required text are reported and skipped, and
 * unparsable enum fields get defaults. The CSV and Excel readers both map header names to column
 * indexes, ignoring case, and fill Row by name.
 */
using System.Text.Json;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Import;

public sealed class KnowledgeContentIngestionService
{
    private readonly IKnowledgeV2Repository _repository;

    public KnowledgeContentIngestionService(IKnowledgeV2Repository repository) => _repository = repository;

    public async Task<KnowledgeIngestionResult> ImportAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var errors = new List<string>();
        var rows = new List<Row>();
        try
        {
            // The extension is lowercased so that ".JSON" or ".Xlsx" also match.
            var extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension is ".json")
            {
                // Web defaults plus case-insensitive matching let camelCase or PascalCase keys
                // bind, and a top-level JSON null yields no rows.
                rows.AddRange(JsonSerializer.Deserialize<List<Row>>(await File.ReadAllTextAsync(path, cancellationToken), new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true }) ?? []);
            }
            else if (extension is ".csv")
            {
                // ParseCsv is a lazy iterator, so AddRange runs the parsing here, inside the try,
                // where its exceptions are caught.
                rows.AddRange(ParseCsv(await File.ReadAllLinesAsync(path, cancellationToken), errors));
            }
            else if (extension is ".xls" or ".xlsx")
            {
                rows.AddRange(ParseExcel(path, errors));
            }
            else
            {
                return new KnowledgeIngestionResult(path, 0, 1, ["Supported knowledge formats are .json, .csv, .xls and .xlsx."]);
            }
        }
            catch (Exception ex)
            {
                // A failure while reading or parsing counts as one failed item, and no rows from
                // the file are imported.
                return new KnowledgeIngestionResult(path, 0, 1, [ex.Message]);
            }

            var imported = new List<KnowledgeFactRecord>();
            for (var index = 0; index < rows.Count; index++)
            {
                var row = rows[index];
                if (string.IsNullOrWhiteSpace(row.KnowledgeItemId) || string.IsNullOrWhiteSpace(row.FactType) || string.IsNullOrWhiteSpace(row.English))
                {
                    // The row number assumes a header as row 1, so rows[0] is reported as "Row 2";
                    // JSON rows are numbered the same way.
                    errors.Add($"Row {index + 2}: KnowledgeItemId, FactType and English are required.");
                    continue;
                }
                if (!Enum.TryParse<KnowledgeSourceLevel>(row.SourceLevel, true, out var sourceLevel))
                {
                    // Enum.TryParse also fails on null or empty text, so a missing column lands
                    // here too.
                    sourceLevel = KnowledgeSourceLevel.InferredFromContext;
                }
                if (!Enum.TryParse<KnowledgeVerificationStatus>(row.VerificationStatus, true, out var verification))
                {
                    verification = KnowledgeVerificationStatus.NeedsVerification;
                }
                // Arabic and SourceReference can be null when JSON omits them, so they become
                // empty strings; each record takes its own UTC timestamp.
                imported.Add(new KnowledgeFactRecord(row.KnowledgeItemId.Trim(), row.FactType.Trim(), new LocalizedText(row.English.Trim(), row.Arabic?.Trim() ?? string.Empty), sourceLevel, verification, row.SourceReference?.Trim() ?? string.Empty, DateTimeOffset.UtcNow));
            }

            var count = await _repository.ImportFactsAsync(imported, cancellationToken);
            // Failures are rows minus the repository's count, e.g. 10 rows, 2 skipped, 8 stored
            // gives 2 failed.
            return new KnowledgeIngestionResult(path, count, rows.Count - count, errors);
            }
            
            private static IEnumerable<Row> ParseCsv(IReadOnlyList<string> lines, List<string> errors)
            {
            if (lines.Count == 0) yield break;
            // Header names are trimmed, and a duplicate name makes ToDictionary throw, which
            // ImportAsync reports as one failure.
            var headers = SplitCsv(lines[0]).Select((value, index) => new { value, index }).ToDictionary(v => v.value.Trim(), v => v.index, StringComparer.OrdinalIgnoreCase);
            for (var i = 1; i < lines.Count; i++)
            {
            var cells = SplitCsv(lines[i]);
            yield return new Row(
                Get("KnowledgeItemId"), Get("FactType"), Get("English"), Get("Arabic"), Get("SourceLevel"), Get("VerificationStatus"), Get("SourceReference"));
            // An absent column or a short line yields an empty string, which then fails the
            // required check or takes a default.
            string Get(string name) => headers.TryGetValue(name, out var index) && index < cells.Count ? cells[index] : string.Empty;
            }
            }
            
            private static IEnumerable<Row> ParseExcel(string path, List<string> errors)
            {
            // ExcelDataReader needs the code-page encodings to read legacy .xls files.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            // FileShare.ReadWrite lets the workbook be read while another program holds it open.
            using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = ExcelDataReader.ExcelReaderFactory.CreateReader(stream);
            var headers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (!reader.Read()) yield break;
            // The first sheet row is the header; if two cells share a name, the later column wins.
            for (var col = 0; col < reader.FieldCount; col++) headers[Convert.ToString(reader.GetValue(col))?.Trim() ?? string.Empty] = col;
            while (reader.Read())
            yield return new Row(
                Get("KnowledgeItemId"), Get("FactType"), Get("English"), Get("Arabic"), Get("SourceLevel"), Get("VerificationStatus"), Get("SourceReference"));
            // Reads from the reader's current row; empty cells give an empty string.
            string Get(string name) => headers.TryGetValue(name, out var index) ? Convert.ToString(reader.GetValue(index)) ?? string.Empty : string.Empty;
            }
        /// <summary>
        /// Quotes toggle quoted mode, and a doubled quote inside quotes emits one quote, so
        /// a,"b,""c""" splits into a and b,"c".
        /// </summary>
        private static List<string> SplitCsv(string line)
    {
        var result=new List<string>();
        var current=new System.Text.StringBuilder();
        var quoted=false;
        for(var i=0;i<line.Length;i++)
        {
            var ch=line[i];
            if(ch=='\"' && quoted && i+1<line.Length && line[i+1]=='\"') { current.Append('\"'); i++; }
            else if(ch=='\"') quoted=!quoted;
            else if(ch==',' && !quoted) { result.Add(current.ToString()); current.Clear(); }
            else current.Append(ch);
        }
        // The last field is added after the loop, so a trailing comma gives a trailing empty field
        // and an empty line gives one empty field.
        result.Add(current.ToString());
        return result;
    }
    public sealed record Row(string KnowledgeItemId,string FactType,string English,string Arabic,string SourceLevel,string VerificationStatus,string SourceReference);
}
