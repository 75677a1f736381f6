/*
 * Decides, for one BOQ item, which analysis primitives are priced, the responsibility each one
 * carries and the driver values they use, and keeps an audit trail as it goes. Resolve builds the
 * primitive list from the family and the applicable rules, keeping only ids that
 * DynamicTemplateCompiler defines. It files each primitive under a responsibility field with
 * Field, then settles its responsibility from a component decision or that field's state through
 * Responsible or NotResponsible. Review messages are added to the caller's collection, while the
 * audit lines come back inside the result. ApplyLegacy is a separate path that layers project
 * driver values over a template's defaults.
 */
using RenriRio.Core.Analysis;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Domain;

namespace RenriRio.Core.PricingIntelligence;

/// <summary>
/// Decides which analysis components (primitives) an item carries, who is responsible for each,
/// and the driver values they are calculated with. A component is priced as explicit scope only
/// when a traced "component." decision makes it Applicable; otherwise the responsibility of its
/// field (Supply, Installation, Testing, Commissioning, Civil, Architectural) decides.
/// </summary>
public static class AnalysisCompositionRuleProvider
{
    /// <summary>
    /// The primitive order is the family's own order followed by rule components, and Distinct
    /// keeps the first occurrence of each id. The review collection is written to directly and is
    /// not returned.
    /// </summary>
    public static AnalysisComposition Resolve(
        BoqItem item,
        QsProjectProfile profile,
        DynamicFamilyDefinition family,
        MepItemSemanticContext semantic,
        IReadOnlyDictionary<string, ResponsibilityDecision> responsibilities,
        IReadOnlyList<ResolvedPricingDecision> decisions,
        IReadOnlyList<CodeEngineeringRule> rules,
        ICollection<string> review)
    {
        // Gets one line per component and one per driver, in processing order, and is returned in
        // the AnalysisComposition.
        var audit = new List<string>();
        // Family primitives first, then components that an applicable engineering rule requires.
        var primitives = family.Primitives
            .Concat(rules.Where(static r => r.State == Applicability.Applicable && r.Component.Length > 0).Select(static r => r.Component))
            .Where(id => DynamicTemplateCompiler.Definitions.ContainsKey(id))
            .Distinct(StringComparer.Ordinal).ToList();
        // Except lists family primitives that were filtered out for lacking a definition, each
        // once. A rule component with no definition is dropped without a review message.
        foreach (var id in family.Primitives.Except(primitives, StringComparer.Ordinal))
            review.Add("Component " + id + " of family " + family.Id + " has no definition; not analysed.");

        var assigned = new Dictionary<string, DynamicResponsibility>(StringComparer.Ordinal);
        foreach (var id in primitives)
        {
            var definition = DynamicTemplateCompiler.Definitions[id];
            var field = Field(id, definition);
            // A field with no responsibility decision is treated as ReviewRequired.
            var state = responsibilities.TryGetValue(field, out var decision) ? decision.State : Applicability.ReviewRequired;
            // When several decisions target the same component, the last one in the list wins.
            var component = decisions.LastOrDefault(d => d.Field == "component." + id);
            DynamicResponsibility responsibility;
            // An Applicable component decision gives UserConfirmed when manually overridden. It
            // gives ExplicitScope when it cites both a rule and a source document. Otherwise it
            // falls back to the field's responsibility, even when the field itself is not
            // Applicable. A non-Applicable decision that parses uses its own state, and with no
            // decision the field state decides.
            if (component is not null && component.Value == Applicability.Applicable.ToString())
                responsibility = component.ManualOverride ? DynamicResponsibility.UserConfirmed
                    : component.Evidence.Rule.Length > 0 && component.Evidence.SourceDocument.Length > 0 ? DynamicResponsibility.ExplicitScope
                    : Responsible(field, responsibilities);
            else if (component is not null && Enum.TryParse<Applicability>(component.Value, out var componentState))
                responsibility = NotResponsible(field, componentState);
            else
                responsibility = state == Applicability.Applicable ? Responsible(field, responsibilities) : NotResponsible(field, state);
            // Any component decision, whatever its value, suppresses the field's review message.
            if (state == Applicability.ReviewRequired && component is null)
                review.Add(field + " responsibility for component " + id + " requires review.");
            assigned[id] = responsibility;
            // For example: "Component x: SupplyOnly (Supply Applicable)", with ", decision …"
            // appended only when a component decision exists.
            audit.Add($"Component {id}: {responsibility} ({field} {state}{(component is null ? "" : ", decision " + component.Value)})");
        }

        // A driver takes the highest-priority project value: specification, then contract, then
        // approved project value, then the primitive's own default.
        var settings = profile.Dynamic;
        var drivers = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var driver in primitives.SelectMany(id => DynamicTemplateCompiler.Definitions[id].Drivers))
        {
            // If two definitions declare the same driver id, the first one seen supplies it, and
            // the later Default is ignored.
            if (drivers.ContainsKey(driver.Id)) continue;
            // For example, a driver set in both ContractDrivers and ApprovedDrivers takes the
            // contract value, and the audit line names "contract".
            var (value, source) = settings.SpecificationDrivers.TryGetValue(driver.Id, out var specified) ? (specified, "project specification")
                : settings.ContractDrivers.TryGetValue(driver.Id, out var contract) ? (contract, "contract")
                : settings.ApprovedDrivers.TryGetValue(driver.Id, out var approved) ? (approved, "approved project value")
                : (driver.Default, "family default");
            drivers[driver.Id] = value;
            audit.Add($"Driver {driver.Id} = {value} ({source})");
        }
        return new(primitives, assigned, drivers, audit);
    }

    /// <summary>
    /// Overlays the project's driver values on a template's defaults, in rising priority (approved
    /// value, contract, specification), and records each value applied. Only drivers the template
    /// declares are touched.
    /// </summary>
    public static (Dictionary<string, decimal>, List<DynamicRuleApplication>) ApplyLegacy(
        DynamicIdentity identity,
        QsProjectProfile project,
        DynamicProjectSettings settings,
        IReadOnlyDictionary<string, decimal> defaults,
        IReadOnlyDictionary<string, string>? driverUnits = null)
    {
        // A copy, so the caller's defaults are left untouched.
        var values = new Dictionary<string, decimal>(defaults, StringComparer.Ordinal);
        var applied = new List<DynamicRuleApplication>();
        // The layers run in rising priority and each one overwrites the last, so specification
        // wins. A driver set in several layers gets one applied entry per layer.
        foreach (var (source, priority, overrides) in new[]
                 {
                     ("approved", DynamicRulePriority.ApprovedProjectOverride, settings.ApprovedDrivers),
                     ("contract", DynamicRulePriority.ContractScope, settings.ContractDrivers),
                     ("specification", DynamicRulePriority.ProjectSpecification, settings.SpecificationDrivers)
                 })
        {
            // Override keys the template does not declare are skipped. Sorting by key makes the
            // applied list come out in the same order on every run.
            foreach (var (driver, value) in overrides.Where(p => values.ContainsKey(p.Key)).OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                values[driver] = value;
                var unit = driverUnits?.GetValueOrDefault(driver) ?? "";
                // The rule id has the form family/source/driver, and the unit, when known, is
                // added in brackets to the description.
                applied.Add(new($"{identity.FamilyId}/{source}/{driver}", identity.FamilyVersion,
                    $"{project.Country} {source}{(unit.Length > 0 ? " (" + unit + ")" : "")}", driver, value, priority));
            }
        }
        return (values, applied);
    }

    /// <summary>The responsibility field a component belongs to.</summary>
    private static string Field(string id, DynamicPrimitiveDefinition definition) =>
        id.Contains("commissioning", StringComparison.Ordinal) ? "Commissioning"
        : id.Contains("testing", StringComparison.Ordinal) ? "Testing"
        : id.Contains("civil", StringComparison.Ordinal) ? "Civil"
        : id.Contains("architectural", StringComparison.Ordinal) ? "Architectural"
        : definition.Supply ? "Supply"
        : "Installation";

    /// <summary>
    /// Civil and Architectural give BuildersByThisPackage. Supply gives SupplyOnly unless
    /// Installation is Applicable, and Installation gives InstallOnly unless Supply is Applicable.
    /// Testing, Commissioning, and Supply or Installation when both apply give Included.
    /// </summary>
    private static DynamicResponsibility Responsible(string field, IReadOnlyDictionary<string, ResponsibilityDecision> responsibilities)
    {
        // A missing decision counts as not applying.
        bool Applies(string name) => responsibilities.TryGetValue(name, out var decision) && decision.State == Applicability.Applicable;
        return field switch
        {
            "Civil" or "Architectural" => DynamicResponsibility.BuildersByThisPackage,
            "Supply" when !Applies("Installation") => DynamicResponsibility.SupplyOnly,
            "Installation" when !Applies("Supply") => DynamicResponsibility.InstallOnly,
            _ => DynamicResponsibility.Included
        };
    }

    /// <summary>
    /// ByOthers or ByClient gives BuildersByOthers for Civil and Architectural and ExcludedMep for
    /// other fields, and NotApplicable gives ExcludedMep for every field. Any other state, such as
    /// ReviewRequired, gives MepInterface.
    /// </summary>
    private static DynamicResponsibility NotResponsible(string field, Applicability state) => state switch
    {
        Applicability.ByOthers or Applicability.ByClient when field is "Civil" or "Architectural" => DynamicResponsibility.BuildersByOthers,
        Applicability.NotApplicable or Applicability.ByOthers or Applicability.ByClient => DynamicResponsibility.ExcludedMep,
        _ => DynamicResponsibility.MepInterface
    };
}
