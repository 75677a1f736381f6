/*
 * Finds the files on disk that may serve as engineering evidence for one BOQ item and scores how
 * closely each relates to it. FindRelevantAsync gathers the item's linked source files and a
 * project root, then runs Scan on a worker thread. Scan adds the linked files first, then walks
 * the root depth-first for files with listed extensions. Each file goes through Kind and Rank,
 * which read only the normalized relative path, never the file's content. Final sorts the
 * collected documents and truncates them to the result limit. One dictionary, shared by the local
 * functions, prevents duplicates.
 */
using System.Security.Cryptography;
using System.Text;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Engineering;

public sealed class EngineeringEvidenceDiscovery : IEngineeringEvidenceDiscovery
{
    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".dwg", ".dxf", ".pdf", ".xlsx", ".xlsm", ".csv", ".docx", ".png", ".jpg", ".jpeg", ".tif", ".tiff"
    };
    private static readonly HashSet<string> ExcludedFolders = new(StringComparer.OrdinalIgnoreCase)
    { ".git", "bin", "obj", "node_modules", "backup", "backups", "archive", "exports", "Final Release", "Generated" };
    private readonly int _maximumFiles;
    private readonly int _maximumResults;
    public EngineeringEvidenceDiscovery(int maximumFiles = 20000, int maximumResults = 24)
    { _maximumFiles = maximumFiles; _maximumResults = maximumResults; }

    public Task<EngineeringEvidenceDiscoveryResult> FindRelevantAsync(
        ProjectState project,
        BoqItem item,
        CancellationToken cancellationToken = default)
    {
        // Prefers OriginalProjectRoot when that folder exists, falls back to RootFolder, and
        // yields null when neither exists, which later limits discovery to explicit links.
        var root = new[] { project.OriginalProjectRoot, project.RootFolder }.FirstOrDefault(Directory.Exists);
        // Every occurrence's source file plus the item's own file, keeping only files that exist
        // now, with case-insensitive duplicates removed.
        var explicitPaths = item.SourceOccurrences.Select(static source => source.SourceFile)
            .Append(item.SourceFile)
            .Where(File.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var system = item.Engineering?.System ?? item.System;
        // Subsystem may be null, and interpolation then adds nothing. The combined text only
        // affects the HVAC term choice in Rank.
        var itemText = TextNormalizer.NormalizeForDiscipline($"{item.Description} {item.GeneralDescription} {item.Engineering?.Subsystem}");
        return Task.Run(() => Scan(root, explicitPaths, system, itemText, cancellationToken), cancellationToken);
    }

    private EngineeringEvidenceDiscoveryResult Scan(
        string? root,
        IReadOnlyList<string> explicitPaths,
        string system,
        string itemText,
        CancellationToken token)
    {
        // Keyed case-insensitively, so a file already added as an explicit link is skipped when
        // the tree walk reaches it again.
        var documents = new Dictionary<string, EngineeringEvidenceDocument>(StringComparer.OrdinalIgnoreCase);
        var warnings = new List<string>();
        var accepted = 0;
        var limited = false;
        // Explicit links go in before the walk so that their entries, scored 1.0, are the ones
        // kept.
        foreach (var path in explicitPaths) Add(path, true);
        if (root is null) return new EngineeringEvidenceDiscoveryResult(documents.Values.ToArray(), accepted, false,
            ["The original project folder is unavailable; only explicit source links were inspected."]);

        // The explicit stack gives a depth-first walk without recursion. Each entry carries its
        // depth so the walk can stop at nested folders.
        var stack = new Stack<(string Path, int Depth)>();
        stack.Push((Path.GetFullPath(root), 0));
        while (stack.Count > 0 && !limited)
        {
            token.ThrowIfCancellationRequested();
            var current = stack.Pop();
            IEnumerable<FileSystemInfo> entries;
            // Enumeration is lazy, so the foreach below can also throw. It has its own catch,
            // which records the folder and keeps any documents already added.
            try { entries = new DirectoryInfo(current.Path).EnumerateFileSystemInfos(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { warnings.Add($"Could not inspect {current.Path}: {ex.Message}"); continue; }
            try
            {
                foreach (var entry in entries)
                {
                    token.ThrowIfCancellationRequested();
                    // Symbolic links and junctions are skipped, so the walk cannot loop back into
                    // a folder it has already visited.
                    if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    switch (entry)
                    {
                        case DirectoryInfo directory:
                            // The root is depth 0. A folder at depth 11 still pushes its children
                            // at depth 12, and folders at depth 12 push nothing further.
                            if (current.Depth < 12 && !ExcludedFolders.Contains(directory.Name))
                                stack.Push((directory.FullName, current.Depth + 1));
                            break;
                        // Names starting with "~$" are skipped, along with every extension not in
                        // the set.
                        case FileInfo file when Extensions.Contains(file.Extension) && !file.Name.StartsWith("~$", StringComparison.Ordinal):
                            // The counter passes the limit before the file would be added. With a
                            // limit of 20000, the 20001st match sets limited, the inner break
                            // leaves only the switch, and the check below ends the loop.
                            if (++accepted > _maximumFiles) { limited = true; break; }
                            Add(file.FullName, false);
                            break;
                    }
                    if (limited) break;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { warnings.Add($"Could not inspect {current.Path}: {ex.Message}"); }
        }
        if (limited) warnings.Add($"Discovery reached its {_maximumFiles:N0}-file limit. Link a narrower project folder or a specific drawing.");
        return Final(documents, accepted, limited, warnings.ToArray());

        void Add(string path, bool explicitLink)
        {
            if (documents.ContainsKey(path)) return;
            var info = new FileInfo(path);
            if (!info.Exists) return;
            // Ranking works on the path relative to the root, so folder names such as "HVAC" count
            // as metadata. Without a root, only the file name is used.
            var relative = root is null ? info.Name : Path.GetRelativePath(root, path);
            var normalized = TextNormalizer.NormalizeForDiscipline(relative);
            var kind = Kind(normalized, info.Extension, explicitLink);
            var (score, reason) = Rank(system, itemText, normalized, kind);
            // Discovered files scoring below 0.15 are dropped. Explicit links are always kept.
            if (!explicitLink && score < .15) return;
            // The fingerprint hashes the full path, size and UTC write time, so it changes
            // whenever the file is resized or rewritten.
            var fingerprint = Convert.ToHexString(SHA256.HashData(
                Encoding.UTF8.GetBytes($"{info.FullName}|{info.Length}|{info.LastWriteTimeUtc:O}")));
            documents[path] = new EngineeringEvidenceDocument(path, relative, info.Extension.ToLowerInvariant(), kind,
                explicitLink ? 1.0 : score,
                explicitLink ? "Explicit BOQ source link; content has not been interpreted by discovery." : reason,
                fingerprint, info.Length, info.LastWriteTimeUtc, explicitLink);
        }
        EngineeringEvidenceDiscoveryResult Final(IReadOnlyDictionary<string, EngineeringEvidenceDocument> values,
            int files, bool isLimited, params string[] messages)
        {
            // Explicit links sort first, then higher scores, then paths alphabetically, so ties
            // come out in a stable order before truncation.
            var documents = values.Values
                .OrderByDescending(document => document.ExplicitLink)
                .ThenByDescending(document => document.RelevanceScore)
                .ThenBy(document => document.RelativePath, StringComparer.OrdinalIgnoreCase)
                .Take(_maximumResults).ToArray();
            // The counter can end one past the limit when the walk stops, so it is clamped here.
            return new EngineeringEvidenceDiscoveryResult(documents, Math.Min(files, _maximumFiles), isLimited, messages);
        }
    }

    /// <summary>
    /// The checks run in order and the first match wins. For example, "riser schedule.pdf" becomes
    /// Schedule, because that check comes before the riser check.
    /// </summary>
    private static EngineeringDocumentKind Kind(string name, string extension, bool explicitLink)
    {
        if (explicitLink) return EngineeringDocumentKind.SourceWorkbook;
        if (Has(name, "schedule", "جدول")) return EngineeringDocumentKind.Schedule;
        if (Has(name, "specification", "specifications", "spec", "مواصفات")) return EngineeringDocumentKind.SpecificationText;
        if (Has(name, "riser", "رايزر")) return EngineeringDocumentKind.RiserDiagram;
        if (Has(name, "sld", "single line")) return EngineeringDocumentKind.SingleLineDiagram;
        if (Has(name, "architectural", "architecture", "معماري")) return EngineeringDocumentKind.ArchitecturalCad;
        if (extension.Equals(".dwg", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".dxf", StringComparison.OrdinalIgnoreCase) ||
            Has(name, "layout", "drawing", "مخطط", "رسومات")) return EngineeringDocumentKind.Cad;
        return EngineeringDocumentKind.Unknown;
    }

    private static (double Score, string Reason) Rank(string system, string item, string name,
        EngineeringDocumentKind kind)
    {
        // The system code is upper-cased before matching, and any unlisted code falls back to
        // electrical terms. HVAC picks refrigerant terms only when the item text mentions
        // refrigerant, VRF or VRV.
        string[] systemTerms = system.ToUpperInvariant() switch
        {
            "HVAC" when Has(item, "refrigerant", "vrf", "vrv") => ["hvac", "vrf", "vrv", "refrigerant", "ac schedule", "outdoor", "roof", "تكييف"],
            "HVAC" => ["hvac", "chilled water", "chw", "duct", "ventilation", "ahu", "fcu", "تكييف", "تهويه"],
            "PLUMBING" => ["plumbing", "water", "drainage", "sanitary", "fixture", "سباكه", "صرف"],
            "FIRE_FIGHTING" => ["fire fighting", "firefighting", "sprinkler", "hydrant", "مكافحه الحريق"],
            "FIRE_ALARM" => ["fire alarm", "انذار الحريق"],
            "CCTV" => ["cctv", "camera", "كاميرا"],
            "LIGHTING" => ["lighting", "luminaire", "اناره"],
            "DATA" => ["data", "structured cabling", "بيانات"],
            _ => ["electrical", "power", "panel", "sld", "earthing", "كهرباء"]
        };
        var hits = systemTerms.Where(term => Has(name, term)).ToArray();
        // An architectural file with no matching term still scores 0.20, which clears the 0.15
        // threshold. Every other unmatched file scores 0 and is discarded.
        if (hits.Length == 0)
            return kind == EngineeringDocumentKind.ArchitecturalCad
                ? (.20, "Architectural geometry may support route context; relevance is unverified.")
                : (0, "No item/system relationship in metadata.");
        if (system == "HVAC" && Has(name, "fire alarm", "cctv", "fire fighting")) return (0, "Different engineering system.");
        // The score is 0.55 plus 0.08 per matched term, plus 0.12 for a schedule, capped at 0.92.
        // Two hits in a schedule give 0.55 + 0.16 + 0.12 = 0.83, and five hits give 0.95, which is
        // capped to 0.92.
        return (Math.Min(.92, .55 + hits.Length * .08 + (kind == EngineeringDocumentKind.Schedule ? .12 : 0)),
            "Metadata matches: " + string.Join(", ", hits) + ". Relevance does not validate physical quantities.");
    }
    private static bool Has(string text, params string[] terms) =>
        terms.Any(term => TextNormalizer.ContainsPhrase(text, term));
}
