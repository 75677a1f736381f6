/*
 * Immutable records describe dynamic analysis inputs: drivers with default values, primitives that
 * combine a formula with their drivers, and a compiled template that pairs a template version with
 * a string-keyed cell map and excluded interfaces.
 */
using System.Collections.Generic;

namespace RenriRio.Core.Analysis.Dynamic;

public sealed record DynamicDriverDefinition(
    string Id,
    BilingualText Label,
    string Unit,
    decimal Default)
{
    /// <summary>
    /// Starts equal to Id unless an initializer or with-expression sets it.
    /// </summary>
    public string SemanticIdentity { get; init; } = Id;
    public string QuantityMeaning { get; init; } = "analysis-input";
    public int IdentityVersion { get; init; } = 1;
    /// <summary>
    /// Defaults to an empty array, not null.
    /// </summary>
    public string[] MeasuredProductInputs { get; init; } = [];
}

public sealed record DynamicPrimitiveDefinition(
    string Id,
    BilingualText Label,
    string Bucket,
    string Type,
    string Unit,
    string Formula,
    List<DynamicDriverDefinition> Drivers,
    bool Supply)
{
    public bool InstallationMaterial { get; init; }
    public bool Electrical { get; init; }
    public bool Mechanical { get; init; }
    public bool ScopeReviewRequired { get; init; }
    /// <summary>
    /// Empty string when no scope is given.
    /// </summary>
    public string CommercialScope { get; init; } = "";
}

public sealed record DynamicCompiledTemplate(
    AnalysisTemplateVersion Template,
    IReadOnlyDictionary<string, string> DriverCells,
    IReadOnlyList<string> ExcludedInterfaces);
