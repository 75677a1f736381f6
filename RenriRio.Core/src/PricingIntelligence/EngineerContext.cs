using RenriRio.Core.Domain;

namespace RenriRio.Core.PricingIntelligence;

/// <summary>Proposed engineer context that must be resolved before cost appears deterministic.</summary>
public sealed record ContextTarget(
    MepDiscipline Discipline = MepDiscipline.Unknown,
    string Package = "",
    string Family = "",
    string Section = "",
    Guid? ItemId = null);

/// <summary>Missing context that blocks or downgrades runtime truth.</summary>
public sealed record ContextRequirement(
    string Field,
    string Value,
    ContextTarget Target,
    PricingEvidence Evidence);

/// <summary>Immutable future-ready record for engineer context decisions.</summary>
public sealed record EngineerContextOverride(
    string Field,
    string Value,
    string Engineer,
    DateTimeOffset AtUtc,
    string Reason)
{
    /// <summary>
    /// Declared outside the positional parameters, so it is left out of the constructor and
    /// Deconstruct but still takes part in record equality; it defaults to an empty string when not
    /// set.
    /// </summary>
    public string SourceFingerprint { get; init; } = "";
}
