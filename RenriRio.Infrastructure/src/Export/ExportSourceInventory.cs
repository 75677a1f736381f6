using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Export;

/// <summary>
/// The source BOQ workbooks a project's export is built from: every workbook its priced items and
/// quantity-survey rows came from, and every workbook of an import batch that was not undone.
/// </summary>
public static class ExportSourceInventory
{
    static readonly HashSet<string> Workbooks = new(StringComparer.OrdinalIgnoreCase) { ".xlsx", ".xlsm", ".xls", ".xlsb" };

    /// <summary>Full paths, each once ignoring case, in ordinal order. An invalid path throws as Path.GetFullPath does.</summary>
    public static string[] Paths(ProjectState state)
    {
        var occurrences = state.MechanicalItems.Concat(state.ElectricalItems).SelectMany(item => item.SourceOccurrences)
            .Concat(state.QuantitySurvey?.Packages.SelectMany(package => package.Rows).SelectMany(row => row.Sources) ?? [])
            .Select(source => source.SourceFile);
        var imported = state.ImportBatches.Where(batch => !batch.Undone).SelectMany(batch => batch.ImportedFiles)
            .Where(file => Workbooks.Contains(Path.GetExtension(file)));
        return occurrences.Concat(imported)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => string.IsNullOrWhiteSpace(state.RootFolder) ? Path.GetFullPath(path) : Path.GetFullPath(path, Path.GetFullPath(state.RootFolder)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}
