// Kept out of the build (see the csproj's "duplicate of ... kept out" list): four phases of
// ResolveScopedAsync written for another version's ProjectState and package manifest, moved out of
// ProjectDocumentResolver.cs. Nothing in this program sets their data: ProjectState has no
// ExportDocumentDesignations, SelectedStudy, PriceListExports, AvailableDocuments (SourceDocumentRecord,
// EstimateDocumentType) or ProjectDocumentClassifications, and a PackageManifestEntry carries no Category or
// Sha256: PackageManifest.Capture lists every file of a dropped folder or archive, unclassified. The built
// resolver accepts linked quotations and classifies the files under its root (DocumentClassifications).
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Packaging;

namespace RenriRio.Infrastructure.Export;

public sealed partial class ProjectDocumentResolver
{
    private void OtherVersionPhases(ProjectState state, PackageManifest? manifest, string root, bool scoped,
        List<ExcludedExportDocument> issues, Action<string, ExportDocumentCategory, MepDiscipline, string> Accept)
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

        // From phase 2 (linked source documents):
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
    }
}
