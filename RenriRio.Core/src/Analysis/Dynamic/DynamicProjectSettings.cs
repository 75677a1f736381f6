/*
 * Holds per-project dynamic-analysis settings as an init-only record: a default scope plus driver,
 * code pack, authority and productivity tables, each starting empty rather than null.
 */
namespace RenriRio.Core.Analysis.Dynamic;

public sealed record DynamicProjectSettings
{
    /// <summary>
    /// Unless set otherwise, the scope includes supply and installation only, leaving testing,
    /// commissioning, civil and architectural work out.
    /// </summary>
    public DynamicScope DefaultScope { get; init; } = new(
        Supply: true,
        Installation: true,
        Testing: false,
        Commissioning: false,
        Operation: "new",
        CivilIncluded: false,
        ArchitecturalIncluded: false);
    public Dictionary<string, decimal> SpecificationDrivers { get; init; } = [];
    public Dictionary<string, decimal> ContractDrivers { get; init; } = [];
    public Dictionary<string, decimal> ApprovedDrivers { get; init; } = [];
    public List<DynamicCodePack> CodePacks { get; init; } = [];
    public Dictionary<string, string> AuthorityProfiles { get; init; } = [];
    public string ProductivityProfile { get; init; } = "";
    public Dictionary<string, decimal> Productivity { get; init; } = [];
}
