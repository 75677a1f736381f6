/*
 * Records hold a unit-rate build-up for one scope as a dictionary of modes keyed by string. Each
 * mode keeps the template version and override inputs it was built from, plus an ordered list of
 * cost entries. Each entry pairs a label, basis and cost bucket with scope-decision data,
 * quotation coverage, an amount and detail figures, an expression, component ids and evidence.
 */
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Domain;

namespace RenriRio.Core.Analysis;

public sealed record UnitRateCostEntry(
    string Id,
    BilingualText Label,
    BilingualText Basis,
    ComponentCostBucket Bucket)
{
    public bool Electrical { get; init; }
    public ElectricalScopeDecision? ElectricalDecision { get; init; }
    public bool Mechanical { get; init; }
    /// <summary>An applicable content-derived mechanical/electrical scope requiring an explicit decision.</summary>
    public bool RequiresScopeDecision { get; init; }
    public MechanicalScopeDecision? MechanicalDecision { get; init; }
    public UnitRateCostScope? CommercialScope { get; init; }
    /// <summary>
    /// String fields default to empty and list fields to new empty lists, so an entry created
    /// without them holds empty values rather than null.
    /// </summary>
    public string ScopeReason { get; init; } = "";
    public string ScopeEngineer { get; init; } = "";
    public DateTimeOffset ScopeAtUtc { get; init; }
    public string QuotationLineKey { get; init; } = "";
    public List<string> QuotationCoveredEntries { get; init; } = new();
    public bool Required { get; init; }
    public bool Direct { get; init; }
    /// <summary>
    /// Amount, DetailQuantity and DetailRate are nullable, so an unset value stays distinct from
    /// zero.
    /// </summary>
    public decimal? Amount { get; init; }
    public decimal? DetailQuantity { get; init; }
    public decimal? DetailRate { get; init; }
    public string DetailUnit { get; init; } = "";
    public string Expression { get; init; } = "";
    public List<string> ComponentIds { get; init; } = new();
    public AnalysisRateEvidence Evidence { get; init; } = AnalysisRateEvidence.Empty;
    public string ZeroReason { get; init; } = "";
}

/// <summary>One contractual mode with its own sequential carry-forward.</summary>
public sealed record UnitRateMode(
    AnalysisTemplateVersion SourceTemplate,
    ProjectAnalysisOverride SourceInputs,
    List<UnitRateCostEntry> Entries);

/// <summary>Every supported mode is evaluated independently for one exact item.</summary>
public sealed record UnitRateBuildUp(string Scope, Dictionary<string, UnitRateMode> Modes);
