/*
 * Makes Excel 2003 XML spreadsheets serialize the same way whenever their content is equivalent,
 * and also holds a rate patch record and a COM release helper. NormalizeDefinedNameOrder sorts
 * defined names by a content key. NormalizeStyleIdentifiers first strips font families and resets
 * some charsets to 0. It then replaces every style ID with a SHA-256 hash of the style's content,
 * which includes its parent's hash, and reorders the styles by that ID. FindContentCharsetSources
 * gives it the styles whose charset reaches cells holding data or formulas, and those charsets are
 * left untouched. Patch.Amount builds and checks the line-total formula for one item's amount
 * cell.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Workbooks;

namespace RenriRio.Infrastructure.Export;

internal static partial class LegacyExcelRateLinker
{
    /// <summary>
    /// Reorders the children of every Names element in place, so the order depends only on content
    /// and not on where the names first appeared.
    /// </summary>
    internal static void NormalizeDefinedNameOrder(XDocument xml, XNamespace ss)
    {
        foreach (var names in xml.Descendants(ss + "Names"))
        {
            // Elements with equal keys keep their relative order, because OrderBy is a stable
            // sort.
            var ordered = names.Elements().OrderBy(DefinedNameSemanticKey, StringComparer.Ordinal).ToArray();
            names.ReplaceNodes(ordered);
        }
    }

    /// <summary>
    /// The key joins the element name, its non-namespace attributes sorted by name as name=value,
    /// and its children serialized without whitespace. Attribute order and namespace declarations
    /// therefore do not change the key.
    /// </summary>
    private static string DefinedNameSemanticKey(XElement element) => element.Name + "|" + string.Join("|", element.Attributes().Where(attribute => !attribute.IsNamespaceDeclaration).OrderBy(attribute => attribute.Name.ToString(), StringComparer.Ordinal).Select(attribute => attribute.Name + "=" + attribute.Value)) + "|" + string.Concat(element.Nodes().Select(node => node.ToString(SaveOptions.DisableFormatting)));

    /// <summary>
    /// Returns early when the root has no Styles element. The charset and family edits happen
    /// before hashing, so the resulting IDs reflect the normalized fonts.
    /// </summary>
    internal static void NormalizeStyleIdentifiers(XDocument xml, XNamespace ss)
    {
        var styles = xml.Root?.Element(ss + "Styles");
        if (styles == null) return;
        var ssX = XNamespace.Get("urn:schemas-microsoft-com:office:excel");
        foreach (var font in styles.Descendants(ss + "Font")) font.Attribute(ssX + "Family")?.Remove();
        // ToDictionary throws if two styles share an ID or if a style has no ID.
        var definitions = styles.Elements(ss + "Style").ToDictionary(x => (string)x.Attribute(ss + "ID")!, x => x);
        var contentStyles = FindContentCharsetSources(xml, ss, ssX, definitions);
        foreach (var (styleId, style) in definitions)
        {
            var styleName = (string?)style.Attribute(ss + "Name");
            var font = style.Element(ss + "Font"); var charset = font?.Attribute(ssX + "CharSet");
            // A style is skipped if it has no name, if its font is neither Helv nor Arial, or if
            // its charset is anything other than 0 or 178. Of the styles that remain, those not
            // used by any content cell get charset 0, so 178 becomes 0.
            var fontName = (string?)font?.Attribute(ss + "FontName"); var presentationLatin = string.IsNullOrWhiteSpace(styleName)
                || (fontName?.Equals("Helv", StringComparison.OrdinalIgnoreCase) != true && fontName?.Equals("Arial", StringComparison.OrdinalIgnoreCase) != true
                    || charset?.Value is not ("0" or "178"));
            if (presentationLatin || contentStyles.Contains(styleId)) continue;
            // Reaching this line means the charset value matched 0 or 178, so charset is not null.
            charset!.Value = "0";
        }
        var canonical = new Dictionary<string, string>(StringComparer.Ordinal);
        // Memoized and recursive. The parent is resolved first, so a child's hash changes whenever
        // its parent's content changes.
        string Canonical(string id, HashSet<string> visiting)
        {
            if (canonical.TryGetValue(id, out var resolved)) return resolved;
            // An unknown parent ID, or reaching an ID already on the current chain (a cycle),
            // aborts the whole normalization.
            if (!definitions.TryGetValue(id, out var definition) || !visiting.Add(id)) throw new InvalidDataException("Invalid source Excel style inheritance.");
            // The clone drops its own ID, so two styles with identical content and identical
            // parents get the same hash.
            var clone = new XElement(definition); clone.Attribute(ss + "ID")!.Remove();
            var parent = clone.Attribute(ss + "Parent"); if (parent != null) parent.Value = Canonical(parent.Value, visiting);
            visiting.Remove(id);
            // Produces an uppercase hex string of 64 characters, built from the formatting-free
            // serialization of the clone.
            return canonical[id] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(clone.ToString(SaveOptions.DisableFormatting))));
        }
        foreach (var id in definitions.Keys) Canonical(id, new(StringComparer.Ordinal));
        // Shared/vendor Excel 2003 IDs are not a durable cross-file identity.
        foreach (var reference in xml.Descendants().Attributes().Where(a => a.Name == ss + "StyleID" || a.Name == ss + "Parent" || a.Name == ss + "ID" && a.Parent?.Name == ss + "Style")) if (canonical.TryGetValue(reference.Value, out var content)) reference.Value = content;
        // Sorting runs after the IDs are rewritten, so the order follows the hashes rather than
        // the original IDs.
        var ordered = styles.Elements().OrderBy(x => (string)x.Attribute(ss + "ID")!, StringComparer.Ordinal).ToArray();
        styles.ReplaceNodes(ordered);
    }

    /// <summary>
    /// Column is the rate column. The init properties give the quantity column, the amount column
    /// and a header row.
    /// </summary>
    internal sealed record Patch(
        BoqItem Item,
        SourceOccurrence Source,
        OccurrenceRateTarget Target,
        int Column)
    {
        public int QuantityColumn { get; init; }
        public int AmountColumn { get; init; }
        public int AddedHeaderRow { get; init; }

        /// <summary>
        /// Uses the cell's existing formula without its leading '='. If the cell has no formula, it
        /// uses a default that multiplies quantity by rate when both are numbers and otherwise
        /// yields an empty string.
        /// </summary>
        public ManagedBoqAmountLink Amount(string original)
        {
            var quantity = $"{OpenXmlWorkbookProbeService.ColumnName(QuantityColumn)}{Source.SourceRow}";
            var rate = $"{OpenXmlWorkbookProbeService.ColumnName(Column)}{Source.SourceRow}";
            // A blank cached rate counts as no rate. Otherwise the cached rate is used, falling
            // back to the item's final unit rate.
            var rateValue = Target.Target.CachedRateIsBlank ? (decimal?)null : Target.Target.CachedRate ?? Item.FinalUnitRate;
            var expression = string.IsNullOrWhiteSpace(original) ? $"IF(AND(ISNUMBER({quantity}),ISNUMBER({rate})),{quantity}*{rate},\"\")" : original.TrimStart('=');
            // Any expression that TryLineTotal cannot evaluate stops the export and names the
            // amount cell.
            if (!SourcePreservingBoqLinker.TryLineTotal(expression, Source.SourceSheet, quantity, rate, Source.Quantity, rateValue, out var original2)) throw new InvalidDataException($"Cannot verify original line total: {Source.SourceSheet}!{OpenXmlWorkbookProbeService.ColumnName(AmountColumn)}{Source.SourceRow}.");
            // When the quantity is unresolved, the link carries the formula without a checked
            // total.
            return new ManagedBoqAmountLink($"{OpenXmlWorkbookProbeService.ColumnName(AmountColumn)}{Source.SourceRow}", expression, Source.QuantityUnresolved ? null : original2, Array.Empty<string>());
        }
    }

    /// <summary>
    /// Collects COM objects as they are obtained, and Keep returns its argument so it can wrap a
    /// call inline.
    /// </summary>
    private sealed class ComScope : IDisposable
    {
        private readonly List<object> objects = [];
        public object Keep(object value) { objects.Add(value); return value; }
        public void Dispose()
        {
            // Releases in reverse order of registration, releases each object once even if it was
            // kept more than once, and ignores values that are not COM objects.
            foreach (var value in objects.AsEnumerable().Reverse().Distinct(ReferenceEqualityComparer.Instance))
                if (System.Runtime.InteropServices.Marshal.IsComObject(value)) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(value);
        }
    }

    /// <summary>
    /// Returns the IDs of the styles that actually supply the CharSet seen by cells with data or a
    /// formula.
    /// </summary>
    private static HashSet<string> FindContentCharsetSources(
        XDocument xml,
        XNamespace ss,
        XNamespace excelNamespace,
        IReadOnlyDictionary<string, XElement> definitions)
    {
        var sources = new HashSet<string>(StringComparer.Ordinal);
        // Falls back to the first style named Normal, or to null when no such style exists.
        var defaultStyleId = definitions.ContainsKey("Default")
                   ? "Default"
                   : definitions.FirstOrDefault(pair => string.Equals(
                         (string?)pair.Value.Attribute(ss + "Name"), "Normal", StringComparison.OrdinalIgnoreCase)).Key;
        // Walks from the style through its Parent chain, then to the default style, and returns
        // the first one whose font declares CharSet. Missing IDs and cycles return null.
        string? Resolve(string? styleId, HashSet<string> visiting)
        {
            if (string.IsNullOrWhiteSpace(styleId)
                || !definitions.TryGetValue(styleId, out var style)
                || !visiting.Add(styleId))
                return null;
            try
            {
                if (style.Element(ss + "Font")?.Attribute(excelNamespace + "CharSet") != null) return styleId;
                var parent = (string?)style.Attribute(ss + "Parent");
                var inherited = Resolve(parent, visiting);
                if (inherited != null) return inherited;
                return styleId == defaultStyleId ? null : Resolve(defaultStyleId, visiting);
            }
            finally { visiting.Remove(styleId); }
        }
        foreach (var table in xml.Descendants(ss + "Table"))
        {
            var columnStyles = new Dictionary<int, string?>();
            var column = 0;
            foreach (var columnNode in table.Elements(ss + "Column"))
            {
                // Index is 1-based and restarts the count. For example, Index 3 with Span 2 covers
                // columns 3 to 5, and the next column without an Index is 6.
                column = columnNode.Attribute(ss + "Index") is { } index ? (int)index : column + 1;
                var span = columnNode.Attribute(ss + "Span") is { } spanAttr ? (int)spanAttr : 0;
                var styleId = (string?)columnNode.Attribute(ss + "StyleID");
                for (var i = 0; i <= span; i++) columnStyles[column + i] = styleId;
                column += span;
            }
            foreach (var row in table.Elements(ss + "Row"))
            {
                var rowStyle = (string?)row.Attribute(ss + "StyleID"); var colIndex = 0;
                foreach (var cell in row.Elements(ss + "Cell"))
                {
                    colIndex = cell.Attribute(ss + "Index") is { } ix ? (int)ix : colIndex + 1;
                    // Empty cells are skipped, so the styles of blank cells never protect a
                    // charset.
                    if (cell.Element(ss + "Data") == null && cell.Attribute(ss + "Formula") == null) continue;
                    columnStyles.TryGetValue(colIndex, out var colStyle);
                    // The cell's own style wins, then the row's, then the column's, then the
                    // default style.
                    var styleId = (string?)cell.Attribute(ss + "StyleID") ?? rowStyle ?? colStyle ?? defaultStyleId;
                    var source = Resolve(styleId, new(StringComparer.Ordinal));
                    if (source != null) sources.Add(source);
                }
            }
        }
        return sources;
    }
}
