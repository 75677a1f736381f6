using RenriRio.Core.Classification;

namespace RenriRio.Core.UseCases;

/// <summary>
/// Chooses the nearest meaningful folder upward from the selected path, skipping generic
/// BOQ/MEP/package folders rather than naming a project "BOQ" or "MEP" just because that is the
/// leaf folder.
/// </summary>
public sealed class ProjectNameDetector
{
    private static readonly string[] GenericFolderTerms =
    [
        "boq", "mep", "package", "fully finished", "core shell", "core and shell", "mechanical", "electrical", "tender", "documents", "pricing", "output"
    ];

    public string Detect(string rootFolder)
    {
        // Walks from the selected folder up to the filesystem root, where Parent is null and the
        // loop ends.
        for (var directory = new DirectoryInfo(Path.GetFullPath(rootFolder)); directory is not null; directory = directory.Parent!)
        {
            var normalized = TextNormalizer.Normalize(directory.Name);
            // A folder is skipped if any generic term appears as a phrase in its normalized name,
            // so "MEP Package 2" is skipped too. Names shorter than 3 trimmed characters are also
            // skipped.
            if (!GenericFolderTerms.Any(term => TextNormalizer.ContainsPhrase(normalized, term)) && directory.Name.Trim().Length >= 3)
                return directory.Name.Trim();
        }

        // Fallback when every folder up to the root is generic or too short.
        return "Untitled MEP Project";
    }
}
