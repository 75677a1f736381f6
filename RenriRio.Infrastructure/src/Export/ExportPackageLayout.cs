namespace RenriRio.Infrastructure.Export;

/// <summary>
/// The fixed folder layout of a full MEP tender package. Folders are listed in ordinal order, the
/// order in which the package check reads them back; a package entry's category is its index here.
/// </summary>
public static class ExportPackageLayout
{
    public static IReadOnlyList<string> Folders { get; } =
    [
        "01 - Original BOQs",
        "02 - Price Breakdown",
        "03 - Drawings & Specs",
        "04 - Vendors & Quotations",
        "05 - Quantity Surveys",
        "06 - Priced BOQs",
    ];

    /// <summary>Sub-folders of "04 - Vendors &amp; Quotations".</summary>
    public static IReadOnlyList<string> VendorFolders { get; } = ["Price Lists", "Recommended Vendors", "RFQ", "Suppliers Quotations"];

    /// <summary>The export manifest written beside package outputs; it is never taken as a project source document.</summary>
    public const string ManifestFileName = "manifest.json";
}
