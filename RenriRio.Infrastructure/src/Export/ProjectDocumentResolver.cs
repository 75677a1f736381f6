/*
 * Finds the non-BOQ documents that belong to a project (MEP drawings, specifications, quotations
 * and price lists) and writes each finding into the project's document classification registry.
 * Quotation files linked to selected rates are accepted first. Then either the whole root folder
 * is walked or only the already registered paths are rechecked. Each file is hashed, classified by
 * its path and, if needed, by extracted PDF, Word or workbook text, with OCR as a fallback, and
 * hashed again so that files changing mid-read are rejected. Accepted results are merged per path,
 * upserted into the registry, and returned with the count of scanned files, the OCR count and an
 * issue list.
 */
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using System.IO.Compression; using System.Xml.Linq; using UglyToad.PdfPig;
using RenriRio.Core.Diagnostics;
using RenriRio.Infrastructure.Import;
using RenriRio.Infrastructure.Packaging;
using RenriRio.Infrastructure.Workbooks;
using System.Security.Cryptography;

namespace RenriRio.Infrastructure.Export;

/// <summary>
/// Discovers and resolves non-BOQ source documents in the selected project.
/// File-name and folder signals are only an initial candidate filter; candidates are opened
/// and inspected (content and bounded OCR for image PDFs) before acceptance.
/// </summary>
public sealed class ProjectDocumentResolver
{
    /// <summary>
    /// The workbook reader is used only to pull cell text from .xlsx and .xlsm files during content
    /// classification.
    /// </summary>
    public ProjectDocumentResolver(OpenXmlWorkbookProbeService workbookReader) => _workbookReader = workbookReader;

    /// <summary>
    /// Resolves against the project root itself; a null scope means no sub-folder restriction and
    /// no scoped relative paths.
    /// </summary>
    public Task<ProjectDocumentResolution> ResolveAsync(
        ProjectState state, IReadOnlyCollection<string> excludedPaths, CancellationToken cancellationToken = default,
        PackageManifest? manifest = null, bool forceRescan = false,
        IProgress<(int Completed, int Total, string CurrentFile)>? progress = null,
        Action<ResolvedProjectDocument>? onResolved = null)
        => ResolveScopedAsync(null, state, excludedPaths, cancellationToken, manifest, forceRescan, progress, onResolved);

