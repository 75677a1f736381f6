using System.Xml.Linq;

namespace RenriRio.Infrastructure.Export;

internal static partial class CompanyBoqTabEmbedder
{
    private const string WorksheetType = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet";

    /// <summary>The order the stylesheet schema gives its top-level collections.</summary>
    private static readonly string[] StyleSheetOrder =
        ["numFmts", "fonts", "fills", "borders", "cellStyleXfs", "cellXfs", "cellStyles", "dxfs", "tableStyles", "colors", "extLst"];

    /// <summary>Returns the stylesheet collection of this name, adding an empty one at its schema position when missing.</summary>
    private static XElement EnsureElement(XDocument styles, string name)
    {
        var root = styles.Root!;
        if (root.Element(Main + name) is { } existing) return existing;
        var created = new XElement(Main + name, new XAttribute("count", 0));
        int position = Array.IndexOf(StyleSheetOrder, name);
        var next = root.Elements().FirstOrDefault(e => Array.IndexOf(StyleSheetOrder, e.Name.LocalName) > position);
        if (next is null) root.Add(created); else next.AddBeforeSelf(created);
        return created;
    }

    /// <summary>
    /// Appends a copy of every entry of the source collection to the destination collection, after
    /// <paramref name="adjust"/> has remapped its references, and returns source index → new index.
    /// </summary>
    private static Dictionary<int, int> AppendChildren(XDocument source, XDocument destination, string name, Action<XElement>? adjust)
    {
        var mapping = new Dictionary<int, int>();
        var entries = source.Root!.Element(Main + name)?.Elements().ToArray() ?? [];
        if (entries.Length == 0) return mapping;
        var target = EnsureElement(destination, name);
        int next = target.Elements().Count();
        for (int index = 0; index < entries.Length; index++)
        {
            var copy = new XElement(entries[index]);
            adjust?.Invoke(copy);
            target.Add(copy);
            mapping[index] = next++;
        }
        target.SetAttributeValue("count", next);
        return mapping;
    }
}
