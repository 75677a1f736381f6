/*
 * Lists the files that a project save or package export would contain; snapshot capture itself is
 * delegated to ProjectSaveSnapshot. ReadAsync walks a snapshot in a fixed order: integrity
 * validation, each linked source workbook with its planned priced copy, the generated breakdown,
 * identity checks, documents streamed in by the resolver, RFQ attachments, and then quantity
 * survey packages. The rows and issues collect in two local lists that the AddDocument callback
 * and ReportProgress share. ReportProgress sends copies of both lists to an optional progress
 * sink.
 */
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Persistence;

namespace RenriRio.Infrastructure.Export;

/// <summary>The workspace contents that a project save or package export would receive.</summary>
public static class ExportWorkspaceInventory
{
    /// <summary>
    /// Capture the live workspace data for a save or an export. The capture is a deep copy, so the
    /// package plan (includeExports) and the engineer's review decisions (includeUserReviewDecisions)
    /// are always part of it; only the quantity survey can be left out.
    /// </summary>
    public static ProjectState Capture(ProjectState state, bool includeQuantitySurvey = true,
        bool includeExports = true, bool includeUserReviewDecisions = true)
        => ProjectSaveSnapshot.Capture(state, includeQuantitySurvey);

    public static Task<ProjectState> CaptureInventoryAsync(
        ProjectState project,
        Func<Task> yield,
        CancellationToken token)
        => ProjectSaveSnapshot.CaptureInventoryAsync(project, yield, token);

    public static QuantitySurveyWorkspace? CaptureQuantitySurvey(QuantitySurveyWorkspace workspace)
        => ProjectSaveSnapshot.CaptureQuantitySurvey(workspace);

    /// <summary>
    /// Resolve the complete current workspace into export rows, together with the issues found on the way.
    /// </summary>
    public static async Task<ExportWorkspaceInventoryResult> ReadAsync(
        ProjectState snapshot,
        CancellationToken token,
        IProgress<ExportWorkspaceInventoryResult>? progress = null)
    {
        var files = new List<ExportWorkspaceFile>();
        var issues = new List<string>();
        // One timestamp is taken before any disk check and stamped on every row, so all rows from
        // a single read share the same check time.
        var checkedAt = DateTimeOffset.Now;
        bool integrity = true;

        // Only the three listed exception types become an issue and clear the integrity flag; any
        // other exception, including cancellation, propagates out of ReadAsync.
        try { Core.UseCases.DisciplineIntegrityGuard.ValidateProjectState(snapshot, token); }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or ArgumentException)
        {
            integrity = false;
            issues.Add(ex.Message);
        }