    /// <summary>
    /// Mutates state.DocumentClassifications, both by adding explicit entries and by the final
    /// upsert. The returned resolution is built from the in-memory resolved map. onResolved fires
    /// once per newly classified file during the scan, before any merging.
    /// </summary>
    internal async Task<ProjectDocumentResolution> ResolveScopedAsync(
        string? scopedRoot, ProjectState state, IReadOnlyCollection<string> excludedPaths,
        CancellationToken cancellationToken, PackageManifest? manifest, bool forceRescan = false,
        IProgress<(int Completed, int Total, string CurrentFile)>? progress = null,
        Action<ResolvedProjectDocument>? onResolved = null)
    {
        // Project selection is the discovery root. We do not assume every document is in Downloads.
        string? projectPath = FirstExistingDirectory(state.OriginalProjectRoot, state.RootFolder);
        // A scoped root is used only when it is non-blank and exists; otherwise the method
        // silently falls back to the project root.
        bool scoped = !string.IsNullOrWhiteSpace(scopedRoot) && Directory.Exists(scopedRoot);
        // The root is chosen in order: a scoped root that exists, then the original project root or
        // the project's root folder, then a "Demo data" folder beside the executable, then the current
        // directory. The later fallbacks mean a run with no project still scans somewhere.
        string root = scoped ? Path.GetFullPath(scopedRoot!) : projectPath is not null && Directory.Exists(projectPath)
            ? Path.GetFullPath(projectPath)
            : FirstExistingDirectory(Path.Combine(AppContext.BaseDirectory, "Demo data"), Directory.GetCurrentDirectory()) ?? Directory.GetCurrentDirectory();
        // Exclusions are compared as full paths ignoring case, so a relative or differently cased
        // excluded path still blocks the same file.
        HashSet<string> excluded = new(excludedPaths.Select(Path.GetFullPath), StringComparer.OrdinalIgnoreCase);
        // Keyed by full path; a later Accept for the same file replaces the earlier entry, so scan
        // results overwrite the linked-quotation entry for that path.
        Dictionary<string, ResolvedProjectDocument> resolved = new(StringComparer.OrdinalIgnoreCase);
        List<ExcludedExportDocument> issues = new();
        // Every accepted document gets confidence 1 and ExplicitAssociation true. Excluded paths
        // are dropped here, so no phase can reintroduce them.
        void Accept(string file, ExportDocumentCategory category, MepDiscipline discipline, string evidence)
        {
            string normalized = Path.GetFullPath(file);
            if (excluded.Contains(normalized)) return;
            // Files outside the root keep only their file name as the relative path.
            string relative = IsBelow(normalized, root) ? Path.GetRelativePath(root, normalized) : Path.GetFileName(normalized);
            resolved[normalized] = new ResolvedProjectDocument(normalized, relative, category, discipline, 1m, evidence, true);
        }

        // Another version's designation, price-list, manifest and available-document phases are kept out
        // (ProjectDocumentResolver.OtherVersion.cs); nothing here sets their data, so manifest is not read.
        // 1. Existing source documents already linked to imported project/vendor content.
        HashSet<Guid> selectedBoqIds = state.MechanicalItems.Concat(state.ElectricalItems)
            .Where(item => item.SelectedForRfq)
            .Select(item => item.Id).ToHashSet();
        // Seeded with suppliers of all BOQ items, selected or not, plus every supplier named in
        // applied quotation rates, trimmed and compared ignoring case.
        HashSet<string> activeVendors = state.MechanicalItems.Concat(state.ElectricalItems).Select(item => item.Supplier)
            .Concat(state.QuotationRateApplications.Select(item => item.SupplierName)).Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A quotation qualifies only if its original file still exists and it either has a
        // selected line or has had its rates applied to the project.
        foreach (SupplierQuotationRecord quotation in state.SupplierQuotations.Where(quotation => File.Exists(quotation.OriginalFilePath) &&
                 (quotation.Lines.Any(line => line.IsSelected) || state.QuotationRateApplications.Any(application => application.QuotationId == quotation.Id))))
            Accept(quotation.OriginalFilePath, ExportDocumentCategory.Quotation, MepDiscipline.Unknown, "Linked quotation with selected MEP rate evidence");
        // This is built from documents already accepted at this point, so only the quotation phase
        // above contributes ids to it.
        HashSet<Guid> availableBoqIds = [.. resolved.Values.SelectMany(entry => entry.RelatedIds.Values.SelectMany(ids => ids))];
        // Adds trimmed supplier names of items selected for RFQ to the active set.
        foreach (BoqItem item in state.MechanicalItems.Concat(state.ElectricalItems))
            if (item.SelectedForRfq && !string.IsNullOrWhiteSpace(item.Supplier))
                activeVendors.Add(item.Supplier.Trim());
        // An RFQ makes its suppliers active when any of its items covers at least one selected BOQ
        // item.
        foreach (RfqRecord rfq in state.Rfqs.Where(rfq => rfq.Items.SelectMany(item => item.BoqItemIds).Any(selectedBoqIds.Contains)))
            foreach (VendorRecord vendor in state.Vendors.Where(vendor => rfq.VendorIds.Contains(vendor.Id)))
                _ = activeVendors.Add(vendor.SupplierName.Trim());
        // A vendor's prices are the quotation rates applied under its name.
        foreach (VendorRecord vendor in state.Vendors.Where(vendor => activeVendors.Contains(vendor.SupplierName)))
            availableBoqIds.UnionWith(state.QuotationRateApplications.Where(price => string.Equals(price.SupplierName, vendor.SupplierName, StringComparison.OrdinalIgnoreCase)
                && selectedBoqIds.Contains(price.BoqItemId)).Select(price => price.BoqItemId));
        // All mechanical and electrical items, selected or not, are used for reference matching
        // and discipline lookup.
        RenriRio.Core.Domain.BoqItem[] activeItems = state.MechanicalItems.Concat(state.ElectricalItems).ToArray();
        // Price-source and quotation references of the active items relate commercial documents to the project.
        string[] activeReferences = activeItems.SelectMany(item => new[] { item.PriceSourceReference, item.PriceSourceVendor })
            .Concat(state.QuotationRateApplications.SelectMany(item => new[] { item.QuotationReference, item.SupplierName }))
            .Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value!)
            .Where(value => value.Length >= 3).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // With an empty registry the whole root is discovered. Once anything is registered, only
        // the registered paths are re-verified and new files in the folder are not picked up.
        bool scanWholeFolder = state.DocumentClassifications.Count == 0;
        // Discovered files are filtered by supported extension, generated or temporary name and
        // the package manifest name, then sorted by file name. Only the first 10,000 are kept, so
        // the cut is alphabetical rather than by folder order.
        string[] filePaths = scanWholeFolder
            ? EnumerateFilesSafe(root, cancellationToken, issues).Where(file => Supported.Contains(Path.GetExtension(file))
                && !IsGeneratedOrTemporary(file) && !file.EndsWith(ExportPackageLayout.ManifestFileName, StringComparison.OrdinalIgnoreCase))
                .OrderBy(file => Path.GetFileName(file), StringComparer.OrdinalIgnoreCase).Take(10000).ToArray()
            : state.DocumentClassifications.Select(entry => entry.CanonicalPath).Where(File.Exists)
                .Where(file => Supported.Contains(Path.GetExtension(file))).ToArray();
        // At this point resolved holds only the linked quotation files. Those below the root that
        // are not yet registered are added as selected entries with their hash and size.
        if (!scanWholeFolder)
        {
            // Explicitly selected documents below the root are registered so re-verification keeps them.
            var existing = state.DocumentClassifications.Select(entry => entry.CanonicalPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (ResolvedProjectDocument document in resolved.Values.Where(document =>
                         document.ExplicitAssociation && ProjectDocumentResolver.IsBelow(document.SourcePath, root) && !existing.Contains(document.SourcePath)))
                state.DocumentClassifications.Add(new ProjectDocumentClassification
                {
                    CanonicalPath = document.SourcePath, LastVerifiedProjectRelativePath = document.RelativePath, Extension = Path.GetExtension(document.SourcePath),
                    FileSize = new FileInfo(document.SourcePath).Length, ContentHash = FileHash(document.SourcePath),
                    ClassifiedAtUtc = DateTimeOffset.UtcNow, Category = document.Category.ToString(), Status = "ExplicitSelectedExport",
                    Confidence = document.Confidence, Discipline = MepDiscipline.Unknown, Evidence = document.Evidence,
                    Selected = true,
                    BoqItemIds = document.RelatedIds.TryGetValue("boq", out var boq) ? boq : [],
                    SupplierQuotationId = document.RelatedIds.TryGetValue("quotation", out var quotation) ? quotation.FirstOrDefault() : null,
                    RfqId = document.RelatedIds.TryGetValue("rfq", out var rfq) ? rfq.FirstOrDefault() : null,
                });
        }
        // total is the count of candidate files and is also reported back as the scanned-document
        // count.
        int total = filePaths.Length;
        int completed = 0;
        int ocrDocuments = 0;
        // Holds one classification per candidate path; it is keyed by the raw path string.
        var classifications = new Dictionary<string, ProjectDocumentClassification?>(filePaths.Length, StringComparer.OrdinalIgnoreCase);
        // Stems are full paths without an extension, taken only from .dwg and .dxf files. For
        // example, C:\P\A-101.dwg makes C:\P\A-101.pdf a CAD sibling, but a .dwf alone does not.
        HashSet<string> cadStems = filePaths.Where(p => Path.GetExtension(p).Equals(".dwg", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(p).Equals(".dxf", StringComparison.OrdinalIgnoreCase))
            .Select(p => Path.ChangeExtension(Path.GetFullPath(p), null)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (string path in filePaths)
        {
            // Cancellation is checked per file, so a stop takes effect between files rather than
            // mid-classification.
            cancellationToken.ThrowIfCancellationRequested();
            FileInfo file;
            string hash;
            try
            {
                file = new FileInfo(path);
                // The pre-read hash is compared after classification to detect files that changed
                // while they were being read.
                hash = FileHash(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                issues.Add(new ExcludedExportDocument(path, "Source document changed while being read; it was not selected. " + ex.Message));
                continue;
            }
            ProjectDocumentClassification? entry;
            try
            {
                // A PDF that shares its name with a CAD drawing in the same folder is treated as that drawing.
                bool isDrawingExtension = new[] { ".dwg", ".dxf", ".dwf" }.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
                // Drawing extensions count as their own CAD identity, so a CAD file is accepted as
                // a drawing on path evidence alone.
                bool cadSibling = isDrawingExtension ||
                    (Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase) &&
                     cadStems.Contains(Path.ChangeExtension(Path.GetFullPath(path), null)));
                var classification = await ClassifyAsync(path, root, activeReferences, cancellationToken, cadSibling);
                // A mismatch means the content classified may not be the content stored. The file
                // is reported and skipped rather than registered with a stale hash.
                if (FileHash(path) != hash)
                {
                    issues.Add(new ExcludedExportDocument(path, "Source document changed during export — rerun to use the final version. Not selected this run to preserve the clean-room and story accuracy."));
                    continue;
                }
                // The registry's relative path is scope-relative only when the file is under the
                // scoped root; otherwise it is just the file name.
                string text = (scopedRoot is not null && IsBelow(path, scopedRoot)) ? Path.GetRelativePath(scopedRoot, path) : Path.GetFileName(path);
                string normalizedQuotationText = TextNormalizer.Normalize(Path.GetFileNameWithoutExtension(path));
                // Commercial evidence comes from quote words in the name or relative path, or from
                // an active reference appearing in the file-name stem. Both sides are normalized
                // before comparing.
                bool commercialQuotationEvidence = TextNormalizer.ContainsPhrase(text, "quotation") || TextNormalizer.ContainsPhrase(text, "quote") || TextNormalizer.ContainsPhrase(text, "offer")
                    || activeReferences.Any(reference => reference.Length >= 3 && normalizedQuotationText.Contains(TextNormalizer.Normalize(reference), StringComparison.Ordinal));
                // A Quotation or PriceList result is discarded without such name evidence, so a
                // content match alone never registers a commercial document.
                ExportDocumentCategory? category = classification.Category is ExportDocumentCategory.Quotation or ExportDocumentCategory.PriceList && !commercialQuotationEvidence
                    ? null : classification.Category;
                MepDiscipline discipline = classification.Discipline;
                // Rejected files are reported with the classifier's own evidence text as the
                // reason.
                if (category is null) { issues.Add(new ExcludedExportDocument(path, classification.Evidence)); continue; }
                // Entries are selected and marked Classified. ExtractionMethod records OCR with
                // the provider and cache folder name; otherwise it is chosen by extension alone,
                // native text for PDFs and direct text or XML extraction for everything else.
                entry = new ProjectDocumentClassification
                {
                    CanonicalPath = Path.GetFullPath(path), LastVerifiedProjectRelativePath = text, Extension = Path.GetExtension(path).ToLowerInvariant(), FileSize = file.Length,
                    LastWriteTimeUtc = file.LastWriteTimeUtc,
                    ContentHash = hash, ClassifiedAtUtc = DateTimeOffset.UtcNow, Category = category.Value.ToString(), Status = "Classified", Confidence = classification.Confidence,
                    Discipline = discipline, Evidence = classification.Evidence, Selected = true, ExtractionMethod = classification.UsedOcr
                        ? $"OCR — {new WindowsPriceListOcrProvider(OcrCacheRoot).Name} — cache {Path.GetFileName(OcrCacheRoot)}"
                        : (!Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase) ? "direct text/XML extraction" : "native PDF text"),
                };
                if (classification.UsedOcr) ocrDocuments++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                issues.Add(new ExcludedExportDocument(path, "Unreadable/unsupported document: " + ex.Message));
                continue;
            }
            // Stored here; entries that reached this point have a non-null category.
            classifications[path] = entry;
            // The callback copy falls back to the canonical path when no relative path was
            // recorded.
            ResolvedProjectDocument? resolvedEntry = entry is null ? null : new ResolvedProjectDocument(
                entry.CanonicalPath, entry.LastVerifiedProjectRelativePath ?? entry.CanonicalPath, Enum.Parse<ExportDocumentCategory>(entry.Category),
                entry.Discipline,
                entry.Confidence, entry.Evidence, true);
            if (resolvedEntry is not null && onResolved is not null) onResolved(resolvedEntry);
            int done = ++completed;
            // Progress is reported every 25 files and on the last one. For example, with 60 files,
            // reports are sent at 25, 50 and 60.
            if (progress is not null && ((done % 25) == 0 || done == total))
                progress.Report((done, total, total == 0 ? "No supported source documents found yet" : (entry?.LastVerifiedProjectRelativePath ?? Path.GetFileName(path))));
        }

        // Keep the most confident, most recently verified classification per canonical path.
        List<ProjectDocumentClassification> merged = [.. classifications.Values.Where(entry => entry is not null).Select(entry => entry!)
            .GroupBy(entry => entry.CanonicalPath, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(entry => entry.Confidence).ThenByDescending(entry => entry.ClassifiedAtUtc).First())];
        foreach (ProjectDocumentClassification entry in merged)
        {
            // Only entries whose category parses back to the enum and whose discipline is a
            // defined value are accepted into resolved.
            if (Enum.TryParse<ExportDocumentCategory>(entry.Category, out var category) && Enum.IsDefined(entry.Discipline))
                Accept(entry.CanonicalPath, category, entry.Discipline, entry.Evidence);
        }

        // Everything up to the registry upsert below runs under a lock on the resolved map.
        lock (resolved)
        {
        // Looks up a BOQ item's discipline among the active items; unknown ids yield Unknown.
        MepDiscipline BoqItemDiscipline(Guid boqItemId)
            => activeItems.FirstOrDefault(item => item.Id == boqItemId)?.Discipline ?? MepDiscipline.Unknown;
        MepDiscipline RfqDiscipline(Guid rfqId)
            => state.Rfqs.FirstOrDefault(item => item.Id == rfqId)?.Discipline ?? MepDiscipline.Unknown;
        // A known current discipline wins. Otherwise the first known discipline among related BOQ
        // items is used, then among related RFQs, and Unknown remains if none is found.
        MepDiscipline ResolveIdentityDiscipline(ResolvedProjectDocument document, MepDiscipline current)
        {
            if (current != MepDiscipline.Unknown) return current;
            if (document.RelatedIds.TryGetValue("boq", out List<Guid>? boqIds))
                foreach (Guid boqItemId in boqIds)
                    if (BoqItemDiscipline(boqItemId) is var found && found != MepDiscipline.Unknown) return found;
            if (document.RelatedIds.TryGetValue("rfq", out List<Guid>? relatedRfqIds))
                foreach (Guid rfqId in relatedRfqIds)
                    if (RfqDiscipline(rfqId) is var found && found != MepDiscipline.Unknown) return found;
            return MepDiscipline.Unknown;
        }

        // One entry per physical document, keeping the most useful category
        // (Drawing > Specification > Quotation/Price list > Background drawing > other).
        Dictionary<string, ResolvedProjectDocument> finalDocuments = resolved.Values.GroupBy(entry => entry.SourcePath, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.OrderByDescending(entry => entry.Category is ExportDocumentCategory.Drawing ? 5 :
            entry.Category is ExportDocumentCategory.Specification ? 4 : entry.Category is ExportDocumentCategory.Quotation or ExportDocumentCategory.PriceList ? 3 :
            entry.Category is ExportDocumentCategory.BackgroundDrawing ? 2 : 1).ThenByDescending(entry => entry.RelativePath).First(), StringComparer.OrdinalIgnoreCase);
        // The full paths of the documents that survive the final merge.
        var survivingIds = finalDocuments.Values.Select(entry => Path.GetFullPath(entry.SourcePath)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Removes registry entries not matching a surviving full path whose stored path text
        // equals a surviving document's relative or source path. Those entries' paths resolve
        // against the current directory in GetFullPath, so they are replaced by the full-path
        // entry written below.
        state.DocumentClassifications.RemoveAll(entry => !survivingIds.Contains(Path.GetFullPath(entry.CanonicalPath)) && finalDocuments.Values.Any(resolved => string.Equals(resolved.RelativePath, entry.CanonicalPath, StringComparison.OrdinalIgnoreCase) || string.Equals(resolved.SourcePath, entry.CanonicalPath, StringComparison.OrdinalIgnoreCase)));
        // Upserts one registry entry per surviving document, reusing the last entry registered for
        // the same full path.
        foreach (ResolvedProjectDocument entry in finalDocuments.Values)
        {
            string path = Path.GetFullPath(entry.SourcePath);
            // With no registry entry, a RegistryRestored entry with Selected false is synthesized.
            // Selection for such documents then depends only on the vendor or quotation rules
            // below.
            ProjectDocumentClassification existing = state.DocumentClassifications
                .LastOrDefault(item => string.Equals(item.CanonicalPath, path, StringComparison.OrdinalIgnoreCase)) ?? new ProjectDocumentClassification { CanonicalPath = path, LastVerifiedProjectRelativePath = entry.RelativePath, Extension = Path.GetExtension(path), FileSize = new FileInfo(path).Length, ContentHash = FileHash(path), ClassifiedAtUtc = DateTimeOffset.UtcNow, Category = entry.Category.ToString(), Status = "RegistryRestored", Confidence = Math.Max(entry.Confidence, .95m), Discipline = entry.Discipline, Evidence = entry.Evidence, Selected = false };
            // Holds only when at least one related BOQ id is an item currently selected for RFQ.
            bool hasSelectedBoqRelationship = entry.RelatedIds.TryGetValue("boq", out List<Guid>? relatedBoq) && relatedBoq.Any(selectedBoqIds.Contains);
            // Holds when a related vendor id belongs to a vendor whose supplier name is in the
            // active set.
            bool selectedVendor = entry.RelatedIds.TryGetValue("vendor", out List<Guid>? relatedVendor) && relatedVendor.Any(id => state.Vendors.Any(vendor => vendor.Id == id && activeVendors.Contains(vendor.SupplierName)));
            // Checks the stored relative path, or the new one, for supplier or vendor wording.
            bool supplierLabel = ProjectDocumentResolver.ContainsAny(TextNormalizer.Normalize(existing.LastVerifiedProjectRelativePath ?? entry.RelativePath), ["supplier", "suppliers", "vendor", "vendors"]);
            // A quotation response counts when related quotation ids intersect the available BOQ
            // ids, or when a rate application from this exact file covers an available BOQ item
            // directly or through its RFQ line.
            bool selectedQuotationResponse = entry.Category == ExportDocumentCategory.Quotation
                && (entry.RelatedIds.TryGetValue("quotation", out List<Guid>? quoteIds) && quoteIds.Any(availableBoqIds.Contains)
                    || state.QuotationRateApplications.Any(application => string.Equals(application.QuotationFile, path, StringComparison.OrdinalIgnoreCase)
                        && (availableBoqIds.Contains(application.BoqItemId) || state.Rfqs.SelectMany(rfq => rfq.Items).Any(line => line.Id == application.RfqItemId && line.BoqItemIds.Any(availableBoqIds.Contains)))));
            // Confidence is raised to at least .95, so .88 becomes .95 while 1 stays 1. BOQ ids
            // are kept only with a selected relationship. The quotation id is kept only for a
            // qualifying response.
            ProjectDocumentClassification updated = existing with
            {
                CanonicalPath = path,
                LastVerifiedProjectRelativePath = entry.RelativePath,
                Category = entry.Category.ToString(),
                Confidence = Math.Max(entry.Confidence, .95m),
                Discipline = entry.Discipline == MepDiscipline.Unknown ? ResolveIdentityDiscipline(entry, existing.Discipline) : entry.Discipline,
                Evidence = "Evidence phase: " + entry.Evidence,
                StudyId = entry.RelatedIds.TryGetValue("study", out List<Guid>? studyIds) && studyIds.Count > 0 ? studyIds[0].ToString() : null,
                BoqItemIds = hasSelectedBoqRelationship ? entry.RelatedIds["boq"] : [],
                SupplierQuotationId = selectedQuotationResponse && entry.RelatedIds.TryGetValue("quotation", out List<Guid>? quotationIds) ? quotationIds.FirstOrDefault() : null,
                RfqId = entry.RelatedIds.TryGetValue("rfq", out List<Guid>? rfqIds) ? rfqIds.FirstOrDefault() : null,
                Selected = entry.ExplicitAssociation && (existing.Selected || selectedVendor || (selectedQuotationResponse && supplierLabel)),
            };
            // Only the last matching entry is replaced; earlier duplicates for the same path are
            // left as they are.
            int index = state.DocumentClassifications.FindLastIndex(item => string.Equals(item.CanonicalPath, path, StringComparison.OrdinalIgnoreCase));
            if (index < 0) state.DocumentClassifications.Add(updated); else state.DocumentClassifications[index] = updated;
        }
        }
        // The returned list comes from resolved directly. It prefers a Drawing entry per path,
        // then the longest relative path, which differs from the tie-break used for the registry
        // merge.
        List<ResolvedProjectDocument> outputDocuments = [.. resolved.Values.GroupBy(document => document.SourcePath, StringComparer.OrdinalIgnoreCase).Select(group => group.OrderByDescending(document => document.Category == ExportDocumentCategory.Drawing).ThenByDescending(document => document.RelativePath.Length).First())];
        // Reports the candidate count as scanned, zero for the second count, the OCR count and
        // every issue collected.
        return new ProjectDocumentResolution([.. outputDocuments], total, 0, ocrDocuments) { ExcludedDocuments = issues };
    }

    /// <summary>
    /// A null Category means the file was rejected; Evidence then carries the reason.
    /// </summary>
    private sealed record Classification(ExportDocumentCategory? Category, MepDiscipline Discipline, decimal Confidence, string Evidence, bool UsedOcr);

    /// <summary>
    /// Rules run cheapest first. Path exclusions come first, then path-only drawing and
    /// specification checks, then content extraction, then content-based drawing, specification,
    /// quotation and price-list checks. The first rule that matches decides.
    /// </summary>
    private async Task<Classification> ClassifyAsync(string path, string root, IReadOnlyCollection<string> activeReferences, CancellationToken cancellationToken, bool cadSibling = false)
    {
        using var timing = RenriRio.Core.Diagnostics.PipelineTiming.Measure("Document classification");
        string relative = Path.GetRelativePath(root, path);
        string normalizedPath = TextNormalizer.Normalize(relative);
        // Civil, architectural/landscape and contract/invoice/correspondence paths are automatic exclusions.
        if (ContainsAny(normalizedPath, CivilExclusions)) return new(null, MepDiscipline.Unknown, 0, "Excluded non-MEP path", false);
        string ext = Path.GetExtension(path).ToLowerInvariant();
        bool hasMepPath = ContainsAny(normalizedPath, MepTerms);
        bool drawingPath = ContainsAny(normalizedPath, DrawingTerms) || new[] { ".dwg", ".dxf", ".dwf" }.Contains(ext, StringComparer.OrdinalIgnoreCase);
        bool specPath = ContainsAny(normalizedPath, SpecTerms) || ContainsAny(normalizedPath, ["technical", "specs", "specifications"]);
        // Vendor wording only widens OCR eligibility; it never decides a category on its own.
        bool vendorPath = ContainsAny(normalizedPath, ["supplier", "suppliers", "vendor", "vendors", "quotation", "price list", "مورد", "أسعار"]);
        MepDiscipline pathDiscipline = Discipline(normalizedPath);
        // A drawing path needs an MEP signal, a CAD identity or a path discipline. Evidence text
        // distinguishes an MEP path from a CAD identity.
        if (drawingPath && (hasMepPath || cadSibling || pathDiscipline != MepDiscipline.Unknown)) return new(ExportDocumentCategory.Drawing, pathDiscipline, .9m, hasMepPath ? "MEP path / matching CAD identity" : "Matching CAD drawing identity", false);
        if (specPath && (hasMepPath || pathDiscipline != MepDiscipline.Unknown)) return new(ExportDocumentCategory.Specification, pathDiscipline, .88m, "Explicit MEP specification path", false);

        // Text is extracted only for PDF, DOCX, XLSX and XLSM. Other supported types such as .xls,
        // .csv, .doc and images are classified by path alone.
        string content = ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase) || ext.Equals(".docx", StringComparison.OrdinalIgnoreCase) || ext.Equals(".xlsx", StringComparison.OrdinalIgnoreCase) || ext.Equals(".xlsm", StringComparison.OrdinalIgnoreCase)
            ? await ExtractTargetedTextAsync(path, specPath || vendorPath || hasMepPath, cancellationToken) : string.Empty;
        string combined = TextNormalizer.Normalize(normalizedPath + " " + content);
        MepDiscipline contentDiscipline = Discipline(combined);
        // Content can qualify a drawing path that had no MEP path signal. Confidence is .96 for
        // CAD extensions and .86 otherwise.
        if (drawingPath && (hasMepPath || contentDiscipline != MepDiscipline.Unknown))
            return new(ExportDocumentCategory.Drawing, contentDiscipline, new[] { ".dwg", ".dxf", ".dwf" }.Contains(ext) ? .96m : .86m, "MEP drawing path/content", false);
        // A specification found through content still needs an MEP path, a content discipline or
        // schedule phrases.
        if (specPath || ContainsAny(combined, SpecTerms))
        {
            if (hasMepPath || contentDiscipline != MepDiscipline.Unknown || ContainsAny(combined, ["fixture id", "equipment schedule"]))
                return new(ExportDocumentCategory.Specification, contentDiscipline, .88m, "MEP specification path/content", content.StartsWith("OCR:", StringComparison.Ordinal));
        }
        // Evidence/background PDFs are relationship-driven by selected references and their content.
        if (activeReferences.FirstOrDefault(reference => TextNormalizer.Normalize(reference).Length >= 3 && combined.Contains(TextNormalizer.Normalize(reference), StringComparison.Ordinal)) is { } quoteRef && ContainsAny(combined, QuoteTerms))
            return new(ExportDocumentCategory.Quotation, contentDiscipline, .94m, "active-source quotation match: " + quoteRef, content.StartsWith("OCR:", StringComparison.Ordinal));
        // Checked after the quotation rule, so text matching both quote and price-list wording is
        // classified as Quotation.
        if (activeReferences.FirstOrDefault(reference => TextNormalizer.Normalize(reference).Length >= 3 && combined.Contains(TextNormalizer.Normalize(reference), StringComparison.Ordinal)) is { } priceRef && ContainsAny(combined, PriceListTerms))
            return new(ExportDocumentCategory.PriceList, contentDiscipline, .94m, "active-source price-list match: " + priceRef, content.StartsWith("OCR:", StringComparison.Ordinal));
        // The discipline and OCR flag are still returned for the rejection; the zero confidence
        // marks no relationship.
        return new(null, contentDiscipline, 0, "No high-confidence project relationship", content.StartsWith("OCR:", StringComparison.Ordinal));
    }
    /// <summary>
    /// Returns extracted text capped at 30,000 characters, or an empty string for failures and
    /// unsupported types. OCR output is prefixed with "OCR:" so callers can tell it apart.
    /// </summary>
    private async Task<string> ExtractTargetedTextAsync(string path, bool allowOcr, CancellationToken cancellationToken)
    {
        using var timing = RenriRio.Core.Diagnostics.PipelineTiming.Measure("PDF/Office text extraction");
        try
        {
            string extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                using PdfDocument document = PdfDocument.Open(path);
                // Only the first three pages are read, which keeps classification bounded on large
                // PDFs.
                string native = string.Join(' ', Enumerable.Range(1, Math.Min(3, document.NumberOfPages)).Select(page => document.GetPage(page).Text));
                // Eighty or more characters of native text count as a text PDF. For example, 12
                // characters with OCR allowed falls through to OCR, while the same file without
                // permission returns those 12 characters.
                if (native.Length >= 80 || !allowOcr) return native[..Math.Min(native.Length, 30_000)];
                try
                {
                    WindowsPriceListOcrProvider ocr = new(OcrCacheRoot);
                    if (!ocr.IsConfigured) return native;
                    // Only the first two pages are OCR'd, at 250 DPI, keyed by the content hash so
                    // the provider's cache can be reused.
                    var pages = await ocr.ProcessAsync(new DocumentOcrRequest(path, DocumentIngestionPurpose.QuotationEvidence, FileHash(path), Enumerable.Range(1, Math.Min(2, document.NumberOfPages)).ToArray(), RenderDpi: 250), cancellationToken: cancellationToken);
                    return "OCR: " + string.Join(' ', pages.Select(page => page.RawText));
                }
                catch (OperationCanceledException) { throw; }
                catch { return native; }
            }
            if (extension.Equals(".docx", StringComparison.OrdinalIgnoreCase))
            {
                using ZipArchive archive = ZipFile.OpenRead(path);
                var entry = archive.GetEntry("word/document.xml");
                if (entry is null) return string.Empty;
                using var reader = new StreamReader(entry.Open());
                XDocument xml = XDocument.Parse(await reader.ReadToEndAsync(cancellationToken));
                // Collects text from elements named "t" in the main document part, joined by
                // spaces. A document without that part yields an empty string.
                return (string.Join(' ', xml.Descendants().Where(node => node.Name.LocalName == "t").Select(node => node.Value))).Truncate(30_000);
            }
            if (extension is ".xlsx" or ".xlsm")
            {
                WorkbookData workbook = await _workbookReader.ReadAsync(path, null, 80, 32, cancellationToken);
                // Only the first four sheets contribute cell values; a failed read yields an empty
                // string.
                return workbook.Succeeded ? string.Join(' ', workbook.Sheets.Take(4).SelectMany(sheet => sheet.Rows).SelectMany(row => row.Cells.Values).Select(cell => cell.Value)).Truncate(30_000) : string.Empty;
            }
        }
        catch (OperationCanceledException) { throw; }
        catch { /* Opaque formats remain excluded. */ }
        return string.Empty;
    }
    /// <summary>
    /// OCR results are cached under the user's local application data folder.
    /// </summary>
    private static readonly string OcrCacheRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Eng. Tarek Nabil", "MEP RalviNo", "DocumentClassificationCache");
    /// <summary>
    /// Extensions eligible for discovery. Some of them have no content extraction and rely on path
    /// signals.
    /// </summary>
    private static readonly HashSet<string> Supported = new(StringComparer.OrdinalIgnoreCase) { ".xlsx", ".xlsm", ".xls", ".csv", ".pdf", ".dwg", ".dxf", ".dwf", ".doc", ".docx", ".jpg", ".jpeg", ".png", ".tif", ".tiff" };
    /// <summary>
    /// Matched as phrases against the normalized relative path; a hit rejects the file outright.
    /// </summary>
    private static readonly string[] CivilExclusions = ["architectural", "architecture", "civil", "structural", "landscape", "contract", "invoice", "correspondence", "backup", "archive"];
    /// <summary>
    /// MEP wording in English and Arabic, used to decide whether a path or content is MEP-related.
    /// </summary>
    private static readonly string[] MepTerms = ["mep", "mech", "elec", "mechanical", "hvac", "ventilation", "duct", "chilled water", "plumbing", "drainage", "sanitary", "fire fighting", "firefighting", "electrical", "lighting", "power", "low current", "elv", "cctv", "fire alarm", "bms", "earthing", "grounding", "lightning", "ميكانيكا", "كهرباء", "تكييف", "تهوية", "سباكة", "صرف", "حريق", "إنذار"];
    private static readonly string[] SpecTerms = ["specification", "specifications", "technical spec", "datasheet", "data sheet", "fixture id", "fixture schedule", "equipment schedule", "material specification", "technical requirement", "مواصفات", "جدول معدات", "اعتماد فني"];
    private static readonly string[] DrawingTerms = ["drawing", "drawings", "shop drawing", "schematic", "layout", "single line", "sld", "coordination", "مخطط", "رسومات"];
    private static readonly string[] QuoteTerms = ["quotation", "quote", "commercial offer", "proposal", "offer", "quotation reference", "validity", "payment terms", "عرض سعر", "عرض أسعار", "صلاحية العرض", "شروط السداد"];
    private static readonly string[] PriceListTerms = ["price list", "pricelist", "list price", "valid from", "effective date", "product code", "قائمة أسعار", "سعر الوحدة", "تاريخ السريان"];
    /// <summary>
    /// Walks folders depth-first with an explicit stack and yields files lazily. It stops after
    /// 100,000 files and records one issue when that happens.
    /// </summary>
    private static IEnumerable<string> EnumerateFilesSafe(string root, CancellationToken cancellationToken, List<ExcludedExportDocument> issues)
    {
        Stack<string> pending = new();
        pending.Push(root);
        int seen = 0;
        while (pending.Count > 0 && seen < 100_000)
        {
            cancellationToken.ThrowIfCancellationRequested(); string folder = pending.Pop();
            IEnumerable<string> children, files;
            try
            {
                // Files and subfolders are read in one try block, so a failure listing subfolders
                // also drops that folder's files.
                files = Directory.GetFiles(folder);
                // Do not traverse junctions/symlinks or their targets.
                children = Directory.GetDirectories(folder)
                    .Where(child => (File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0).ToArray();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // An unreadable folder is reported and skipped; the walk continues with the
                // remaining folders.
                issues.Add(new ExcludedExportDocument(folder, "Folder could not be inspected; restore access and refresh. " + exception.Message));
                continue;
            }
            foreach (string file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (++seen > 100_000)
                {
                    issues.Add(new ExcludedExportDocument(root, "Discovery limit reached; review remaining sources."));
                    yield break;
                }
                yield return file;
            }
            // Generated or temporary folder names are pruned here, so nothing below them is
            // visited.
            foreach (string child in children.Where(child => !IsGeneratedOrTemporary(child))) pending.Push(child);
        }
    }
    /// <summary>
    /// Applied to both folder names and file names. It matches dot-prefixed names, export package
    /// output, bin and obj folders, and anything containing "backup".
    /// </summary>
    private static bool IsGeneratedOrTemporary(string folder)
    {
        string name = Path.GetFileName(folder);
        return name.StartsWith(".", StringComparison.Ordinal) || name.Contains("MEP Tender Package", StringComparison.OrdinalIgnoreCase) ||
               name.Equals("bin", StringComparison.OrdinalIgnoreCase) || name.Equals("obj", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("backup", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Mechanical and electrical wording are tested independently. For example, text with both
    /// "hvac" and "lighting" yields Mixed, and text with neither yields Unknown.
    /// </summary>
    private static MepDiscipline Discipline(string text)
    {
        bool mechanical = ContainsAny(text, "mech", "mechanical", "hvac", "plumbing", "drainage", "sanitary", "duct", "chilled water", "fire fighting", "ميكانيكا", "تكييف", "سباكة", "صرف");
        bool electrical = ContainsAny(text, "elec", "electrical", "lighting", "power", "elv", "low current", "cctv", "fire alarm", "earthing", "كهرباء", "إنارة", "قوى", "تيار خفيف");
        return mechanical && electrical ? MepDiscipline.Mixed : mechanical ? MepDiscipline.Mechanical : electrical ? MepDiscipline.Electrical : MepDiscipline.Unknown;
    }
    private static ExportDocumentCategory? ParseCategory(string value) => Enum.TryParse<ExportDocumentCategory>(value, true, out var category) ? category : null;
    private static bool IsPriceList(string value) => value.Contains("price", StringComparison.OrdinalIgnoreCase) || value.Contains("list", StringComparison.OrdinalIgnoreCase);
    private static bool IsQuotation(string value) => value.Contains("quotation", StringComparison.OrdinalIgnoreCase) || value.Contains("quote", StringComparison.OrdinalIgnoreCase) || value.Contains("offer", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// True when any term occurs as a phrase according to TextNormalizer.ContainsPhrase.
    /// </summary>
    private static bool ContainsAny(string text, params string[] terms) => terms.Any(term => TextNormalizer.ContainsPhrase(text, term));
    /// <summary>
    /// Returns null when no candidate is non-blank and existing.
    /// </summary>
    private static string? FirstExistingDirectory(params string[] candidates) => candidates.FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate) && Directory.Exists(candidate));
    /// <summary>
    /// The root gets a trailing separator, so the root itself does not count as below it, and
    /// C:\Proj2\a.pdf is not below C:\Proj.
    /// </summary>
    private static bool IsBelow(string path, string? root) => root is not null && Path.GetFullPath(path).StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// SHA-256 of the whole file as uppercase hex. It is used for change detection, registry
    /// content hashes and the OCR request, and IO errors propagate to the caller.
    /// </summary>
    private static string FileHash(string path)
    {
        using FileStream stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

private readonly OpenXmlWorkbookProbeService _workbookReader;
}
