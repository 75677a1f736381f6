using System.Xml.Linq;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Export.IndustrialQs;

namespace RenriRio.Infrastructure.Export;

/// <summary>Stamps the engineer and company of the project's output identity into a workbook's document properties.</summary>
internal static class WorkbookProfileMetadata
{
    static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";
    static readonly XNamespace Cp = "http://schemas.openxmlformats.org/package/2006/metadata/core-properties";

    /// <summary>An empty identity leaves the template's properties as they are.</summary>
    public static void Apply(QsWorkbookPackage book, EngineerIdentity identity)
    {
        // The identity is applied property by property, so a name without a company changes only
        // the core properties.
        if (identity.FullName.Length == 0 && identity.CompanyName.Length == 0) return;
        // A missing properties part is not created.
        if (book.HasPart("docProps/core.xml"))
        {
            var core = book.Xml("docProps/core.xml").Root!;
            Set(core, Dc + "creator", identity.FullName);
            Set(core, Cp + "lastModifiedBy", identity.FullName);
        }
        if (book.HasPart("docProps/app.xml"))
        {
            var app = book.Xml("docProps/app.xml").Root!;
            // Company is taken from the app part's own default namespace, as read from its root
            // element.
            Set(app, app.Name.Namespace + "Company", identity.CompanyName);
        }
    }

    static void Set(XElement root, XName name, string value)
    {
        // An empty value leaves the template's property as it is.
        if (value.Length == 0) return;
        if (root.Element(name) is { } existing) existing.Value = value;
        else root.Add(new XElement(name, value));
    }
}
