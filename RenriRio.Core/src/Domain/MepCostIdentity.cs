/*
 * Holds an immutable set of descriptive attributes for an MEP cost item: text attributes default
 * to empty strings rather than null, numeric ones are nullable so absence is kept apart from zero,
 * and the two lists default to empty. Values are set only through object initializers or
 * with-expressions, since every property is init-only.
 */
using System.Collections.Generic;

namespace RenriRio.Core.Domain;

/// <summary>
/// As a record it compares by value, but the list properties take part by reference, so two
/// identities with equal alias contents but different list instances are not equal.
/// </summary>
public sealed record MepCostIdentity
{
    /// <summary>
    /// Starts at 2 for any instance whose initializer does not set it.
    /// </summary>
    public int SchemaVersion { get; init; } = 2;

    public MepDiscipline Discipline { get; init; }

    public string System { get; init; } = string.Empty;

    public string Category { get; init; } = string.Empty;

    public string Family { get; init; } = string.Empty;

    public string ItemType { get; init; } = string.Empty;

    public string Material { get; init; } = string.Empty;

    public string Service { get; init; } = string.Empty;

    public string OriginalSize { get; init; } = string.Empty;

    public string NormalizedSize { get; init; } = string.Empty;

    /// <summary>
    /// Null means the value is unknown; 0 is a real value.
    /// </summary>
    public decimal? SizeMm { get; init; }

    public decimal? SizeInch { get; init; }

    public int? NominalDn { get; init; }

    public string Rating { get; init; } = string.Empty;

    public string PressureClass { get; init; } = string.Empty;

    public string Schedule { get; init; } = string.Empty;

    public decimal? CapacityValue { get; init; }

    public string CapacityUnit { get; init; } = string.Empty;

    public decimal? AirflowCfm { get; init; }

    public decimal? PowerKw { get; init; }

    public decimal? VoltageValue { get; init; }

    public int? Phases { get; init; }

    public int? Poles { get; init; }

    public int? Cores { get; init; }

    public decimal? CrossSectionMm2 { get; init; }

    public string CableComposition { get; init; } = string.Empty;

    public string Dimensions { get; init; } = string.Empty;

    public string ConnectionType { get; init; } = string.Empty;

    public string InstallationType { get; init; } = string.Empty;

    public string Conductor { get; init; } = string.Empty;

    public string Insulation { get; init; } = string.Empty;

    public string Sheath { get; init; } = string.Empty;

    public string Brand { get; init; } = string.Empty;

    public string Standard { get; init; } = string.Empty;

    public string Unit { get; init; } = string.Empty;

    public string NormalizedDescriptionEn { get; init; } = string.Empty;

    public string NormalizedDescriptionAr { get; init; } = string.Empty;

    public IReadOnlyList<string> Aliases { get; init; } = [];

    public IReadOnlyList<string> SearchTokens { get; init; } = [];
}
