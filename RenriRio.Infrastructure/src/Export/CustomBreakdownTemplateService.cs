/*
 * Keeps a library of company breakdown workbooks under the application-data folder. It holds a
 * JSON index (templates.json) and one copy of each workbook, named by template id and revision.
 * Every read-modify-write of the index runs under a single-slot semaphore. The index and the
 * workbook copies are written to temporary files and then moved over the target. Import and
 * replace analyze the source, assign id and revision, copy the file, save the index, and only then
 * delete the previous copy. Export, preview and placement planning work from templates whose
 * stored file hash and schema versions are still current.
 */
using System.IO;
using System.Text.Json;
using RenriRio.Core.Diagnostics;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Persistence;
using RenriRio.Infrastructure.Analysis.Dynamic;

namespace RenriRio.Infrastructure.Export;

/// <summary>
/// The semaphore belongs to the instance, so index updates are serialized only among callers that
/// share one instance of this service.
/// </summary>
public sealed class CustomBreakdownTemplateService
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads. The same options
    /// serve both the index file and the JSON round trip in Clone.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string root;
    private readonly string indexPath;
    private readonly CustomBreakdownTemplateAnalyzer analyzer;
    private readonly DynamicProjectAnalysisService dynamicAnalysis;
    /// <summary>
    /// Guards templates.json. SemaphoreSlim is not reentrant, so a method holding it must not call
    /// ListAsync, ResolveAsync or any other gated method.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public CustomBreakdownTemplateService(string applicationDataRoot, CustomBreakdownTemplateAnalyzer analyzer)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationDataRoot);
        // The folder is made absolute here, so later relative paths do not depend on the current
        // directory.
        root = Path.Combine(Path.GetFullPath(applicationDataRoot), "CustomBreakdownTemplates");
        indexPath = Path.Combine(root, "templates.json");
        this.analyzer = analyzer ?? throw new ArgumentNullException(nameof(analyzer));
        dynamicAnalysis = new DynamicProjectAnalysisService(new SqliteDynamicAnalysisRateSource(Path.Combine(applicationDataRoot, "Data", "mep-ralvino.db")));
    }

    /// <summary>
    /// Loads the index and repairs entries whose OriginalFileName has the internal stored-name
    /// shape. Repaired entries get a name built from the template Name. The index is written back
    /// only when at least one entry changed. The result is ordered by name, case-insensitive under
    /// the current culture.
    /// </summary>
    public async Task<IReadOnlyList<CustomBreakdownTemplateDefinition>> ListAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            var templates = await LoadUnsafeAsync(cancellationToken);
            var changed = false;
            foreach (var template in templates.Where(template => IsInternalStoredName(template.OriginalFileName) && !string.IsNullOrWhiteSpace(template.Name)))
            {
                // A WorkbookFormat such as ".xlsm" is used as the extension as it stands. A value
                // without a leading dot falls back to the stored copy's extension instead.
                var extension = template.Mapping.WorkbookFormat.StartsWith('.') ? template.Mapping.WorkbookFormat : Path.GetExtension(template.StoredFileName);
                template.OriginalFileName = template.Name + extension;
                changed = true;
            }
            if (changed)
                await SaveUnsafeAsync(templates, cancellationToken);
            return templates.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// The hash is computed and the slow analysis is run outside the gate, so other index
    /// operations are not blocked meanwhile. The cache lookup is repeated once the gate is taken
    /// again, because another import of the same file may have finished in between.
    /// </summary>
    public async Task<CustomTemplateCheckResult> ImportAsync(string sourcePath, string? name = null, CancellationToken cancellationToken = default)
    {
        using var timing = TemplatePerformanceTrace.Measure("template.import");
        var fingerprint = await CustomBreakdownTemplateAnalyzer.HashAsync(sourcePath, cancellationToken);
        await gate.WaitAsync(cancellationToken);
        try
        {
            var templates = await LoadUnsafeAsync(cancellationToken);
            var cached = templates.FirstOrDefault(template => template.SourceSha256.Equals(fingerprint, StringComparison.OrdinalIgnoreCase));
            if (cached is not null && await IsCurrentCacheAsync(cached, cancellationToken))
                return CachedResult(cached);
        }
        finally { gate.Release(); }

        // When no name is passed, the source file name without its extension is used.
        var check = await Task.Run(() => analyzer.AnalyzeAsync(sourcePath, name ?? Path.GetFileNameWithoutExtension(sourcePath), cancellationToken, false), cancellationToken);
        await gate.WaitAsync(cancellationToken);
        try
        {
            Directory.CreateDirectory(root);
            var templates = await LoadUnsafeAsync(cancellationToken);
            var cached = templates.FirstOrDefault(template => template.SourceSha256.Equals(fingerprint, StringComparison.OrdinalIgnoreCase));
            if (cached is not null && await IsCurrentCacheAsync(cached, cancellationToken)) return CachedResult(cached);
            // A hash match whose cache is stale keeps its id and gets the next revision. For
            // example, revision 3 becomes 4, so the stored name changes from "-r003" to "-r004"
            // and the old copy can be deleted below.
            check.Template.Id = cached?.Id ?? Guid.NewGuid();
            check.Template.Revision = (cached?.Revision ?? 0) + 1;
            check.Template.StoredFileName = StoredName(check.Template);
            // The copy is made before the index is saved. If the copy throws, the index still
            // describes the previous file.
            await CopyAtomicallyAsync(sourcePath, Path.Combine(root, check.Template.StoredFileName), cancellationToken);
            if (cached is null) templates.Add(check.Template);
            else templates[templates.IndexOf(cached)] = check.Template;
            await SaveUnsafeAsync(templates, cancellationToken);
            // The old copy is removed only after the new index is on disk, and only when its name
            // differs from the new one.
            if (cached is not null && !cached.StoredFileName.Equals(check.Template.StoredFileName, StringComparison.OrdinalIgnoreCase))
                TryDelete(Path.Combine(root, cached.StoredFileName));
            return check with { Template = check.Template };
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Rebuilds a check result from the stored mapping alone, without re-analysis. The two counts
    /// are the Mechanical and Electrical company layouts. The remaining positional values are fixed
    /// at 0, 0 and false, and the warnings come from the stored mapping.
    /// </summary>
    private static CustomTemplateCheckResult CachedResult(CustomBreakdownTemplateDefinition template)
        => new(template, template.Mapping.IsReady, template.Mapping.CompanyLayouts.Count(layout => layout.Discipline == MepDiscipline.Mechanical),
            template.Mapping.CompanyLayouts.Count(layout => layout.Discipline == MepDiscipline.Electrical), 0, 0, false, template.Mapping.Warnings);

    /// <summary>
    /// A cached entry counts as current only with adapter version 6, schema version 1, an existing
    /// stored copy, and a fresh hash of that copy equal to the recorded one. A null WorkbookSchema
    /// fails the check. Each call reads the whole file to hash it.
    /// </summary>
    private async Task<bool> IsCurrentCacheAsync(CustomBreakdownTemplateDefinition template, CancellationToken token)
        => template.Mapping.AdapterVersion == 6
            && template.WorkbookSchema?.Version == 1
            && File.Exists(SourcePath(template))
            && await CustomBreakdownTemplateAnalyzer.HashAsync(SourcePath(template), token).ConfigureAwait(false)
                == template.SourceSha256;

    /// <summary>
    /// Unlike ImportAsync, the analysis runs while the gate is held. The id and ImportedAtUtc are
    /// kept, the revision is bumped and ValidatedAtUtc is reset.
    /// </summary>
    public async Task<CustomTemplateCheckResult> ReplaceAsync(Guid id, string sourcePath, CancellationToken cancellationToken = default, bool useTemplateBooster = false)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            var templates = await LoadUnsafeAsync(cancellationToken);
            // SingleOrDefault also throws if two entries share the id.
            var existing = templates.SingleOrDefault(template => template.Id == id) ?? throw new KeyNotFoundException("The saved company template is no longer available.");
            var check = await Task.Run(() => analyzer.AnalyzeAsync(sourcePath, existing.Name, cancellationToken, useTemplateBooster), cancellationToken);
            check.Template.Id = id;
            check.Template.Revision = existing.Revision + 1;
            check.Template.ImportedAtUtc = existing.ImportedAtUtc;
            check.Template.ValidatedAtUtc = DateTimeOffset.UtcNow;
            // Because the revision always grows, the destination name always differs from the
            // existing copy. That holds even when sourcePath is that existing copy, as it is when
            // ReanalyzeAsync calls this.
            check.Template.StoredFileName = StoredName(check.Template);
            var destination = Path.Combine(root, check.Template.StoredFileName);
            await CopyAtomicallyAsync(sourcePath, destination, cancellationToken);
            templates[templates.IndexOf(existing)] = check.Template;
            await SaveUnsafeAsync(templates, cancellationToken);
            if (!existing.StoredFileName.Equals(check.Template.StoredFileName, StringComparison.OrdinalIgnoreCase))
                TryDelete(Path.Combine(root, existing.StoredFileName));
            return check with { Template = check.Template };
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// A mapping that is not ready is rejected before the gate is taken. Under the gate, the stored
    /// copy must still hash to the recorded value and must not raise a protected-worksheet warning
    /// on a fresh analysis.
    /// </summary>
    public async Task UpdateMappingAsync(Guid id, CustomBreakdownTemplateMapping mapping, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(mapping);
        if (!mapping.IsReady) throw new InvalidDataException("Complete the required item and Final Unit Rate anchors before using this mapping.");
        await gate.WaitAsync(cancellationToken);
        try
        {
            var templates = await LoadUnsafeAsync(cancellationToken);
            var template = templates.SingleOrDefault(item => item.Id == id) ?? throw new KeyNotFoundException("The saved company template is no longer available.");
            var source = SourcePath(template);
            if (await CustomBreakdownTemplateAnalyzer.HashAsync(source, cancellationToken) != template.SourceSha256) throw new InvalidDataException("Saved template changed. Re-analyze it first.");
            // The analysis here runs without the booster flag, and only its warnings are
            // inspected. The template's stored analysis is left untouched.
            if ((await analyzer.AnalyzeAsync(source, template.Name, cancellationToken, false)).Warnings.Any(w => w.Contains("protected worksheet", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Unprotect a company copy before confirming this template.");
            template.Mapping = mapping;
            template.ValidatedAtUtc = DateTimeOffset.UtcNow;
            await SaveUnsafeAsync(templates, cancellationToken);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Only Name changes, trimmed of surrounding whitespace. OriginalFileName and the stored file
    /// stay as they are.
    /// </summary>
    public async Task RenameAsync(Guid id, string name, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Enter a template name.", nameof(name));
        await gate.WaitAsync(cancellationToken);
        try
        {
            var templates = await LoadUnsafeAsync(cancellationToken);
            (templates.SingleOrDefault(item => item.Id == id) ?? throw new KeyNotFoundException("The saved company template is no longer available.")).Name = name.Trim();
            await SaveUnsafeAsync(templates, cancellationToken);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// The index is saved before the file is deleted. A delete that fails is swallowed and leaves
    /// an unreferenced file, never an entry without a file.
    /// </summary>
    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            var templates = await LoadUnsafeAsync(cancellationToken);
            var template = templates.SingleOrDefault(item => item.Id == id) ?? throw new KeyNotFoundException("The saved company template is no longer available.");
            templates.Remove(template);
            await SaveUnsafeAsync(templates, cancellationToken);
            TryDelete(Path.Combine(root, template.StoredFileName));
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Goes through ListAsync, so it takes the gate and may write the name repairs. A stored copy
    /// that has gone missing raises FileNotFoundException.
    /// </summary>
    public async Task<CustomBreakdownTemplateDefinition> ResolveAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var template = (await ListAsync(cancellationToken)).SingleOrDefault(item => item.Id == id)
            ?? throw new KeyNotFoundException("Select an available company template before exporting.");
        if (!File.Exists(Path.Combine(root, template.StoredFileName))) throw new FileNotFoundException("The saved company template file is unavailable.");
        return template;
    }

    /// <summary>
    /// Builds the path only and does not check that the file exists.
    /// </summary>
    public string SourcePath(CustomBreakdownTemplateDefinition template) => Path.Combine(root, template.StoredFileName);

    /// <summary>
    /// A stale template is re-analyzed first, which gives it a new revision and a new stored file.
    /// The setup read then uses the refreshed template's path.
    /// </summary>
    public async Task<(CustomBreakdownTemplateDefinition Template, WorkbookData Workbook)> LoadSetupAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var template = await ResolveAsync(id, cancellationToken);
        if (!await IsCurrentCacheAsync(template, cancellationToken))
            template = (await ReanalyzeAsync(id, cancellationToken, false)).Template;
        var workbook = await analyzer.ReadForSetupAsync(SourcePath(template), cancellationToken);
        if (!workbook.Succeeded) throw new InvalidDataException(workbook.FailureReason ?? "The company template could not be displayed safely.");
        if (workbook.Sheets.Count == 0) throw new InvalidDataException("The company template does not contain a readable worksheet.");
        return (template, workbook);
    }

    /// <summary>
    /// Runs the whole export on the thread pool so the caller's thread is not held by workbook I/O.
    /// </summary>
    public Task<CustomTemplateExportResult> ExportAsync(Guid id, ProjectState project, string outputPath, CancellationToken cancellationToken = default)
        => Task.Run(() => ExportCoreAsync(id, project, outputPath, cancellationToken), cancellationToken);

    /// <summary>
    /// Progress is reported as steps 1, 2, 3 and 5 of 6, at 10, 25, 55 and 92 percent. The
    /// destination is validated before any analysis work is done.
    /// </summary>
    private async Task<CustomTemplateExportResult> ExportCoreAsync(Guid id, ProjectState project, string outputPath, CancellationToken cancellationToken)
    {
        OperationExecution.Report("Preparing company template", "Loading validated template mapping", 10, 1, 6, "steps");
        PricingBasisWorkbookIntegrator.ValidateDestination(outputPath, null);
        using var timing = TemplatePerformanceTrace.Measure("template.export.total");
        // From here on, the export works on the value returned by Capture, and export eligibility
        // is applied to that value.
        project = ProjectSaveSnapshot.Capture(project, true, true, default);
        SourcePartitionRegistry.ApplyExportEligibility(project);
        // Unlike LoadSetupAsync, a stale template makes the export fail instead of triggering
        // re-analysis.
        var template = await ResolveCurrentAsync(id, cancellationToken);
        RequireCompanyLayout(template);
        OperationExecution.Report("Preparing analyses", "Resolving project pricing context", 25, 2, 6, "steps");
        DynamicAnalysisBatch batch;
        using (TemplatePerformanceTrace.Measure("template.dynamic-analysis"))
            batch = await dynamicAnalysis.BuildAsync(project, cancellationToken: cancellationToken);
        OperationExecution.Report("Writing company workbook", "Applying mapped items and source rates", 55, 3, 6, "steps");
        var result = await Task.Run(() => CustomBreakdownWorkbookAdapter.Export(SourcePath(template), template, project, outputPath, cancellationToken, batch), cancellationToken);
        OperationExecution.Report("Writing Pricing Basis", "Preserving pricing profile and links", 92, 5, 6, "steps");
        var pricingBasis = PricingBasisWorkbookIntegrator.Apply(result.WorkbookPath, project, token: cancellationToken);
        // A line describing the attached Pricing Basis sheet is appended to the adapter's
        // warnings.
        return result with { Warnings = [.. result.Warnings, $"{pricingBasis.SheetName}: {pricingBasis.CountryCode}/{pricingBasis.Language} country pack attached."] };
    }

    public Task<CustomTemplatePreviewResult> PreviewAsync(Guid id, ProjectState project, string previewFolder, CancellationToken cancellationToken = default)
        => Task.Run(() => PreviewCoreAsync(id, project, previewFolder, cancellationToken), cancellationToken);

    /// <summary>
    /// Works on a JSON clone, so trimming the item lists to a few samples does not change the
    /// caller's project. Each preview is written into its own folder named "Preview-" plus a fresh
    /// GUID. No progress is reported here.
    /// </summary>
    private async Task<CustomTemplatePreviewResult> PreviewCoreAsync(Guid id, ProjectState project, string previewFolder, CancellationToken cancellationToken)
    {
        var template = await ResolveCurrentAsync(id, cancellationToken);
        RequireCompanyLayout(template);
        var sample = Clone(project);
        SourcePartitionRegistry.ApplyExportEligibility(sample);
        sample.MechanicalItems = Representative(sample.MechanicalItems).ToList();
        sample.ElectricalItems = Representative(sample.ElectricalItems).ToList();
        Directory.CreateDirectory(previewFolder);
        // Falls back to ".xlsx" when WorkbookFormat has no leading dot.
        var extension = template.Mapping.WorkbookFormat.StartsWith('.') ? template.Mapping.WorkbookFormat : ".xlsx";
        var scope = Path.Combine(previewFolder, "Preview-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(scope);
        var path = Path.Combine(scope, Safe(project.ProjectName) + " - Template Preview" + extension);
        var batch = await dynamicAnalysis.BuildAsync(sample, cancellationToken: cancellationToken);
        var result = await Task.Run(() => CustomBreakdownWorkbookAdapter.Export(SourcePath(template), template, sample, path, cancellationToken, batch), cancellationToken);
        var pricingBasis = PricingBasisWorkbookIntegrator.Apply(result.WorkbookPath, sample, token: cancellationToken);
        return new CustomTemplatePreviewResult(result.WorkbookPath, template, result.Validation, [.. result.Warnings, $"{pricingBasis.SheetName}: {pricingBasis.CountryCode}/{pricingBasis.Language} country pack attached."]);
    }

    private async Task<CustomBreakdownTemplateDefinition> ResolveCurrentAsync(Guid id, CancellationToken token)
    {
        var template = await ResolveAsync(id, token);
        if (!await IsCurrentCacheAsync(template, token))
            throw new InvalidDataException("The saved template content or schema changed. Replace or re-analyze it before export.");
        return template;
    }

    /// <summary>
    /// Passes when the mapping is ready and has company layouts. A ready mapping with no layouts
    /// passes only if AnalysisStatus is exactly "Template ready" and WorkbookFingerprint matches
    /// SourceSha256, ignoring case. Every other case throws.
    /// </summary>
    private static void RequireCompanyLayout(CustomBreakdownTemplateDefinition template)
    {
        if (!template.Mapping.IsReady || (template.Mapping.CompanyLayouts.Count == 0
            && (!template.Mapping.AnalysisStatus.Equals("Template ready", StringComparison.Ordinal)
                || !template.Mapping.WorkbookFingerprint.Equals(template.SourceSha256, StringComparison.OrdinalIgnoreCase))))
            throw new InvalidDataException("Automatic template understanding could not identify a usable Description and Unit Rate structure in this workbook.");
    }

    /// <summary>
    /// Re-analyzes the stored copy through ReplaceAsync, then writes the OriginalFileName saved
    /// beforehand back into the index. Whatever name the re-analysis produced is therefore
    /// replaced. The gate is released between the two steps, and Single throws if the entry was
    /// deleted in that window.
    /// </summary>
    public async Task<CustomTemplateCheckResult> ReanalyzeAsync(Guid id, CancellationToken token = default, bool useTemplateBooster = false)
    {
        var template = await ResolveAsync(id, token);
        var originalFileName = template.OriginalFileName;
        var result = await ReplaceAsync(id, SourcePath(template), token, useTemplateBooster);
        await gate.WaitAsync(token);
        try
        {
            var templates = await LoadUnsafeAsync(token);
            var current = templates.Single(item => item.Id == id);
            current.OriginalFileName = originalFileName;
            result.Template.OriginalFileName = originalFileName;
            await SaveUnsafeAsync(templates, token);
            // Returns the instance read back from the index, not the one ReplaceAsync produced.
            return result with { Template = current };
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Builds a layout from a sample range and makes it the confirmed default for its discipline.
    /// Other layouts of that discipline lose their default flag. Any layout on the same sheet and
    /// block is replaced. The mapping is saved through UpdateMappingAsync, which repeats the hash
    /// and protection checks.
    /// </summary>
    public async Task ConfirmSampleAsync(Guid id, string sheetName, CompanyRange range, MepDiscipline discipline, CancellationToken token = default)
    {
        var setup = await LoadSetupAsync(id, token);
        // The sheet name must match exactly one sheet, or Single throws.
        var sheet = setup.Workbook.Sheets.Single(s => s.Name == sheetName);
        var layout = CompanyItemLayoutDetector.AnalyzeSample(sheet, range);
        layout.Discipline = discipline;
        layout.Confirmed = true;
        layout.IsDefault = true;
        if (layout.OldBlocks.Count == 0) layout.OldBlocks = [range];
        if (!layout.IsUsable) throw new InvalidDataException("This sample does not contain identifiable item fields, a component table, Direct Cost and Final Rate. Adjust the sample or open Advanced Setup.");
        var mapping = setup.Template.Mapping;
        var old = mapping.CompanyLayouts.FirstOrDefault(l => l.SheetName == sheetName && l.Discipline == discipline);
        // A previous layout for the same sheet and discipline passes on its OldBlocks, replacing
        // the sample-range default set above.
        if (old is not null) layout.OldBlocks = old.OldBlocks;
        foreach (var existing in mapping.CompanyLayouts.Where(l => l.Discipline == discipline)) existing.IsDefault = false;
        mapping.CompanyLayouts.RemoveAll(l => l.SheetName == sheetName && l.Block == layout.Block);
        mapping.CompanyLayouts.Add(layout);
        mapping.RequiresConfirmation = false;
        await UpdateMappingAsync(id, mapping, token);
    }

    /// <summary>
    /// Keeps only base tender scope items. Three or fewer are returned unchanged. Otherwise it
    /// picks the first item, then the first other item with a SizeOrCapacity (or the second item
    /// when none qualifies), then the unselected item with the most source occurrences. For A, B,
    /// C, D where only C has a size, the result is A, C, then whichever of B and D has more
    /// occurrences, with ties going to the earlier one.
    /// </summary>
    private static IEnumerable<BoqItem> Representative(IEnumerable<BoqItem> source)
    {
        var items = source.Where(item => item.IsBaseTenderScope).ToArray();
        if (items.Length <= 3) return items;
        var selected = new List<BoqItem> { items[0] };
        selected.Add(items.FirstOrDefault(item => !string.IsNullOrWhiteSpace(item.SizeOrCapacity) && !selected.Contains(item)) ?? items[1]);
        selected.Add(items.OrderByDescending(item => item.SourceOccurrences.Count).First(item => !selected.Contains(item)));
        return selected;
    }

    /// <summary>
    /// A serialize-deserialize round trip with the same options, so the result shares no object
    /// references with the input.
    /// </summary>
    private static ProjectState Clone(ProjectState project) => JsonSerializer.Deserialize<ProjectState>(JsonSerializer.Serialize(project, Json), Json)
        ?? throw new InvalidDataException("Project preview snapshot could not be created.");

    /// <summary>
    /// Caller must hold the gate. A missing index or a JSON null both give an empty list.
    /// </summary>
    private async Task<List<CustomBreakdownTemplateDefinition>> LoadUnsafeAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(indexPath)) return [];
        await using var stream = new FileStream(indexPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.Asynchronous | FileOptions.SequentialScan);
        return await JsonSerializer.DeserializeAsync<List<CustomBreakdownTemplateDefinition>>(stream, Json, cancellationToken) ?? [];
    }

    /// <summary>
    /// Caller must hold the gate. The uniquely named temp file is flushed with write-through and
    /// then moved over templates.json. Readers therefore see either the old or the new complete
    /// index.
    /// </summary>
    private async Task SaveUnsafeAsync(List<CustomBreakdownTemplateDefinition> templates, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(root);
        var temporary = indexPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous | FileOptions.WriteThrough))
        {
            await JsonSerializer.SerializeAsync(stream, templates, Json, cancellationToken);
            await stream.FlushAsync(cancellationToken);
        }
        File.Move(temporary, indexPath, true);
    }

    /// <summary>
    /// Copies into a uniquely named temp file beside the destination, then moves it into place. The
    /// finally block removes the temp file only when the move did not happen.
    /// </summary>
    private static async Task CopyAtomicallyAsync(string source, string destination, CancellationToken cancellationToken)
    {
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, FileOptions.Asynchronous | FileOptions.SequentialScan))
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await input.CopyToAsync(output, cancellationToken);
                await output.FlushAsync(cancellationToken);
            }
            File.Move(temporary, destination, true);
        }
        finally { TryDelete(temporary); }
    }

    /// <summary>
    /// For revision 7 and "Rates.XLSX" this gives the id's 32 hex digits followed by "-r007.xlsx".
    /// Revisions of 1000 and above take four digits.
    /// </summary>
    private static string StoredName(CustomBreakdownTemplateDefinition template)
        => template.Id.ToString("N") + "-r" + template.Revision.ToString("000") + Path.GetExtension(template.OriginalFileName).ToLowerInvariant();

    /// <summary>
    /// Recognizes the shape StoredName produces: the last "-r" sits at index 32, the part before it
    /// parses as an "N"-format GUID, and the part after it parses as an integer.
    /// </summary>
    private static bool IsInternalStoredName(string fileName)
    {
        var name = Path.GetFileNameWithoutExtension(fileName);
        var separator = name.LastIndexOf("-r", StringComparison.OrdinalIgnoreCase);
        return separator == 32 && Guid.TryParseExact(name[..separator], "N", out _) && int.TryParse(name[(separator + 2)..], out _);
    }

    /// <summary>
    /// Adds " (2)", " (3)" and so on before the extension until the path does not exist. For
    /// example, "Out.xlsx" becomes "Out (2).xlsx".
    /// </summary>
    private static string UniquePath(string folder, string name)
    {
        var path = Path.Combine(folder, name);
        var index = 2;
        while (File.Exists(path))
            path = Path.Combine(folder, Path.GetFileNameWithoutExtension(name) + $" ({index++})" + Path.GetExtension(name));
        return path;
    }

    /// <summary>
    /// Each character that is invalid in a file name becomes '_'. A blank result becomes "MEP
    /// Project".
    /// </summary>
    private static string Safe(string value)
    {
        foreach (var invalid in Path.GetInvalidFileNameChars()) value = value.Replace(invalid, '_');
        return string.IsNullOrWhiteSpace(value) ? "MEP Project" : value.Trim();
    }

    /// <summary>
    /// Swallows only IOException and UnauthorizedAccessException. Any other exception still
    /// propagates.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Returns null when the mapping is not ready or when the adapter finds no layout for the item
    /// and throws InvalidDataException.
    /// </summary>
    public static CompanyItemLayout? ResolvePreviewLayout(CustomBreakdownTemplateDefinition template, BoqItem item)
    {
        if (!template.Mapping.IsReady) return null;
        try
        {
            return CustomBreakdownWorkbookAdapter.ResolveCompanyLayout(item,
                CustomBreakdownWorkbookAdapter.EffectiveCompanyLayouts(template.Mapping.CompanyLayouts), []);
        }
        catch (InvalidDataException) { return null; }
    }

    /// <summary>
    /// Records on the project state which company layout each exported base-scope item will use,
    /// keyed by item id. Items with no resolvable layout go to the review list. When the mapping is
    /// not ready, every item goes to review.
    /// </summary>
    public async Task PreparePlacementAsync(Guid templateId, ProjectState state, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Single throws when the id is not in the library.
        var template = (await ListAsync(cancellationToken).ConfigureAwait(false)).Single(item => item.Id == templateId);
        var items = state.MechanicalItems.Concat(state.ElectricalItems)
            .Where(item => item.IsBaseTenderScope && item.ScopePackageIncludedInExport).ToArray();
        state.CustomBreakdownTemplate ??= new CustomBreakdownTemplateSelection();
        state.CustomBreakdownTemplate.TemplateId = templateId;
        var layouts = new Dictionary<Guid, string>();
        var review = new List<Guid>();
        if (template.Mapping.IsReady)
        {
            var effectiveLayouts = CustomBreakdownWorkbookAdapter.EffectiveCompanyLayouts(template.Mapping.CompanyLayouts);
            foreach (var item in items)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A second item with an already-seen id makes Add throw ArgumentException. That
                // item then lands in review instead of replacing the first entry.
                try { layouts.Add(item.Id, CustomBreakdownWorkbookAdapter.ResolveCompanyLayout(item, effectiveLayouts, [] ).Id); }
                catch (InvalidDataException) { review.Add(item.Id); }
                catch (ArgumentException) { review.Add(item.Id); }
            }
        }
        else review.AddRange(items.Select(item => item.Id));
        // The status is "Empty" with no items, "Ready" when nothing needs review, and
        // "NeedsReview" otherwise.
        state.CustomBreakdownTemplate.PlacementPlan = new CompanyPlacementPlan(template.SourceSha256, string.Empty, layouts, review,
            items.Length == 0 ? "Empty" : review.Count == 0 ? "Ready" : "NeedsReview", 0, string.Empty);
    }
}
