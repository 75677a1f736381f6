/*
 * Exports updated BOQ workbooks into a new timestamped folder and records the files produced in a
 * CSV log. Project validation runs first, and the source-preserving linker then does the work on a
 * background thread. The log is written only after the linker returns.
 */
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Workbooks;
using System.Xml.Linq;

namespace RenriRio.Infrastructure.Export;

public sealed class BuildingBoqExporter(OpenXmlWorkbookProbeService workbookReader)
{
    private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace Relationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace PackageRelationships = "http://schemas.openxmlformats.org/package/2006/relationships";
    private static readonly string[] RateHeaders = ["unit rate", "unit price", "rate", "سعر الوحدة", "السعر"];
    private static readonly string[] AmountHeaders = ["amount", "total amount", "total price", "القيمة", "الاجمالي"];

    public async Task<IReadOnlyList<string>> ExportAsync(ProjectState state, string destinationRoot, CancellationToken cancellationToken = default)
    {
        DisciplineIntegrityGuard.ValidateProjectState(state, cancellationToken);
        // The folder name carries the local time in yyyyMMdd-HHmmss form.
        var outputRoot = Path.Combine(destinationRoot, $"MEP RalviNo - Updated BOQs {DateTime.Now:yyyyMMdd-HHmmss}");
        cancellationToken.ThrowIfCancellationRequested();
        _ = workbookReader;
        // Task.Run keeps the synchronous linker off the caller's thread, and the token goes to
        // both the linker and Task.Run.
        var result = await Task.Run(() => SourcePreservingBoqLinker.Export(state, outputRoot, token: cancellationToken), cancellationToken);
        // The log is written into the same folder the linker exported to.
        await File.WriteAllLinesAsync(Path.Combine(outputRoot, "Export Log.csv"),
            new[] { "Status,LinkedRows,File" }.Concat(result.Files.Select(file => $"Source-preserved,{result.LinkedRows},\"{file.Replace("\"", "\"\"")}\"")),
            cancellationToken);
        return result.Files;
    }
}
