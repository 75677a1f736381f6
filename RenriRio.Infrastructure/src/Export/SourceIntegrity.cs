/*
 * Confirms that a freshly written BOQ copy is usable and that its original was not disturbed,
 * throwing on the first failed check. The copy must be a different file from the source, the
 * source must still exist, and the copy must be non-empty. An .xlsx or .xlsm copy must also open
 * as a zip that holds the workbook and content-types parts.
 */
using System.IO.Compression;

namespace RenriRio.Infrastructure.Export;

/// <summary>Checks a source-preserving BOQ copy before it is recorded: a separate, complete workbook beside an untouched original.</summary>
internal static class SourceIntegrity
{
    public static void ValidateCopy(string source, string copy, string? journalKey = null)
    {
        // Messages name the journal key when one is given, otherwise the copy's file name.
        string label = string.IsNullOrEmpty(journalKey) ? Path.GetFileName(copy) : journalKey;
        // Both paths are made absolute and compared case-insensitively, so a relative and an
        // absolute spelling of the same file are caught.
        if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(copy), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("A BOQ copy may not replace its original workbook: " + label);
        if (!File.Exists(source)) throw new FileNotFoundException("The original BOQ workbook disappeared during export: " + source, source);
        if (!File.Exists(copy) || new FileInfo(copy).Length == 0) throw new InvalidDataException("The BOQ copy was not written: " + label);
        // Other extensions, such as .xls, get only the existence and size checks.
        if (Path.GetExtension(copy).ToLowerInvariant() is ".xlsx" or ".xlsm")
        {
            // A copy that is not a valid zip makes OpenRead throw InvalidDataException, the same
            // exception type as the checks here.
            using var zip = ZipFile.OpenRead(copy);
            if (zip.GetEntry("xl/workbook.xml") is null || zip.GetEntry("[Content_Types].xml") is null)
                throw new InvalidDataException("The BOQ copy is not a complete workbook: " + label);
        }
    }
}