        var items = snapshot.MechanicalItems.Concat(snapshot.ElectricalItems).ToArray();
        // Occurrences are keyed case-insensitively by full path, and those without a source file
        // are dropped; indexing the lookup with an unknown path yields an empty sequence rather
        // than throwing.
        var occurrencesBySource = items
            .SelectMany(item => item.SourceOccurrences.Select(source => (item, source)))
            .Where(p => !string.IsNullOrWhiteSpace(p.source.SourceFile))
            .ToLookup(p => Path.GetFullPath(p.source.SourceFile!), StringComparer.OrdinalIgnoreCase);
        var sourcePaths = ExportSourceInventory.Paths(snapshot)
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray();
        // When several candidates share a path, only the first is kept, and it is used solely as a
        // fallback for the relative path.
        var candidates = snapshot.Candidates.GroupBy(c => c.File.FullPath, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        foreach (var path in sourcePaths)
        {
            token.ThrowIfCancellationRequested();
            var occurrences = occurrencesBySource[path].ToArray();
            // On an empty array FirstOrDefault returns a default tuple whose source is null, hence
            // the null-conditional. The relative path falls back from the first occurrence to the
            // candidate and then to the bare file name.
            string? relative = occurrences.FirstOrDefault().source?.SourceRelativePath;
            if (string.IsNullOrWhiteSpace(relative))
                relative = candidates.GetValueOrDefault(path)?.File.RelativePath ?? Path.GetFileName(path);
            // A location is claimed only if there is at least one occurrence and every occurrence
            // has a positive row and a sheet; rows 12 and 0 together give false.
            bool containsLocation = occurrences.Length > 0 &&
                occurrences.All(p => p.source.SourceRow > 0 && !string.IsNullOrWhiteSpace(p.source.SourceSheet));
            // Distinct discipline names are joined with " / "; a path with no occurrences gets an
            // empty string.
            string disciplines = string.Join(" / ", occurrences.Select(p => p.item.Discipline.ToString()).Distinct());
            bool exists = File.Exists(path);
            files.Add(new ExportWorkspaceFile(ExportDocumentCategory.WorkbookSource.PackageFolder(), Path.GetFileName(path),
                path, relative, "Workbook", disciplines, "", snapshot.PricingCurrency, exists, false,
                containsLocation, checkedAt,
                "Original workbook; output rate-cell validation is performed by the source-preserving exporter."));
            // A missing workbook still gets a row marked as not existing, plus an issue, but it
            // gets no priced-copy row.
            if (!exists) issues.Add("Missing source: " + path);
            if (exists)
            {
                // The priced copy is generated during export; it is not a second source link.
                files.Add(new ExportWorkspaceFile(ExportDocumentCategory.PricedWorkbook.PackageFolder(),
                    Path.GetFileName(path), path, relative, "Priced workbook", disciplines, "",
                    snapshot.PricingCurrency, Exists: true, Generated: true, containsLocation, checkedAt,
                    "Planned source-preserving priced copy; generated during export, not an additional source file."));
            }
            // Progress is reported only while the list holds at most two rows: an existing first
            // workbook gives 2 rows and a report, a missing first one gives 1 row and a report,
            // and a later existing workbook pushes the count past 2.
            if (files.Count <= 2) ReportProgress();
        }

        // The breakdown row appears only when there is at least one mechanical or electrical item,
        // and its file name goes through SafeName.
        if (items.Length > 0)
        {
            files.Add(new ExportWorkspaceFile(ExportDocumentCategory.GeneratedBreakdown.PackageFolder(),
                SafeName(snapshot.ProjectName) + " - MEP Price Breakdown.xlsx", "", "02 - Price Breakdown",
                "Generated workbook", string.Join(" / ", items.Select(i => i.Discipline).Distinct()), "", snapshot.PricingCurrency,
                Exists: true, Generated: true, MappingPresent: true, checkedAt,
                "One workbook with the current Mechanical and Electrical breakdown sheets."));
        }

        // Mismatch and Unknown are reported as issues only; neither clears the integrity flag.
        if (Core.UseCases.ProjectExportIdentity.Check(snapshot) is
            Core.UseCases.ProjectIdentityAgreement.Mismatch)
        {
            // The exception is only constructed, never thrown; its message becomes the issue text.
            issues.Add(new Core.UseCases.ProjectDataMismatchException(
                snapshot.QuantitySurvey.ProjectName, snapshot.ProjectName).Message);
        }
        else if (Core.UseCases.ProjectExportIdentity.Check(snapshot) is
            Core.UseCases.ProjectIdentityAgreement.Unknown)
            issues.Add("Legacy QS project identity is unavailable; review linked sources before full-package export.");
        // This report shows all workbook, breakdown and identity results before the resolver
        // starts, and publishedAt opens the 150 ms throttle window used by AddDocument.
        ReportProgress();
        long publishedAt = Environment.TickCount64;

        // Documents are added as the resolver recognizes them.
        var resolution = await new ProjectDocumentResolver(new Infrastructure.Workbooks.OpenXmlWorkbookProbeService())
            .ResolveAsync(snapshot, sourcePaths, token, null, false, null, AddDocument);

        // Planned RFQ requests that share a relative path (case-insensitive) produce a single row
        // from the first request, staged under "RFQ".
        foreach (var request in RfqExportOrganization.Plan(snapshot).DistinctBy(p => p.RelativePath, StringComparer.OrdinalIgnoreCase))
        {
            var record = request.Record;
            files.Add(new ExportWorkspaceFile(ExportDocumentCategory.ProcurementEvidence.PackageFolder(), Path.GetFileName(request.Source),
                request.Source, Path.Combine("RFQ", request.RelativePath),
                "Rfq", "", record.Recipient, "", File.Exists(request.Source),
                false, true, checkedAt, "Archived exact email attachment · " + record.Status + " · " + record.SynchronizationStatus));
        }

        // A null quantity survey yields no rows; package names are used in file names without
        // SafeName.
        foreach (var package in snapshot.QuantitySurvey?.Packages ?? [])
            files.Add(new ExportWorkspaceFile(ExportDocumentCategory.QuantitySurveyWorkbook.PackageFolder(),
                package.Name + " - Quantity Survey.xlsx", "", "05 - Quantity Surveys", "Quantity Survey",
                string.Join(" / ", package.Rows.Select(row => row.Discipline).Distinct()), "", snapshot.PricingCurrency,
                Exists: true, Generated: true, MappingPresent: true, checkedAt,
                "Existing independent QS package; current selection and QS-local edits are preserved."));

        // Exclusions are appended only after every row is built, so progress reports never include
        // them.
        foreach (var exclusion in resolution.ExcludedDocuments)
            issues.Add("Not included by export rules: " + exclusion.SourcePath + " — " + exclusion.Reason);

        // Source count: distinct source paths of non-generated rows, compared case-insensitively,
        // so a workbook also returned by the resolver counts once. Progress reports instead count
        // non-generated rows and pass zero exclusions, so their figures can differ from this one.
        return new ExportWorkspaceInventoryResult(files, issues,
            files.Where(f => !f.Generated).Select(f => f.SourcePath).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
            resolution.ExcludedDocuments.Count, integrity);

        // The resolver calls this for each recognized document, and it appends to the same files
        // list, so resolved documents sit after the breakdown row and before the RFQ rows.
        void AddDocument(ResolvedProjectDocument document)
        {
            token.ThrowIfCancellationRequested();
            // Workbook and breakdown documents found by the resolver are reclassified as quotation
            // sources; drawings and specifications keep their category (folder 03, where the
            // package exporter stages them); every other category becomes procurement evidence.
            var category = document.Category switch
            {
                ExportDocumentCategory.WorkbookSource or ExportDocumentCategory.GeneratedBreakdown
                    => ExportDocumentCategory.QuotationSource,
                ExportDocumentCategory.Drawing or ExportDocumentCategory.Specification => document.Category,
                _ => ExportDocumentCategory.ProcurementEvidence
            };
            // The supplier comes from the first matching rate application, otherwise from the
            // first quotation whose original path matches. Currency comes only from the quotation,
            // otherwise the project currency is used.
            var matchedQuotation = snapshot.SupplierQuotations.FirstOrDefault(q =>
                q.OriginalFilePath.Equals(document.SourcePath, StringComparison.OrdinalIgnoreCase));
            var matchedRate = snapshot.QuotationRateApplications.FirstOrDefault(q =>
                q.QuotationFile.Equals(document.SourcePath, StringComparison.OrdinalIgnoreCase));
            // The folder follows the remapped category, while the type label keeps the resolver's
            // original category name.
            files.Add(new ExportWorkspaceFile(category.PackageFolder(), Path.GetFileName(document.SourcePath),
                document.SourcePath, document.RelativePath, document.Category.ToString(), document.Discipline.ToString(),
                matchedRate?.SupplierName ?? matchedQuotation?.SupplierName ?? "",
                matchedQuotation?.Currency ?? snapshot.PricingCurrency, File.Exists(document.SourcePath), false,
                document.ExplicitAssociation, checkedAt, document.Evidence));
            // Publish progress at most once every 150 ms while documents are being resolved.
            if (Environment.TickCount64 - publishedAt >= 150) { ReportProgress(); publishedAt = Environment.TickCount64; }
        }

        void ReportProgress()
        {
            token.ThrowIfCancellationRequested();
            // Array copies are passed so that a listener never sees rows or issues added after the
            // report.
            progress?.Report(new(files.ToArray(), issues.ToArray(), files.Count(f => !f.Generated), 0, integrity));
        }
    }

    /// <summary>
    /// Every character that is invalid in a file name becomes '_' and the result is trimmed; for
    /// example "A/B" becomes "A_B". A result that is empty or whitespace falls back to "Project".
    /// </summary>
    private static string SafeName(string name)
    {
        string safe = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(safe) ? "Project" : safe;
    }
}
