/*
 * Validates a company breakdown workbook and turns it into a template definition. AnalyzeAsync
 * checks the extension, hashes the file and reads it through the probe service. It then resolves a
 * header profile, saving it when it has headers, and detects item layouts and scans the schema
 * from the same path. Next it opens the package directly to flag protected worksheets and to note
 * any page setup. The hash, layouts, schema and warnings go into a mapping whose readiness sets
 * the status, and the result also carries layout counts per discipline, formula cells, merged
 * ranges and the print flag.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml.Linq;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Import;
using RenriRio.Infrastructure.Workbooks;

namespace RenriRio.Infrastructure.Export;

/// <summary>
/// Reads a company breakdown workbook and works out where its item blocks are: header aliases from the
/// saved or semantic profile, then the detected item layouts and the structural schema of the workbook.
/// </summary>
public sealed class CustomBreakdownTemplateAnalyzer(
    OpenXmlWorkbookProbeService probe,
    IBoqSemanticAnalyzer? analyzer = null,
    string? profilesFolder = null,
    CompanyTemplateBooster? booster = null)
{
    /// <summary>The template service re-analyses any saved template made by another adapter version.</summary>
    public const int AdapterVersion = 6;

    /// <summary>
    /// SpreadsheetML main namespace, used to find the sheetProtection and pageSetup elements in
    /// worksheet parts.
    /// </summary>
    static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    public static async Task<string> HashAsync(string path, CancellationToken cancellationToken = default)
    {
        await using var stream = File.OpenRead(path);
        // Upper-case hex of the SHA-256 of the file bytes; AnalyzeAsync stores it both as
        // SourceSha256 and as the mapping's WorkbookFingerprint.
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
    }

    /// <summary>The whole workbook as the mapping editor shows it.</summary>
    public Task<WorkbookData> ReadForSetupAsync(string path, CancellationToken cancellationToken = default)
        => probe.ReadAsync(path, cancellationToken: cancellationToken);

    /// <summary>The booster is asked about header wording only when <paramref name="useTemplateBooster"/> is set.</summary>
    public async Task<CustomTemplateCheckResult> AnalyzeAsync(string path, string name, CancellationToken cancellationToken = default, bool useTemplateBooster = false)
    {
        // Lower-casing lets ".XLSX" pass the check, and the same value later sets PreservesMacros
        // and WorkbookFormat: ".xlsm" gives true and "XLSM".
        string extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is not (".xlsx" or ".xlsm"))
            throw new InvalidDataException("A company breakdown template must be an .xlsx or .xlsm workbook.");
        string hash = await HashAsync(path, cancellationToken);
        var workbook = await probe.ReadAsync(path, cancellationToken: cancellationToken);
        if (!workbook.Succeeded) throw new InvalidDataException(workbook.FailureReason ?? "The company template could not be read.");
        var (understood, profile) = await CompanyTemplateContext.ResolveAsync(path, workbook, analyzer, profilesFolder, cancellationToken,
            useTemplateBooster ? booster : null);
        // A profile with no headers is not saved.
        if (profile.Headers.Count > 0) await CompanyTemplateContext.SaveAsync(profile, profilesFolder, cancellationToken);
        var layouts = CompanyItemLayoutDetector.Detect(path, understood, cancellationToken);
        var schema = CompanyWorkbookScanner.Scan(path, layouts, cancellationToken);

        var warnings = new List<string>();
        bool printSettings = false;
        using (var zip = ZipFile.OpenRead(path))
        {
            // Only entries under xl/worksheets/ ending in .xml are read, so relationship parts
            // under xl/worksheets/_rels/, which end in .rels, are skipped.
            foreach (var entry in zip.Entries.Where(e => e.FullName.StartsWith("xl/worksheets/", StringComparison.Ordinal) && e.FullName.EndsWith(".xml", StringComparison.Ordinal)))
            {
                cancellationToken.ThrowIfCancellationRequested();
                using var stream = entry.Open();
                var sheet = XDocument.Load(stream).Root!;
                if (sheet.Element(S + "sheetProtection") is not null)
                    warnings.Add(Path.GetFileName(entry.FullName) + " is a protected worksheet; remove the protection so prices can be written.");
                // Once any worksheet has a pageSetup element the flag stays true for the rest of
                // the loop.
                printSettings |= sheet.Element(S + "pageSetup") is not null;
            }
        }
        // No layouts means both this warning and RequiresConfirmation set to true below.
        if (layouts.Count == 0)
            warnings.Add("No item block with a description and a final rate was found. Select a sample item block to map this template.");
        var template = new CustomBreakdownTemplateDefinition
        {
            Name = name,
            OriginalFileName = Path.GetFileName(path),
            SourceLength = new FileInfo(path).Length,
            SourceSha256 = hash,
            Profile = profile,
            WorkbookSchema = schema,
            Mapping = new CustomBreakdownTemplateMapping
            {
                CompanyLayouts = layouts,
                AdapterVersion = AdapterVersion,
                WorkbookFingerprint = hash,
                PreservesMacros = extension == ".xlsm",
                WorkbookFormat = extension.TrimStart('.').ToUpperInvariant(),
                RequiresConfirmation = layouts.Count == 0,
                Warnings = warnings,
            },
        };
        // Status is read from IsReady only after the whole mapping, including warnings and
        // layouts, has been assigned.
        template.Mapping.AnalysisStatus = template.Mapping.IsReady ? "Ready" : "Review required";
        // Formula cells are those with a non-empty Formula across every row of every sheet; a
        // sheet whose MergedRanges is null counts as zero merged ranges.
        return new CustomTemplateCheckResult(template, template.Mapping.IsReady,
            layouts.Count(layout => layout.Discipline == MepDiscipline.Mechanical),
            layouts.Count(layout => layout.Discipline == MepDiscipline.Electrical),
            workbook.Sheets.Sum(sheet => sheet.Rows.Sum(row => row.Cells.Values.Count(cell => !string.IsNullOrEmpty(cell.Formula)))),
            workbook.Sheets.Sum(sheet => sheet.MergedRanges?.Count ?? 0),
            printSettings, warnings);
    }
}
