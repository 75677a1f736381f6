/*
 * Regenerates the files of a saved linked export from a project snapshot, choosing an exporter by
 * the package's Kind string: quantity survey, full package, company template, breakdown or priced
 * BoQs. Each branch writes under the given directory, most of them into an "outputs" subfolder. It
 * returns a PreparedLinkedOutput holding the output folder, a map keyed by file path relative to
 * that folder and, where the exporter reports them, cell links. LinkedExportMapping builds those
 * cell links for breakdowns by pairing rate targets with the items' source rows. A Kind with no
 * matching branch throws.
 */
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Export.IndustrialQs;
using RenriRio.Infrastructure.Workbooks;
using System.Text.Json;

namespace RenriRio.Infrastructure.Export;

public static class LinkedExportGenerators
{
    public static async Task<PreparedLinkedOutput> GenerateAsync(
        ProjectState snapshot, LinkedExportPackage package, string directory,
        FullTenderPackageExporter full, WorkbookReportExporter reports, CancellationToken token,
        CustomBreakdownTemplateService? templates = null)
    {
        // Every later step reads and changes the snapshot returned here, not the one passed in.
        snapshot = ExportWorkspaceInventory.Capture(snapshot, true);
        snapshot.QsProfile = snapshot.QsProfile with { Language = package.Language };
        // A non-null saved selection replaces the snapshot's template choice before any branch
        // runs, so every kind exports with it.
        if (JsonSerializer.Deserialize<CustomBreakdownTemplateSelection>(package.SettingsJson) is { } saved)
            snapshot.CustomBreakdownTemplate = saved;
        // Keeps only the QS packages whose ids are listed, so an empty id list leaves no packages
        // at all.
        if (snapshot.QuantitySurvey is { } scopedQs)
            scopedQs.Packages = scopedQs.Packages.Where(p => package.QuantitySurveyPackageIds.Contains(p.Id)).ToList();
        if (package.Kind is "QuantitySurvey" or "QuantitySurveySelected")
        {
            // A row survives only if the id list stored under its package's id contains it. A
            // package with no entry in the map ends up with zero rows.
            if (package.Kind == "QuantitySurveySelected" && snapshot.QuantitySurvey is { } selectedQs)
                selectedQs.Packages = selectedQs.Packages.Select(p => p with { Rows = p.Rows.Where(row => package.QuantitySurveyItemIds.GetValueOrDefault(p.Id)?.Contains(row.Id) == true).ToArray() }).ToList();
            var output = Directory.CreateDirectory(Path.Combine(directory, "outputs")).FullName;
            // The exporter is told the language is "ar" only when the profile language, copied
            // from the package above, equals that string exactly.
            var result = QuantitySurveyExportService.Export(snapshot, snapshot.QuantitySurvey?.Packages ?? [], output, snapshot.QsProfile.Language == "ar", token, null, package.Kind == "QuantitySurveySelected", false);
            return new(result.Folder, result.Workbooks.ToDictionary(path => Path.GetRelativePath(result.Folder, path), _ => ""));
        }
        if (package.Kind == "FullPackage")
        {
            // A checkpoint file in the target directory is passed with synchronization mode
            // switched on.
            var context = new PackageExportContext(Path.Combine(directory, "generation-checkpoint.json"), null, null, false) { IsSynchronization = true };
            var result = await full.ExportAsync(snapshot, directory, null, token, context);
            return new(result.PackageFolder, result.OutputSources) { Cells = result.OutputCells };
        }
        if (package.Kind == "CompanyBreakdown")
        {
            // The settings are read again here because this branch requires them: null settings or
            // a missing TemplateId stops the export with an error.
            var custom = JsonSerializer.Deserialize<CustomBreakdownTemplateSelection>(package.SettingsJson)
                ?? throw new InvalidOperationException("Saved company-template settings are missing.");
            if (custom.TemplateId is not { } templateId)
                throw new InvalidOperationException("The linked company template is unavailable.");
            snapshot.CustomBreakdownTemplate = custom;
            // When the caller supplies no template service, a default one is built over the local
            // data root.
            templates ??= new(LocalBridge.BridgePaths.DataRoot, new CustomBreakdownTemplateAnalyzer(new OpenXmlWorkbookProbeService(), null, null, null));
            var output = Directory.CreateDirectory(Path.Combine(directory, "outputs")).FullName;
            var result = await templates.ExportAsync(templateId, snapshot, Path.Combine(output, package.PrimaryFile), token);
            // A failed validation throws instead of returning, so the caller gets no new output to
            // replace the existing export.
            if (!result.Validation.Passed) throw new InvalidOperationException("Company workbook validation failed; the existing export is preserved.");
            return new(output, Directory.EnumerateFiles(output, "*", SearchOption.AllDirectories).ToDictionary(p => Path.GetRelativePath(output, p), _ => ""));
        }
        if (package.Kind == "Breakdown")
        {
            // Snapshots whose template holds pricing authority are refused here and must go
            // through the CompanyBreakdown or FullPackage paths.
            if (snapshot.CustomBreakdownTemplate.Authority == BreakdownPricingAuthority.TemplateAuthoritativePricing)
                throw new InvalidOperationException("Company-template standalone synchronization requires its validated template handler. Use a linked Full Package for company templates.");
            var output = Directory.CreateDirectory(Path.Combine(directory, "outputs")).FullName;
            var path = Path.Combine(output, package.PrimaryFile);
            var plan = QsExportPlan.Create(await QsExportPlan.SnapshotAsync(snapshot, token), package.Discipline, package.WorkStage, token, null, null);
            // An empty basis file name or BoQ directory is passed as null. Otherwise the name is
            // resolved under the output folder through LinkedExportStore.Child.
            var result = reports.ExportQsBreakdown(plan, path, package.Discipline, package.WorkStage, true, token, null, false, package.BasisFileName.Length == 0 ? null : LinkedExportStore.Child(output, package.BasisFileName), package.LinkedBoqDirectory.Length == 0 ? null : LinkedExportStore.Child(output, package.LinkedBoqDirectory));
            // The cell links are keyed by the workbook's path relative to the output folder, the
            // same form as the file map keys.
            return new(output, System.IO.Directory.EnumerateFiles(output, "*", System.IO.SearchOption.AllDirectories).ToDictionary(p => System.IO.Path.GetRelativePath(output, p), _ => "")) { Cells = new Dictionary<string, List<LinkedExportCell>> { [Path.GetRelativePath(output, result.WorkbookPath)] = LinkedExportMapping.Breakdown(snapshot, result.RateTargets) } };
        }
        if (package.Kind == "PricedBoqs")
        {
            var output = Directory.CreateDirectory(Path.Combine(directory, "outputs")).FullName;
            var result = SourcePreservingBoqLinker.Export(snapshot, output, null, null, token);
            return new(output, result.Files.ToDictionary(p => Path.GetRelativePath(output, p), _ => ""));
        }
        throw new InvalidOperationException("No verified synchronization generator is registered for this export format.");
    }
}

public static class LinkedExportMapping
{
    /// <summary>
    /// Targets whose id matches no mechanical or electrical item are skipped. An item with no
    /// source occurrences gives one cell with empty source fields and row 0; one with three
    /// occurrences gives three cells sharing the same output cell.
    /// </summary>
    public static List<LinkedExportCell> Breakdown(ProjectState state, IReadOnlyDictionary<Guid, BreakdownRateTarget> targets)
    {
        // ToDictionary throws if the same id appears in both the mechanical and electrical lists.
        var items = state.MechanicalItems.Concat(state.ElectricalItems).ToDictionary(i => i.Id);
        var cells = new List<LinkedExportCell>();
        foreach (var (id, target) in targets)
            if (items.TryGetValue(id, out var item))
            {
                if (item.SourceOccurrences.Count == 0) cells.Add(new(id, "", "", 0, target.SheetName, target.CellReference, target.Discipline));
                else cells.AddRange(item.SourceOccurrences.Select(source =>
                    new LinkedExportCell(id, source.SourceFile, source.SourceSheet, source.SourceRow,
                        target.SheetName, target.CellReference, target.Discipline)));
            }
        return cells;
    }
}
