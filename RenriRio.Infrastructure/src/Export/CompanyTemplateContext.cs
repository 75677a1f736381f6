/*
 * Recognizes the header cells of a company's own bill-of-quantities workbook and rewrites them to
 * fixed canonical labels, caching the mapping on disk under a hash of the workbook's structure.
 * ResolveAsync first tries a saved profile for that hash and uses it only while its cells are
 * unchanged. Otherwise it sends candidate header cells in batches to the booster or analyzer,
 * keeps confident answers, validates them and applies them. SaveAsync writes a profile to the same
 * hash-named file that ResolveAsync reads, and Apply builds new records instead of editing the
 * input.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Import;

namespace RenriRio.Infrastructure.Export;

internal static class CompanyTemplateContext
{
    /// <summary>
    /// Saved profiles carrying any other version are ignored by ResolveAsync.
    /// </summary>
    private const int Version = 1;
    /// <summary>
    /// Keys are the only roles accepted from analysis or from saved profiles; values are the text
    /// written into aliased cells.
    /// </summary>
    private static readonly Dictionary<string, string> Labels = new()
    {
        ["Description"] = "Description", ["Unit"] = "Unit", ["Quantity"] = "Quantity", ["ItemCode"] = "Item code",
        ["Section"] = "Section", ["Size"] = "Size", ["Material"] = "Material supply", ["Installation"] = "Installation labour",
        ["FinalRate"] = "Final unit rate", ["DirectCost"] = "Total direct cost"
    };

    /// <summary>
    /// Numeric values in any row, and all values below row 60, are left out of the fingerprint, so
    /// editing quantities or rates keeps the hash while changing header text, layout or formulas
    /// changes it.
    /// </summary>
    public static string StructureHash(string path, WorkbookData workbook)
    {
        var text = new StringBuilder();
        foreach (var sheet in workbook.Sheets)
        {
            text.Append(sheet.Name).Append('|').Append(sheet.IsVisible);
            foreach (var range in sheet.MergedRanges ?? [])
                text.Append('|').Append(range.Reference);
            // Cells are sorted by column so dictionary order cannot alter the hash.
            foreach (var row in sheet.Rows)
                foreach (var cell in row.Cells.Values.OrderBy(x => x.ColumnIndex))
                    text.Append('|').Append(cell.Reference).Append(':').Append(cell.Formula).Append(row.RowIndex <= 60 && !decimal.TryParse(cell.Value, out _) ? cell.Value : "");
        }
        // The hashes of the raw workbook.xml and styles.xml entries are appended, so the path must
        // open as a zip archive; failures here are not caught.
        using (var archive = System.IO.Compression.ZipFile.OpenRead(path))
            foreach (var entry in archive.Entries.Where(x => x.FullName is "xl/workbook.xml" or "xl/styles.xml"))
                using (var stream = entry.Open())
                    text.Append(Convert.ToHexString(SHA256.HashData(stream)));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }

    public static async Task<(WorkbookData Workbook, CompanyTemplateProfile Profile)> ResolveAsync(
        string path, WorkbookData workbook, IBoqSemanticAnalyzer? analyzer, string? profileDirectory,
        CancellationToken token, CompanyTemplateBooster? booster = null, string? structureHash = null)
    {
        // A caller that already has the hash can pass it and skip re-reading the archive.
        string hash = structureHash ?? StructureHash(path, workbook);
        // The empty profile is the fallback result and still carries the hash, so a caller can
        // save it.
        var empty = new CompanyTemplateProfile(Version, 6, hash, []);
        string? profilePath = profileDirectory is null ? null : Path.Combine(profileDirectory, hash + ".json");
        if (profilePath is not null && File.Exists(profilePath))
        {
            try
            {
                var saved = JsonSerializer.Deserialize<CompanyTemplateProfile>(await File.ReadAllTextAsync(profilePath, token));
                // A saved profile that is stale, or a file that fails to read or parse, falls
                // through to fresh analysis.
                if (saved is { Version: Version } && saved.AdapterVersion == empty.AdapterVersion && saved.StructureHash == hash && Valid(saved, workbook))
                    return (Apply(workbook, saved), saved);
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        }
        // With neither analyzer nor booster, the workbook is returned unchanged.
        if (analyzer is null && booster is null) return (workbook, empty);
        // Candidates are non-numeric, formula-free texts of 1 to 160 characters in visible rows of
        // visible sheets, within the first 60 rows, where the row holds at least two known header
        // labels; at most 60 are taken.
        var cells = workbook.Sheets.Where(s => s.IsVisible)
            .SelectMany(sheet => sheet.Rows.Where(row => !row.IsHidden && row.RowIndex <= 60 && row.Cells.Values.Count(c => IsHeaderLabel(c.Value)) >= 2)
                .SelectMany(row => row.Cells.Values.Where(cell => cell.Value.Length > 0 && cell.Value.Length <= 160 && string.IsNullOrEmpty(cell.Formula) && !decimal.TryParse(cell.Value, out _))
                    .Select(cell => (sheet, row, cell))))
            .Take(60).ToArray();
        var aliases = new List<CompanyTemplateHeaderAlias>();
        try
        {
            // When a booster is given it is used instead of the analyzer, and its operation token
            // becomes the parent of the budget.
            using var operation = booster?.BeginOperation(token);
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(operation?.Token ?? token);
            // The 60-second limit covers all batches together, for example up to six batches of
            // ten cells.
            budget.CancelAfter(TimeSpan.FromSeconds(60));
            foreach (var batch in cells.Chunk(10))
            {
                var inputs = batch.Select(x => new TemplateHeaderInput(Guid.NewGuid().ToString("N"), x.cell.Value, "")).ToArray();
                var headers = booster is null
                    ? await analyzer!.AnalyzeHeadersAsync(inputs, budget.Token)
                    : await booster.AnalyzeHeadersAsync(inputs, budget.Token);
                // The loop below reads results[index] as the answer for batch[index], and keeps
                // only roles with confidence of at least 0.95 that appear in Labels.
                var results = SemanticContextValidation.ParseHeaders(JsonSerializer.Serialize(new { results = headers }, new JsonSerializerOptions(JsonSerializerDefaults.Web)), inputs);
                for (int index = 0; index < results.Count; index++)
                    if (results[index].Confidence >= 0.95 && Labels.ContainsKey(results[index].Role))
                        aliases.Add(new(batch[index].sheet.Name, batch[index].row.RowIndex, batch[index].cell.ColumnIndex, batch[index].cell.Value, results[index].Role));
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or InvalidDataException or JsonException or InvalidOperationException or ArgumentException)
        {
            // A cancellation by the caller is rethrown; a timeout or analyzer failure returns the
            // unchanged workbook.
            token.ThrowIfCancellationRequested();
            return (workbook, empty);
        }
        var profile = empty with { Headers = aliases };
        // Two cells in one row both tagged Unit break the one-role-per-row rule, and the whole
        // profile is dropped, not just the duplicate.
        if (!Valid(profile, workbook)) return (workbook, empty);
        return (Apply(workbook, profile), profile);
    }

    public static async Task SaveAsync(CompanyTemplateProfile profile, string? directory, CancellationToken token)
    {
        if (directory is null) return;
        // Write failures are ignored, so saving is best-effort.
        try
        {
            Directory.CreateDirectory(directory);
            // The profile is written to a uniquely named temporary file and then moved over the
            // hash-named file, replacing it in one step rather than writing it in place.
            string destination = Path.Combine(directory, profile.StructureHash + ".json"), temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(profile), token);
            File.Move(temporary, destination, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Each alias must name a known role and point to an existing formula-free cell whose value
    /// still equals the recorded original.
    /// </summary>
    private static bool Valid(CompanyTemplateProfile profile, WorkbookData workbook)
        => profile.Headers.Count <= 60 && profile.Headers.All(a => Labels.ContainsKey(a.Role) && workbook.Sheets.FirstOrDefault(s => s.Name == a.Sheet)?.Rows.FirstOrDefault(r => r.RowIndex == a.Row)?.Cells.GetValueOrDefault(a.Column) is { } cell && cell.Value == a.Original && string.IsNullOrEmpty(cell.Formula))
        && profile.Headers.GroupBy(a => (a.Sheet, a.Row, a.Role)).All(g => g.Count() == 1);
    /// <summary>
    /// A cell matched by an alias gets the canonical label, e.g. role FinalRate gives "Final unit
    /// rate"; all other cells keep their values.
    /// </summary>
    private static WorkbookData Apply(WorkbookData workbook, CompanyTemplateProfile profile)
        => workbook with { Sheets = workbook.Sheets.Select(sheet => sheet with { Rows = sheet.Rows.Select(row => row with { Cells = row.Cells.ToDictionary(pair => pair.Key, pair =>
            profile.Headers.FirstOrDefault(a => a.Sheet == sheet.Name && a.Row == row.RowIndex && a.Column == pair.Key) is { } alias ? pair.Value with { Value = Labels[alias.Role] } : pair.Value) }).ToArray() }).ToArray() };
    /// <summary>
    /// The whole trimmed text must equal one listed term, ignoring case: "Qty " matches, "Qty (m2)"
    /// does not.
    /// </summary>
    internal static bool IsHeaderLabel(string text) { return System.Text.RegularExpressions.Regex.IsMatch(text.Trim(), "^(?:unit|uom|quantity|qty|description|section|item code|item no\\.?|unit rate|final unit rate|\u0627\u0644\u0648\u062D\u062F\u0629|\u0627\u0644\u0643\u0645\u064A\u0629|\u0627\u0644\u0648\u0635\u0641|\u0633\u0639\u0631 \u0627\u0644\u0648\u062D\u062F\u0629)$", System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.IgnoreCase); }
}
