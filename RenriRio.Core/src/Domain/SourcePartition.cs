/*
 * Describes one partition of a source spreadsheet (file, worksheet, section, heading path, row
 * span and interpretive text) and derives a hex identifier from a source occurrence's location.
 * Identity hashes the normalised path, sheet and section, plus an optional repeat ordinal, with
 * SHA-256. Because of that normalisation, the same location gives the same ID whatever its letter
 * case, surrounding spaces or slash style.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace RenriRio.Core.Domain;

public sealed class SourcePartition
{
    public string Id { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public string SourceFile { get; set; } = "";
    public string Worksheet { get; set; } = "";
    public string Section { get; set; } = "";
    public List<string> HeadingHierarchy { get; set; } = [];
    public string MergedCellContext { get; set; } = "";
    public string InheritedDescriptionContext { get; set; } = "";
    public string Title { get; set; } = "";
    public string Interpretation { get; set; } = "";
    public string SemanticTitle { get; set; } = "";
    public string SemanticFingerprint { get; set; } = "";
    public string Evidence { get; set; } = "";

    [JsonIgnore]
    public string DisplayTitle => string.IsNullOrWhiteSpace(SemanticTitle) ? Title : SemanticTitle;
    public int FirstRow { get; set; }
    public int LastRow { get; set; }
    /// <summary>First native spreadsheet row considered by visible boundary scanning.</summary>
    public int BoundaryStartRow { get; set; }
    /// <summary>Last native spreadsheet row considered by visible boundary scanning.</summary>
    public int BoundaryEndRow { get; set; }
    public int OccurrenceCount { get; set; }
    public bool IsHidden { get; set; }

    public static string Identity(SourceOccurrence source, int repeatedBoundaryOrdinal = 0)
    {
        // The relative path is used unless it is blank, and then SourceFile is used instead.
        // Backslashes become forward slashes, and each part is trimmed and upper-cased. Joining
        // with U+001F keeps sheet "AB" with section "C" distinct from sheet "A" with section "BC".
        var basis = string.Join(
            '\u001F',
            (string.IsNullOrWhiteSpace(source.SourceRelativePath)
                ? source.SourceFile
                : source.SourceRelativePath)
                .Replace('\\', '/').Trim().ToUpperInvariant(),
            source.SourceSheet.Trim().ToUpperInvariant(),
            source.SourceSection.Trim().ToUpperInvariant());
        // An ordinal of 0 (the default) or below adds nothing, so the plain location hash is kept;
        // an ordinal of 2 appends REPEATED-BOUNDARY-2.
        if (repeatedBoundaryOrdinal > 0)
            basis += "\u001FREPEATED-BOUNDARY-" + repeatedBoundaryOrdinal.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Produces 64 upper-case hex characters from the SHA-256 of the UTF-8 bytes of the basis.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(basis)));
    }
}
