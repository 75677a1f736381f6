namespace RenriRio;

/// <summary>
/// The public face of the product version. Customers see the fixed marketing version; the exact
/// four-part build of the running program stays available for support.
/// </summary>
public static class ProductPresentation
{
    public const string DisplayVersion = "1.0.8";

    public static string DisplayLabel => "MEP RalviNo v" + DisplayVersion;

    private static string Build => typeof(ProductPresentation).Assembly.GetName().Version?.ToString(4) ?? "";

    public static string ReleaseDescription(bool arabic) =>
        arabic ? "إصدار العملاء · رقم البناء " + Build : "Customer release · build " + Build;

    /// <summary>The three-part public version of a four-part technical version, e.g. 1.0.9.412 gives 1.0.9.</summary>
    public static string? PublicVersionFor(string technicalVersion) =>
        Version.TryParse(technicalVersion, out var version) && version.Build >= 0 ? version.ToString(3) : null;
}
