using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Export.IndustrialQs;

namespace RenriRio.Infrastructure.Export;

/// <summary>
/// The Pricing Basis that accompanies a Template 2 breakdown: the approved country basis, linked to the
/// breakdown by relative file name, in its own workbook beside it.
/// </summary>
public static class Template2PricingBasisExporter
{
    /// <summary>The breakdown template's hyperlinks name this file, so it sits beside the breakdown.</summary>
    public static string OutputPath(string breakdownPath, bool arabic) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(breakdownPath))!, arabic ? "Pricing_Basis_AR.xlsx" : "Pricing_Basis_EN.xlsx");

    /// <summary>
    /// Writes the basis for both disciplines. With <paramref name="requireFormulaRecalculation"/> Excel
    /// is also told to recalculate every formula, not only the dirty ones, when the file opens.
    /// </summary>
    public static PricingBasisResult Export(string breakdownPath, ProjectState project, string? basisPath,
        bool requireFormulaRecalculation, CancellationToken token = default)
    {
        basisPath ??= OutputPath(breakdownPath, project.QsProfile.Language == "ar");
        var result = PricingBasisWorkbookIntegrator.Apply(breakdownPath, project, null, null, token, basisPath, overwrite: true);
        if (!requireFormulaRecalculation) return result;
        using var basis = QsWorkbookPackage.Open(basisPath);
        var workbook = basis.Xml("xl/workbook.xml").Root!;
        var calculation = workbook.Element(QsWorkbookPackage.S + "calcPr");
        if (calculation is null) workbook.Add(calculation = new System.Xml.Linq.XElement(QsWorkbookPackage.S + "calcPr"));
        calculation.SetAttributeValue("fullCalcOnLoad", 1);
        calculation.SetAttributeValue("forceFullCalc", 1);
        basis.Save(basisPath, token, overwrite: true);
        return result;
    }
}
