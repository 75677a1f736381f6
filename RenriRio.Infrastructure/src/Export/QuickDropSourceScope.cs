/*
 * Builds the export context for a quick drop. Dropped paths are cut down to top-level selections,
 * and each directory, or each archive with a retained extraction, is queued as a source. A
 * breadth-first walk resolves the documents in each source and queues any nested archive that also
 * has a retained extraction. Manifests, documents, exclusions and counters collect across the walk
 * and end up in a single PackageExportContext.
 */
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Packaging;
using RenriRio.Infrastructure.Workbooks;
using RenriRio.LocalBridge;

namespace RenriRio.Infrastructure.Export;

public static class QuickDropSourceScope
{
    public static async Task<PackageExportContext> PrepareAsync(
        ProjectState state,
        IReadOnlyList<string> inputs,
        IReadOnlyList<string> retainedArchiveRoots,
        string checkpoint,
        CancellationToken token)
    {
        // Dropped directories become roots, as full paths with case-insensitive duplicates
        // removed.
        var roots = inputs.Where(Directory.Exists).Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var selected = inputs.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(path => !roots.Any(root => !path.Equals(root, StringComparison.OrdinalIgnoreCase) &&
                path.StartsWith(root.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))).ToArray();
        var manifests = new List<PackageManifest>();
        var documents = new List<ResolvedProjectDocument>();
        var excluded = new List<ExcludedExportDocument>();
        var inspected = 0; var cache = 0; var ocr = 0; var roles = ExportSourceInventory.Paths(state);
        var queue = new Queue<(string Path, string Prefix)>();
        foreach (var original in selected)
        {
            token.ThrowIfCancellationRequested(); BridgePaths.RejectLinks(original);
            if (File.Exists(original))
            {
                var file = new FileInfo(original);
                // A dropped file records a manifest with no entries, keyed by "selected-" plus its
                // path.
                manifests.Add(new PackageManifest("selected-" + original, original, true, file.Length, file.LastWriteTimeUtc,
                    System.Collections.Immutable.ImmutableArray<PackageManifestEntry>.Empty));
            }
            // A directory is its own source, a supported archive is looked up among the retained
            // extractions, and anything else yields null.
            var archiveZip = Directory.Exists(original) ? original :
                ProjectArchiveSource.SupportedExtensions.Contains(Path.GetExtension(original))
                ? await DurableArchiveSources.FindRetainedAsync(original, retainedArchiveRoots, token) : null;
            // For a dropped file, the directory is walked only when it is one of
            // retainedArchiveRoots.
            var roleOwned = archiveZip is not null && Directory.Exists(archiveZip) &&
                (!File.Exists(original) || retainedArchiveRoots.Contains(archiveZip, StringComparer.OrdinalIgnoreCase));
            if (roleOwned)
                queue.Enqueue((archiveZip!, selected.Length > 1 ? Path.GetFileName(original) : ""));
        }
        var discovered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (queue.TryDequeue(out var current))
        {
            // The discovered set stops a directory from being walked twice, for example when it is
            // reached both directly and as a nested archive.
            var source = current.Path; var owner = current.Prefix; if (!discovered.Add(source)) continue;
            var manifest = PackageManifest.Capture(source, token); manifests.Add(manifest);
            var inspection = await new ProjectDocumentResolver(new OpenXmlWorkbookProbeService()).ResolveScopedAsync(source, state, roles, token, manifest);
            documents.AddRange(inspection.Documents.Select(document => document with { RelativePath = Path.Combine(owner, document.RelativePath) }));
            excluded.AddRange(inspection.ExcludedDocuments);
            inspected += inspection.FilesInspected; cache += inspection.CacheHits; ocr += inspection.OcrDocuments;
            foreach (var entry in manifest.Entries.Where(entry => ProjectArchiveSource.SupportedExtensions.Contains(entry.Extension)))
            {
                var nested = await DurableArchiveSources.FindRetainedAsync(Path.Combine(source, entry.RelativePath), retainedArchiveRoots, token);
                // A nested source takes the archive's relative path as its prefix, so its
                // documents sit under that archive.
                if (nested is not null) queue.Enqueue((nested, Path.Combine(owner, entry.RelativePath)));
            }
        }
        // When documents share a source path, only the first one found is kept.
        var context = new PackageExportContext(checkpoint, null, new ProjectDocumentResolution(documents
            .DistinctBy(document => document.SourcePath, StringComparer.OrdinalIgnoreCase).ToArray(), inspected, cache, ocr) { ExcludedDocuments = excluded }, false) { SourceManifests = manifests };
        return context;
    }
}
