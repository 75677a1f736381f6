/*
 * Rewrites the external-workbook references inside a copied workbook so that each one points,
 * relative to the copy's folder, at a given file. For XLS, NPOI loads the workbook and tries
 * several spellings of each old reference until one is replaced, then writes the workbook back.
 * For XLSB, the package's external-link relationship parts are scanned and each matching target is
 * replaced. Both paths throw InvalidDataException when any dictionary key is never matched, and
 * XLSB also throws when one target matches several keys.
 */
using System.IO.Compression;
using System.Xml.Linq;
using NPOI.HSSF.UserModel;

namespace RenriRio.Infrastructure.Export;

/// <summary>
/// Retargets native external-reference relationships after a workbook has been
/// copied.
/// </summary>
internal static class NativeExcelExternalLinkPaths
{
    internal static void RewriteXls(
        string copy,
        IReadOnlyDictionary<string, string> openedTargets)
    {
        using var source = File.OpenRead(copy);
        using var native = new HSSFWorkbook(source, preserveNodes: true);
        var baseDirectory = Path.GetDirectoryName(copy)!;
        foreach (var (actual, opened) in openedTargets)
        {
            var relative = Path.GetRelativePath(baseDirectory, actual);
            // Each key and value is also tried without its drive, so "C:\a\b.xls" also yields
            // "\a\b.xls"; the relative form is added so a reference that is already rewritten
            // still counts as found.
            var candidates = Candidates(actual)
                .Concat(Candidates(opened))
                .Append(relative)
                .Distinct(StringComparer.OrdinalIgnoreCase);
            // Any stops at the first candidate that ChangeExternalReference accepts, so only one
            // spelling is rewritten per entry.
            if (!candidates.Any(candidate =>
                native.ChangeExternalReference(candidate, relative)))
            {
                throw new InvalidDataException(
                    "Managed native XLS external reference was not found.");
            }
        }

        // The whole workbook is serialised into memory first and only then replaces the file's
        // bytes.
        using var output = new MemoryStream();
        native.Write(output, leaveOpen: true);
        File.WriteAllBytes(copy, output.ToArray());
    }

    internal static void RewriteXlsb(
        string copy,
        IReadOnlyDictionary<string, string> openedTargets)
    {
        XNamespace rel = "http://schemas.openxmlformats.org/package/2006/relationships";
        using var archive = ZipFile.Open(copy, ZipArchiveMode.Update);
        var rewritten = new List<(string Path, XDocument Document)>();
        var matched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The matching entries are copied into an array, so the list is fixed before any entry is
        // edited.
        foreach (var entry in archive.Entries
            .Where(candidate =>
                candidate.FullName.StartsWith(
                    "xl/externalLinks/_rels/",
                    StringComparison.OrdinalIgnoreCase) &&
                candidate.FullName.EndsWith(
                    ".rels",
                    StringComparison.OrdinalIgnoreCase))
            .ToArray())
        {
            XDocument document;
            using (var stream = entry.Open())
                document = XDocument.Load(stream, LoadOptions.PreserveWhitespace);
            var changed = false;
            foreach (var relationship in document.Root?
                .Elements(rel + "Relationship") ?? [])
            {
                // A relationship missing Type gives null, and null == false is false, so only the
                // TargetMode test can skip it.
                if (((string?)relationship.Attribute("Type"))?
                        .EndsWith(
                            "/externalLinkPath",
                            StringComparison.Ordinal) == false ||
                    !string.Equals(
                        (string?)relationship.Attribute("TargetMode"),
                        "External",
                        StringComparison.OrdinalIgnoreCase))
                    continue;
                var raw = (string?)relationship.Attribute("Target") ?? string.Empty;
                var matches = openedTargets
                    .Where(pair => IsSameExternalTarget(
                        raw,
                        copy,
                        pair.Key,
                        pair.Value))
                    .ToArray();
                // A target that no entry matches is left as it is.
                if (matches.Length == 0)
                    continue;
                // Two dictionary entries that resolve to the same target are rejected rather than
                // picked between.
                if (matches.Length != 1)
                    throw new InvalidDataException(
                        "Managed native XLSB external reference is ambiguous.");
                var actual = matches[0].Key;
                relationship.SetAttributeValue(
                    "Target",
                    ExternalRelationshipTarget(copy, actual));
                matched.Add(actual);
                changed = true;
            }
            if (changed)
                rewritten.Add((entry.FullName, document));
        }
        // Every key must match at least once across all relationship parts.
        if (openedTargets.Keys.Any(target => !matched.Contains(target)))
            throw new InvalidDataException(
                "Managed native XLSB external reference was not found.");

        // Entries are replaced only after every check has passed, so a throw leaves the parts
        // unchanged.
        foreach (var item in rewritten)
        {
            archive.GetEntry(item.Path)!.Delete();
            using var stream = archive.CreateEntry(
                item.Path,
                CompressionLevel.Optimal).Open();
            item.Document.Save(stream, SaveOptions.DisableFormatting);
        }
    }

    /// <summary>
    /// For example, copy "C:\out\boq.xlsb" and breakdown "C:\out\parts\my file.xlsx" give
    /// "parts/my%20file.xlsx"; "." and ".." segments are kept unescaped, and empty segments are
    /// dropped.
    /// </summary>
    internal static string ExternalRelationshipTarget(
        string boqCopyPath,
        string breakdownPath)
    {
        var relative = Path.GetRelativePath(
            Path.GetDirectoryName(boqCopyPath)!,
            breakdownPath);
        return string.Join('/', relative
            .Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(segment => segment is "." or ".."
                ? segment
                : Uri.EscapeDataString(segment)));
    }

    private static bool IsSameExternalTarget(
        string raw,
        string copy,
        string actual,
        string opened)
    {
        // Gets a comparable local path: the target is unescaped and its slashes turned to
        // backslashes, or an absolute file URI is replaced by its LocalPath.
        var decoded = Uri.UnescapeDataString(raw).Replace('/', '\\');
        if (Uri.TryCreate(raw, UriKind.Absolute, out var absolute) &&
            absolute.IsFile)
            decoded = absolute.LocalPath;
        // The form ExternalRelationshipTarget would write is also accepted, so a target that is
        // already rewritten still matches.
        var projected = Uri.UnescapeDataString(
            ExternalRelationshipTarget(copy, actual)).Replace('/', '\\');
        return Candidates(actual)
            .Concat(Candidates(opened))
            .Append(projected)
            .Any(candidate => string.Equals(
                decoded,
                candidate,
                StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Yields the path, then, if it starts with a drive letter, the path without it:
    /// "D:\data\a.xlsx" gives "\data\a.xlsx".
    /// </summary>
    private static IEnumerable<string> Candidates(string path)
    {
        yield return path;
        if (path.Length > 2 && path[1] == ':')
            yield return path[2..];
    }
}
