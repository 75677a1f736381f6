using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

/// <summary>
/// One survey row, representing a single item code with its descriptive metadata.
/// </summary>
public sealed record QuantitySurveyRow(
    Guid Id,
    string PackageId,
    string PackageName,
    string Code,
    string Description,
    string Unit,
    decimal Quantity,
    IReadOnlyList<SourceOccurrence> Sources)
{
    public MepDiscipline Discipline { get; init; }

    /// <summary>
    /// Defaults to an empty array, so rows built without a grouping path get an empty, non-null
    /// list.
    /// </summary>
    public IReadOnlyList<string> Hierarchy { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Defaults to an empty string rather than null.
    /// </summary>
    public string GeneralDescription { get; init; } = "";

    /// <summary>
    /// Null unless set; the record holds no rule tying it to Quantity.
    /// </summary>
    public decimal? OriginalQuantity { get; init; }

    public bool IsManualEntry { get; init; }
}

/// <summary>
/// A top-level group of survey rows.
/// </summary>
public sealed record QuantitySurveyPackage(
    string Id,
    string Name,
    IReadOnlyList<QuantitySurveyRow> Rows);
