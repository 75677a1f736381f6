// Kept out of the build (see the csproj's "duplicate of ... kept out" list). From ProjectDocumentResolver.cs
// ResolveScopedAsync: the phases of another version that reads a ProjectState with designated export documents,
// price-list exports, a project-document classification registry mirrored into AvailableDocuments, and a download
// release on the resolution (ExportDocumentDesignations, PriceListExports, ProjectDocumentClassifications,
// AvailableDocuments and that ProjectDocumentResolution constructor exist nowhere). The built ResolveScopedAsync
// accepts the linked quotations, price evidence and scanned documents of the current ProjectState.
namespace RenriRio.Infrastructure.Export;

public sealed class ProjectDocumentResolver
{
    internal async Task<ProjectDocumentResolution> ResolveScopedAsync(
        string? scopedRoot, ProjectState state, IReadOnlyCollection<string> excludedPaths,
        CancellationToken cancellationToken, PackageManifest? manifest, bool forceRescan = false,
        IProgress<(int Completed, int Total, string CurrentFile)>? progress = null,
        Action<ResolvedProjectDocument>? onResolved = null)
    {
        // 1. Designated project exports.
        state.ExportDocumentDesignations ??= [];
        // In a scoped run, a designation counts only when its file lies below the scoped root or
        // it names the selected study. Designations whose category does not parse are skipped
        // without an issue.
        foreach (ExportDocumentDesignation designation in state.ExportDocumentDesignations.Where(item =>
                     ParseCategory(item.Category).HasValue &&
                     (!scoped || IsBelow(item.FilePath, root) || (!string.IsNullOrWhiteSpace(item.StudyId) && item.StudyId == state.SelectedStudy?.Id.ToString()))))
        {
            // A missing designated file is reported as an issue instead of being accepted.
            if (!File.Exists(designation.FilePath)) issues.Add(new ExcludedExportDocument(designation.FilePath, "Designated source document is missing"));
            else Accept(designation.FilePath, ParseCategory(designation.Category)!.Value,
                Enum.TryParse<MepDiscipline>(designation.Discipline, true, out MepDiscipline designatedDiscipline) ? designatedDiscipline : MepDiscipline.Unknown,
                "Explicit P.49 export designation");
        }

        // (from the second phase, after the vendor price links)
        // Only the newest price-list export by timestamp is used. A manifest support document
        // counts as that price list only when its recorded SHA-256 equals the export's source
        // hash. With no manifest, nothing is accepted here.
        if ((state.PriceListExports ?? []) is { Count: > 0 } exports && exports.MaxBy(item => item.ExportTimestamp) is { } active
            && active.LoadedPriceListSourceHash is { } sourceHash && !string.IsNullOrWhiteSpace(sourceHash))
            foreach (string file in (manifest?.Entries ?? []).Where(entry => entry.Category == ExportDocumentCategory.SupportDocument && entry.Sha256 == sourceHash).Select(entry => Path.Combine(root, entry.RelativePath)).Where(File.Exists))
                Accept(file, ExportDocumentCategory.PriceList, MepDiscipline.Mechanical, "Active loaded unit-price list hash relationship");

        // 3. Current manifest source documents that are present on disk.
        foreach (PackageManifestEntry manifestEntry in manifest?.Entries ?? [])
        {
            // Manifest paths are taken relative to the current root, so a scoped root changes
            // where they are looked for.
            string file = Path.Combine(root, manifestEntry.RelativePath);
            if (!File.Exists(file)) issues.Add(new ExcludedExportDocument(file, "Included source document could not be found"));
            else Accept(file, manifestEntry.Category, MepDiscipline.Unknown, "Current manifest project source document");
        }

        // Every registered classification is mirrored into the available documents. Anything not
        // marked Mechanical, including Unknown and Mixed, is recorded as an electrical BOQ type.
        foreach (var entry in state.ProjectDocumentClassifications)
            if (state.AvailableDocuments.All(document => !string.Equals(document.FilePath, entry.CanonicalPath, StringComparison.OrdinalIgnoreCase)))
                state.AvailableDocuments.Add(new SourceDocumentRecord(entry.CanonicalPath, !string.Equals(entry.Discipline, MepDiscipline.Mechanical.ToString(), StringComparison.OrdinalIgnoreCase) ? EstimateDocumentType.ElectricalBoq : EstimateDocumentType.MechanicalBoq));

        // (from the end)
        // This picks the parent folder name that appears most often among files named
        // "Downloads-project-…". It is empty when there are none.
        string downloadRelease = outputDocuments.Where(document => Path.GetFileName(document.RelativePath).StartsWith("Downloads-project-", StringComparison.OrdinalIgnoreCase)).Select(document => Path.GetFileName(Path.GetDirectoryName(document.RelativePath) ?? "") ?? "").Where(name => name.Length > 0).GroupBy(name => name, StringComparer.OrdinalIgnoreCase).OrderByDescending(group => group.Count()).Select(group => group.Key).FirstOrDefault() ?? "";
        return new ProjectDocumentResolution(root, [.. outputDocuments], issues, downloadRelease, "");
    }
}
