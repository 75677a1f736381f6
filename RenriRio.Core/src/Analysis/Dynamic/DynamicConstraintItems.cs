/*
 * Immutable records carry dynamic analysis data: one applied rule's parameter value and priority,
 * an item identity with classification and scope fields, and a resolved item bundling that
 * identity with family, primitives, responsibilities and audit lines.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Analysis.Dynamic;

public sealed record DynamicRuleApplication(
    string RuleId,
    string PackVersion,
    string SourceReference,
    string Parameter,
    decimal Value,
    DynamicRulePriority Priority
);

/// <summary>
/// Parameters is a SortedDictionary, so it enumerates in key order whatever the insertion order.
/// Record equality compares it by reference, not by content.
/// </summary>
public sealed record DynamicIdentity(
    string FamilyId,
    string FamilyVersion,
    MepDiscipline Discipline,
    string Division,
    string System,
    string Subsystem,
    string Family,
    string Subfamily,
    string Unit,
    SortedDictionary<string, string> Parameters,
    DynamicScope Scope,
    string Country,
    string CodeProfile,
    string WorkStage,
    string Fingerprint
);

public sealed record DynamicResolvedItem(
    DynamicRowKind RowKind,
    bool IsPriced,
    DynamicFamilyDefinition Family,
    DynamicIdentity Identity,
    IReadOnlyList<string> Primitives,
    IReadOnlyDictionary<string, DynamicResponsibility> Responsibilities,
    IReadOnlyList<string> Audit
)
{
    /// <summary>
    /// The constructor does not set this. It stays null unless given in an object initializer or a
    /// with expression, and cannot change afterwards.
    /// </summary>
    public PricingIntelligence.ResolvedItemPricingContext? PricingContext { get; init; }
}
