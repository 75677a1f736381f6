
/*
 * Immutable records describing a unit-rate analysis template. Each AnalysisTemplateVersion holds
 * an item, drivers, formulas, constants and a list of AnalysisComponent entries. Each component
 * ties a cost line to its own quantity, rate and cost cell names.
 */
namespace RenriRio.Core.Analysis;

/// <summary>
/// IsRecommendation and OwnsWastage have defaults, so callers may leave them out of the positional
/// constructor.
/// </summary>
public sealed record AnalysisComponent(
    string Id,
    BilingualText Label,
    string SourceType,
    ComponentCostBucket Bucket,
    string Unit,
    string QuantityCell,
    string RateCell,
    string CostCell,
    AnalysisQuantityKind QuantityKind,
    decimal FixedQuantity,
    string QuantityFormula,
    bool IsRecommendation = false,
    bool OwnsWastage = false)
{
    /// <summary>
    /// These init-only flags sit outside the positional parameters and are set by object
    /// initializers or with-expressions. Unset, they stay false or null.
    /// </summary>
    public bool RequiresPerBoqQuantityOverride { get; init; }
    public UnitRateCostScope? CommercialScope { get; init; }
    public bool Electrical { get; init; }
    public bool Mechanical { get; init; }
    public bool RequiresScopeDecision { get; init; }
}

public sealed record AnalysisTemplateVersion
{
    /// <summary>
    /// Strings start empty and lists start new, so an instance built without an initializer holds
    /// no null strings or collections.
    /// </summary>
    public string ElectricalProfileId { get; init; } = "";
    public bool ElectricalLengthApplicable { get; init; }
    public ElectricalLengthBinding? ElectricalLength { get; init; }
    public string MechanicalProfileId { get; init; } = "";
    public List<string> MechanicalMissingInputs { get; init; } = new();
    public int UnitRateScopeRevision { get; init; }
    public UnitRateBuildUp? BuildUp { get; init; }
    public bool SuppressLegacyTestingFactor { get; init; }
    public string TemplateId { get; init; } = "";
    public string Version { get; init; } = "";
    /// <summary>
    /// Item defaults to a CanonicalItem built from empty strings, empty bilingual texts and
    /// MepDiscipline.Unknown.
    /// </summary>
    public CanonicalItem Item { get; init; } = new("", RenriRio.Core.Domain.MepDiscipline.Unknown, "", "", new BilingualText("", ""), new BilingualText("", ""), "");
    /// <summary>
    /// Record equality compares these lists and the dictionary by reference. Two versions with
    /// equal contents in separate lists are therefore unequal.
    /// </summary>
    public List<AnalysisDriver> Drivers { get; init; } = new();
    public List<AnalysisComponent> Components { get; init; } = new();
    public List<AnalysisFormula> Formulas { get; init; } = new();
    public Dictionary<string, decimal> Constants { get; init; } = new();
    public string Recommendations { get; init; } = "";
    public string TotalCell { get; init; } = "";
    public string SourceHash { get; init; } = "";
    public string SourceSheet { get; init; } = "";
    public int SourceStartRow { get; init; }
    public int SourceEndRow { get; init; }
}
