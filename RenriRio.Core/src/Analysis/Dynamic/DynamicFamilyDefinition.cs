namespace RenriRio.Core.Analysis.Dynamic;

/// <summary>
/// Describes one component family for estimate analysis; every property is init-only, so a changed
/// family is made with a with-expression rather than by mutation.
/// </summary>
public sealed record DynamicFamilyDefinition
{
    /// <summary>
    /// Defaults to empty when not set in the initializer; nothing here enforces a value.
    /// </summary>
    public string Id { get; init; } = "";

    /// <summary>
    /// Held as a string, so versions compare as text rather than numerically.
    /// </summary>
    public string Version { get; init; } = "1";

    /// <summary>Engineering discipline. Defaults to Mechanical.</summary>
    public string Discipline { get; init; } = "Mechanical";

    public string Division { get; init; } = "";

    /// <summary>Top-level system: for example Heating, HVAC, Plumbing, Drainage, FireProtection.</summary>
    public string System { get; init; } = "";

    /// <summary>Service line inside the top-level system.</summary>
    public string Subsystem { get; init; } = "";

    /// <summary>Primary reusable component family.</summary>
    public string Family { get; init; } = "";

    /// <summary>Specific supported subtype inside the family.</summary>
    public string Subfamily { get; init; } = "";

    /// <summary>
    /// Both languages default to empty text instead of null.
    /// </summary>
    public BilingualText Name { get; init; } = new("", "");

    public string[] Patterns { get; init; } = [];

    /// <summary>Subject or disqualifying tokens.</summary>
    public string[] Exclusions { get; init; } = [];

    public string[] Units { get; init; } = [];

    /// <summary>Canonical measurement units covered by this family.</summary>
    public string[] MeasurementUnits { get; init; } = [];

    /// <summary>Governed sandbox semantics for this family: ft interfaces, zones, flows and ratings.</summary>
    public string[] Primitives { get; init; } = [];

    /// <summary>Detector extension families.</summary>
    public string[] RuleFamilies { get; init; } = [];

    /// <summary>
    /// Defaults to 0 when not set.
    /// </summary>
    public int Priority { get; init; }

    public string[] TechnicalParameterKeys { get; init; } = [];

    public string[] References { get; init; } = [];

    public string[] RequiredInputs { get; init; } = [];

    /// <summary>
    /// This default note applies to every family that does not set its own review status.
    /// </summary>
    public string ReviewStatus { get; init; } = "General structure; project specification and engineer approval required";

    /// <summary>
    /// Kept as the default so no family implies verified prices or productivity unless it overrides
    /// this.
    /// </summary>
    public string Limitations { get; init; } = "No verified prices, productivity or statutory applicability implied.";

    // ── Runtime knowledge metadata ─────────────────────────────────────────

    public string CanonicalFamily { get; init; } = "";

    public string PrimaryObject { get; init; } = "";

    public string LegacyItemType { get; init; } = "";

    public string KnowledgeItemId { get; init; } = "";

    public string[] Aliases { get; init; } = [];

    public string[] AdditionalAliases { get; init; } = [];

    public string[] RequiredSubjectAliases { get; init; } = [];

    public string[] ContextualSubjectAliases { get; init; } = [];

    public string[] ServiceContextAliases { get; init; } = [];

    public string[] RelevanceContextAliases { get; init; } = [];

    public EngineeringArchetype[] Archetypes { get; init; } = [];

    public string[] SupplierCategoryIds { get; init; } = [];

    public string[] WorkStages { get; init; } = [];

    public BilingualText[] InstallationMethod { get; init; } = [];

    public bool CivilInterface { get; init; }
}

/// <summary>
/// Id, Name and Aliases are positional and so required at construction.
/// </summary>
public sealed record EngineeringArchetype(
    string Id,
    BilingualText Name,
    string[] Aliases)
{
    /// <summary>
    /// Optional and empty by default, unlike the positional members.
    /// </summary>
    public string KnowledgeItemId { get; init; } = "";
}
