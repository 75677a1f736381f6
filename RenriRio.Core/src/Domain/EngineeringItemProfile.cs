/*
 * Carries one item's normalized engineering, cable and commercial attributes as an immutable
 * record set once through init-only properties; string properties default to empty rather than
 * null, and the unit and measure list also get non-null defaults.
 */
namespace RenriRio.Core.Domain;

public sealed record EngineeringItemProfile
{
    public string NormalizationVersion { get; init; } = "";
    public string SemanticFingerprint { get; init; } = "";
    public MepDiscipline PrimaryDiscipline { get; init; }
    public string System { get; init; } = "";
    public string Subsystem { get; init; } = "";
    public string Family { get; init; } = "";
    public string CanonicalFamilyId { get; init; } = "";
    public string ItemType { get; init; } = "";
    public string Material { get; init; } = "";
    public string Specification { get; init; } = "";
    public string Standard { get; init; } = "";
    public string PressureClass { get; init; } = "";
    public string ScheduleClass { get; init; } = "";
    public string ConnectionType { get; init; } = "";
    public int? CableCores { get; init; }
    /// <summary>
    /// Like CableCores, this is left null unless set, so a missing value stays distinct from zero;
    /// the string fields use empty for missing instead.
    /// </summary>
    public decimal? ConductorAreaMm2 { get; init; }
    public string ConductorMaterial { get; init; } = "";
    public string CableInsulation { get; init; } = "";
    public string CableArmour { get; init; } = "";
    public string CableSheath { get; init; } = "";
    public string VoltageClass { get; init; } = "";
    public string Insulation { get; init; } = "";
    public CommercialScope CommercialScope { get; init; }
    public CommercialStatus CommercialStatus { get; init; }
    public string CommercialScopeEvidence { get; init; } = "";
    public string CommercialStatusEvidence { get; init; } = "";
    public WorkStage WorkStage { get; init; }
    public EngineeringSystemRole SystemRole { get; init; }
    public EngineeringUnit Unit { get; init; } = new("", "", EngineeringDimension.Unknown, false);
    /// <summary>
    /// Defaults to a shared empty array; generated record equality compares this list by reference,
    /// so two profiles holding equal but separate lists are not equal.
    /// </summary>
    public IReadOnlyList<EngineeringMeasure> Measures { get; init; } = Array.Empty<EngineeringMeasure>();
    public string NormalizedDescription { get; init; } = "";
    public string RelatedEquipment { get; init; } = "";
}
