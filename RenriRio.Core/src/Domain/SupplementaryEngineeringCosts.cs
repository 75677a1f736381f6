using System;
using System.Linq;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace RenriRio.Core.Domain;

/// <summary>
/// Engineer-approved supplementary cost scaled with fixed points or exact BOQ feeds.
/// </summary>
public sealed record EngineeringCostComponent
{
    /// <summary>Stable portable component identity.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>Exact support identity. It is not fuzzily inferred from a name.</summary>
    public string ScopeId { get; init; } = "";
    /// <summary>Short line name shown and printed as engineering evidence.</summary>
    public string Name { get; init; } = "";
    /// <summary>Factual cost category; not an accounting code.</summary>
    public EngineeringCostKind Kind { get; init; }
    /// <summary>
    /// Same role as ReplacesBaseRate and the ReplaceBaseDirect value; nothing in this record keeps
    /// the two consistent.
    /// </summary>
    public EngineeringCostParticipation Participation { get; init; }
    /// <summary>Multiply the positive analysed quantity such as operating points.</summary>
    public bool UsesAnalysisQuantity { get; init; } = true;
    /// <summary>Multiply one exact active BOQ source's count or linear length.</summary>
    public bool UsesBoqQuantity { get; init; }
    /// <summary>Fixed independent quantity.</summary>
    public decimal FixedQuantity { get; init; }
    /// <summary>Explicit multiplier for deliberate multi-run rows or fractions.</summary>
    public decimal QuantityFactor { get; init; } = 1m;
    /// <summary>
    /// Free text; not checked against the quantity source chosen by the UsesAnalysisQuantity and
    /// UsesBoqQuantity flags.
    /// </summary>
    public string Unit { get; init; } = "";
    public string QuantityBasis { get; init; } = "";
    /// <summary>
    /// Decimal keeps cent values exact; for example 12.5 units at 40.20 gives exactly 502.50 with
    /// no rounding drift.
    /// </summary>
    public decimal UnitRate { get; init; }
    public bool ReplacesBaseRate { get; init; }
    public bool IsAssemblyDetail { get; init; }
    /// <summary>Concise independent basis, added to the decision record.</summary>
    public string AdditionalScopeReason { get; init; } = "";
    /// <summary>Reference backing the unit rate.</summary>
    public EngineeringEvidenceReference? PriceEvidence { get; init; }
    /// <summary>
    /// Plain text, not an EngineerIdentity, so later profile changes do not alter the approval
    /// recorded here.
    /// </summary>
    public string Engineer { get; init; } = "";
    /// <summary>
    /// Defaults to DateTimeOffset.MinValue when not set, so an unset approval time is
    /// distinguishable from a real one.
    /// </summary>
    public DateTimeOffset ApprovedAtUtc { get; init; }
}

/// <summary>
/// Portable record of an accepted, modified or declined engineering judgement.
/// </summary>
/// <param name="Component">Present only when a calculation component is created or changed.</param>
public sealed record EngineeringAnalysisDecision(
    string Action,
    decimal? PreviousQuantity,
    decimal? Quantity,
    string Unit,
    string Engineer,
    string Reason,
    DateTimeOffset AtUtc,
    EngineeringRecommendation? Recommendation = null,
    EngineeringCostComponent? Component = null)
{
}
