/*
 * Builds, for one BOQ item, a pricing context: discipline, item family, scope and responsibility
 * decisions, applicable standards, engineering rules, review notes and a SHA-256 fingerprint. The
 * constructor checks that the three knowledge versions agree, resolves the standards registry and
 * country pack once, and splits requirements into general and per-item sets. Resolve stacks
 * evidence in a fixed order: project defaults, text-extracted and structured requirements,
 * engineer overrides, then engineering rules, with higher priority winning at each step.
 * ResolveStandards picks one edition per standard for Resolve, and ResolveSourceTemplate wraps
 * Resolve with template drivers and rates. Fields are assigned only in the constructor, so one
 * engine can resolve many items.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using RenriRio.Core.Analysis;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;

namespace RenriRio.Core.PricingIntelligence;

public sealed class GlobalMepPricingContextEngine
{
    /// <summary>
    /// Every fingerprint includes this value, and each resolved context returns it, so changing it
    /// changes every fingerprint.
    /// </summary>
    public const string Version = "A3";
    /// <summary>
    /// A missing profile becomes an empty QsProjectProfile; currency is copied unchanged into each
    /// result.
    /// </summary>
    private readonly QsProjectProfile profile; private readonly string currency;
    private readonly Guid? projectId;
    private readonly MepStandardRegistry registry;
    private readonly CountryEngineeringPack countryPack;
    private readonly DynamicFamilyCatalog families;
    /// <summary>
    /// Requirements with no target item id; Resolve filters them against each item through Matches.
    /// </summary>
    private readonly ContextRequirement[] general;
    /// <summary>
    /// Requirements with a target item id, keyed by that id, so Resolve looks up one item's set
    /// directly instead of scanning all of them.
    /// </summary>
    private readonly IReadOnlyDictionary<Guid, ContextRequirement[]> byItem;
    /// <summary>
    /// Standard selections from the profile followed by those from each document; ResolveStandards
    /// uses them as its first candidates.
    /// </summary>
    private readonly ProjectStandardSelection[] selections;
    /// <summary>
    /// Distinct review notes from all documents; each Resolve copies them into its own list, so
    /// this array is never mutated.
    /// </summary>
    private readonly string[] documentReview;
    private readonly MepDisciplineClassifier classifier = new();
    private readonly DynamicLanguageNormalizer language = new();
    private readonly DynamicTechnicalParser technical = new();

    public GlobalMepPricingContextEngine(QsProjectProfile? profile = null, string currency = "", DynamicFamilyCatalog? families = null, Guid? projectId = null)
    {
        this.profile = profile ?? new QsProjectProfile();
        this.currency = currency; this.families = families ?? DynamicFamilyCatalog.Default; this.projectId = projectId;
        // The three versions must agree: either the registry is the newer version and both packs
        // are A2, or neither pack is A2. Example: newer registry, country pack A2, rules A1 gives
        // true != false on the second test and throws; another registry with A1 and A1 passes.
        bool a3 = this.profile.PricingBasis.StandardsRegistryVersion == "2026.09.10.2";
        if (a3 != (this.profile.PricingBasis.CountryPackVersion == "A2") ||
            a3 != (this.profile.PricingBasis.EngineeringRulesVersion == "A2"))
            throw new InvalidDataException("Inconsistent pricing knowledge versions. Preserve project and choose a complete supported version explicitly.");
        registry = MepStandardRegistry.ForVersion(this.profile.PricingBasis.StandardsRegistryVersion);
        // The country pack may differ from profile.Country; Resolve adds a fallback review note
        // when it does.
        countryPack = CountryAwareMepRulePackEngine.ForVersion(this.profile.PricingBasis.CountryPackVersion).Resolve(this.profile.Country);
        // Project-level and document-level requirements are merged before the split, so both kinds
        // feed the same matching.
        var allRequirements = this.profile.PricingBasis.Requirements.Concat(this.profile.PricingBasis.Documents.SelectMany(d => d.Requirements)).ToArray();
        general = allRequirements.Where(r => !r.Target.ItemId.HasValue).ToArray();
        // The null-forgiving ItemId!.Value holds because the Where keeps only requirements whose
        // ItemId has a value.
        byItem = allRequirements.Where(r => r.Target.ItemId.HasValue).GroupBy(r => r.Target.ItemId!.Value).ToDictionary(g => g.Key, g => g.ToArray());
        documentReview = this.profile.PricingBasis.Documents.SelectMany(d => d.Review).Distinct().ToArray();
        selections = this.profile.PricingBasis.Standards.Concat(this.profile.PricingBasis.Documents.SelectMany(d => d.Standards)).ToArray();
    }


    /// <summary>
    /// With no item given, a one-unit item is built from the template's English description,
    /// discipline and unit. The context from Resolve is bound to the template, then one decision
    /// per source driver and per configured rate is appended, and the fingerprint is rehashed.
    /// </summary>
    public static ResolvedItemPricingContext ResolveSourceTemplate(AnalysisTemplateVersion template, QsProjectProfile profile, string? currency = null, BoqItem? item = null, string approvedBy = "")
    {
        item ??= new BoqItem { Description = template.Item.Description.En, Discipline = template.Item.Discipline, Unit = template.Item.Unit, Quantity = 1m };
        // The engine is built from only profile and currency, so it uses the default family
        // catalog and no project id.
        var selected = new GlobalMepPricingContextEngine(profile, currency ?? "")
            .Resolve(item);
        var bound = PricingContextApplication.BindSourceTemplate(selected, template, approvedBy);
        var resolved = SourceTemplateRuleProvider.ResolveSourceInputs(template, profile, currency);
        var decisions = bound.Decisions.ToList();
        foreach (var pair in resolved.Drivers)
        {
            // Each driver needs an approved country rule keyed "TemplateId/driverKey" for the
            // profile's country; Last takes the latest in list order and throws
            // InvalidOperationException when none matches.
            var rule = profile.CountryRules.Last(r => r.RuleKey == template.TemplateId + "/" + pair.Key && r.CountryCode == profile.Country && r.Approval == RuleApprovalState.Approved);
            // Both value slots hold the driver value formatted with the invariant culture, so
            // decimals serialize the same on every machine; the evidence carries the rule's source
            // reference and version.
            decisions.Add(new("source-driver." + pair.Key, pair.Value.ToString(CultureInfo.InvariantCulture), pair.Value.ToString(CultureInfo.InvariantCulture), new(rule.SourceReference, "", "", null, null, "", rule.RuleKey, EvidencePriority.Specification, EvidenceConfidence.Confirmed, KnowledgeStatus.ProjectSpecified, rule.Version), false));
        }
        // Rates get ProjectDefault-priority evidence naming the market profile and its currency.
        foreach (var pair in resolved.Rates)
            decisions.Add(new("source-rate." + pair.Key, pair.Value.ToString(CultureInfo.InvariantCulture), pair.Value.ToString(CultureInfo.InvariantCulture), new("Market profile " + profile.Market.Id, "", "", null, null, "", "Configured market rate in " + profile.Market.Currency, EvidencePriority.ProjectDefault, EvidenceConfidence.Confirmed, KnowledgeStatus.ProjectSpecified, "1"), false));
        // Hashing the bound fingerprint together with the resolved inputs makes any change in a
        // driver or rate change the result.
        return bound with { Decisions = decisions, TemplateInputs = resolved, Fingerprint = Hash(new { bound.Fingerprint, resolved }) };
    }

    /// <summary>
    /// Returns the full context for one item; review notes pile up in a list that is de-duplicated
    /// at the end.
    /// </summary>
    public ResolvedItemPricingContext Resolve(BoqItem item, CancellationToken token = default)
    {
        // Cancellation is checked once on entry only; a cancel after that does not stop the work.
        token.ThrowIfCancellationRequested();
        var review = new List<string>(documentReview);
        var decisions = new List<ResolvedPricingDecision>();
        // The item's own evidence at Item priority and Explicit confidence; when SourceFile is
        // empty the source reads "BOQ item <id>". Later evidence is copied from it with `with`.
        var own = new PricingEvidence(item.SourceFile.Length > 0 ? item.SourceFile : "BOQ item " + item.Id, item.Description, item.SourceSheet, null, item.SourceRow, item.Section, "Item requirement", EvidencePriority.Item, EvidenceConfidence.Explicit, KnowledgeStatus.ProjectSpecified, "1");
        // Eight text fields are joined with spaces and normalized; the technical parser and the
        // underground stage check both read this string.
        string normalized = language.Normalize(string.Join(" ", item.Description, item.GeneralDescription, item.Specification, item.Group, item.System, item.Material, item.SizeOrCapacity, item.PressureOrRating));
        MepDiscipline discipline = item.Discipline;
        // Only HVAC and plumbing disciplines on the item are taken as given; any other value is
        // reclassified, and becomes Unknown with a review note when the classifier cannot
        // auto-commit.
        if (discipline is not (MepDiscipline.MechanicalHvac or MepDiscipline.MechanicalPlumbing))
        {
            var result = classifier.Classify(new(item.SourceFile, "", item.SourceSheet, item.Section, item.GeneralDescription, item.Description, item.ItemNumber, item.Unit, Array.Empty<string>(), MepDiscipline.Unknown, MepDiscipline.Unknown, Guid.Empty, MepDiscipline.Unknown, false));
            discipline = result.CanAutoCommit ? result.Discipline : MepDiscipline.Unknown;
            if (!result.CanAutoCommit) review.Add("Discipline ambiguous / non-MEP — review before Breakdown placement.");
        }
        // Use the canonical governance filter across all domain/engineer sources.
        var overridesFromProject = profile.PricingBasis.Overrides.Concat(item.EngineeringOverrides.Select(o => new EngineerContextOverride(o.Field == EngineeringOverrideField.CommercialScope ? "Scope" : o.Field.ToString(), o.Value, o.Engineer, o.ChangedAtUtc, o.Reason))).Concat(item.PricingContextOverrides).Where(o => o.Engineer.Length > 0).ToArray();
        // A "Scope" override is kept and also expanded through ScopeRuleProvider.FromScope into
        // one override per field, sharing engineer, reason and time. List order matters, because
        // each later lookup takes the last match.
        var itemOverrides = overridesFromProject.SelectMany(o => o.Field == "Scope"
            ? new[] { o }.Concat(ScopeRuleProvider.FromScope(o.Value).Select(p => o with { Field = p.Key, Value = p.Value }))
            : new[] { o }).ToArray();
        // A parsable engineer Discipline override replaces the classified discipline before family
        // resolution; an unparsable value is ignored.
        var disciplineOverride = itemOverrides.LastOrDefault(o => o.Field == "Discipline");
        if (disciplineOverride is not null && Enum.TryParse(disciplineOverride.Value, out MepDiscipline confirmedDiscipline))
            discipline = confirmedDiscipline;
        var family = CanonicalItemFamily.Resolve(item, families, discipline, itemOverrides);
        var definition = family.Family; var resolution = family.Resolution;
        var terms = technical.Parse(normalized, item);
        // Confidence is Confirmed only when the family resolution can be approved, otherwise High;
        // an engineer-confirmed resolution is raised to Confirmed below.
        var semantic = new MepItemSemanticContext(discipline, definition.Division, definition.Id, definition.Subfamily, item.Description, normalized, item.Section, item.Group, item.GeneralDescription, item.Unit, terms,
            resolution.CanApprove ? EvidenceConfidence.Confirmed : EvidenceConfidence.High, own with { Rule = "Existing discipline firewall + family catalog" });
        // The Package override is applied before the target is built, so requirement matching and
        // text extraction use the overridden package.
        var packageOverride = itemOverrides.LastOrDefault(o => o.Field == "Package");
        if (packageOverride is not null) semantic = semantic with { Package = packageOverride.Value };
        if (resolution.State == FamilyResolutionState.EngineerConfirmed) semantic = semantic with { Confidence = EvidenceConfidence.Confirmed };
        if (!resolution.CanApprove) review.Add(resolution.Explanation);
        var target = new ContextTarget(discipline, semantic.Package, semantic.Family, item.Section, item.Id);
        // Candidates come from general requirements, this item's keyed requirements and the item's
        // own evidence, each kept only when its target matches the semantic context.
        var candidates = new List<ContextRequirement>(general.Where(r => Matches(r.Target, semantic, item.Id))
            .Concat(byItem.GetValueOrDefault(item.Id, Array.Empty<ContextRequirement>()).Where(r => Matches(r.Target, semantic, item.Id)))
            .Concat(item.PricingContextEvidence.Where(r => Matches(r.Target, semantic, item.Id))));
        // Extracts requirements from one text field, tagging each with the item's evidence at the
        // given priority and rule label.
        void AddText(string? original, EvidencePriority priority, string rule) => candidates.AddRange(ScopeRuleProvider.Extract(original, target, own with { Priority = priority, Rule = rule }));
        AddText(item.Description, EvidencePriority.Item, "Item description");
        AddText(item.Notes, EvidencePriority.ItemRemarks, "Item remarks");
        AddText(item.GeneralDescription, EvidencePriority.Section, "Nearest source description");
        AddText(item.Group, EvidencePriority.Section, "Nearest source header");
        AddText(item.Specification, EvidencePriority.Specification, "Item specification");
        // Shared evidence for all defaults at ProjectDefault priority with GeneralDefault status;
        // a field's entry is replaced only when something beats it.
        var baseEvidence = new PricingEvidence("Project profile", "", "", null, null, "", "Configured default scope: " + profile.CommercialScope, EvidencePriority.ProjectDefault, EvidenceConfidence.Confirmed, KnowledgeStatus.GeneralDefault, "1");
        // Defaults when a flag is off: Supply and Installation are NotApplicable, Testing and
        // Commissioning are ReviewRequired, Civil and Architectural are ByOthers. Authority always
        // starts ReviewRequired. WorkStage takes the item's stage, else the project's stage when
        // there is exactly one, else Unclassified.
        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Scope"] = profile.CommercialScope.ToString(), ["Supply"] = profile.Dynamic.DefaultScope.Supply ? "Applicable" : "NotApplicable",
            ["Installation"] = profile.Dynamic.DefaultScope.Installation ? "Applicable" : "NotApplicable",
            ["Testing"] = profile.Dynamic.DefaultScope.Testing ? "Applicable" : "ReviewRequired",
            ["Commissioning"] = profile.Dynamic.DefaultScope.Commissioning ? "Applicable" : "ReviewRequired",
            ["Civil"] = profile.Dynamic.DefaultScope.CivilIncluded ? "Applicable" : "ByOthers",
            ["Architectural"] = profile.Dynamic.DefaultScope.ArchitecturalIncluded ? "Applicable" : "ByOthers",
            ["Authority"] = "ReviewRequired",
            ["WorkStage"] = (item.WorkStage != WorkStage.Unclassified ? item.WorkStage : profile.WorkStages.Count == 1 ? profile.WorkStages[0] : WorkStage.Unclassified).ToString()
        };
        // The demonstrated commercial scopes are explicit and do not inherit the broad project default.
        switch (profile.CommercialScope)
        {
            // Forces Supply on and Installation off; Testing, Commissioning and the other fields
            // keep their defaults.
            case CommercialScope.SupplyOnly or CommercialScope.MaterialOnly: values["Supply"] = "Applicable"; values["Installation"] = "NotApplicable"; break;
            case CommercialScope.InstallationOnly or CommercialScope.LabourOnly: values["Supply"] = "NotApplicable"; values["Installation"] = "Applicable"; break;
            // Clears Supply and Installation, but Commissioning keeps its default here.
            case CommercialScope.TestingOnly: values["Supply"] = "NotApplicable"; values["Installation"] = "NotApplicable"; values["Testing"] = "Applicable"; break;
            case CommercialScope.TestingAndCommissioning: values["Supply"] = "NotApplicable"; values["Installation"] = "NotApplicable"; values["Testing"] = "Applicable"; values["Commissioning"] = "Applicable"; break;
            // Forces the four delivery fields to Applicable; Civil, Architectural and Authority
            // keep their defaults.
            case CommercialScope.CompleteScope: foreach (var field in new[] { "Supply", "Installation", "Testing", "Commissioning" }) values[field] = "Applicable"; break;
        }
        // These locals are reused in the loops below, and each iteration assigns them before
        // reading them.
        ContextRequirement[] hit;
        ContextRequirement first;
        bool exclusion;
        ResponsibleParty partyDefault;
        string partyText;

        // Explicit structured source states outrank generic scope defaults. ByClient is a valid
        // client-supplied outcome and must not be left as NotSpecified after upload normalisation.
        if (item.Engineering?.CommercialStatus == CommercialStatus.ClientSupply)
            candidates.Add(new("Supply", "ByClient", target, own with { Rule = "Confirmed commercial status" }));
        // Confirmed commercial status adds an Item-priority, Explicit Supply candidate, strong
        // enough to pass the exclusion check below.
        if (item.Engineering?.CommercialStatus == CommercialStatus.ByOthers)
            candidates.Add(new("Supply", "ByOthers", target, own with { Rule = "Confirmed commercial status" }));
        // One evidence record per field, seeded with baseEvidence for every default key; fields
        // that appear only in candidates get an entry when they win.
        var priorities = values.Keys.ToDictionary(k => k, _ => baseEvidence);
        // Scope candidates are expanded into per-field candidates. ToArray materializes them
        // first, because adding to a List while it is being enumerated throws.
        candidates.AddRange(candidates.Where(r => r.Field == "Scope").SelectMany(r => ScopeRuleProvider.FromScope(r.Value).Select(p => r with { Field = p.Key, Value = p.Value })).ToArray());
        // Per field: keep High-or-better evidence, take only the top priority, and require one
        // agreed value. Example: two top-priority Testing candidates "Applicable" and
        // "NotApplicable" conflict, so the default stays and a note is added.
        foreach (var group in candidates.GroupBy(r => r.Field))
        {
            // Sorting by descending priority puts the top priority in eligible[0], which the next
            // line uses as its tie level.
            var eligible = group.Where(r => r.Evidence.Confidence >= EvidenceConfidence.High).OrderByDescending(r => r.Evidence.Priority).ToArray();
            if (eligible.Length == 0) { review.Add(group.Key + ": weak evidence retained for review."); continue; }
            hit = eligible.Where(r => r.Evidence.Priority == eligible[0].Evidence.Priority).ToArray();
            // When the top-priority values are only ByClient and NotApplicable, ByClient wins; if
            // any other value is mixed in, the conflict check below still fires.
            if (hit.Any(r => r.Value == "ByClient")) { if (hit.All(r => r.Value is "ByClient" or "NotApplicable")) hit = hit.Where(r => r.Value == "ByClient").ToArray(); }
            if (hit.Select(r => r.Value).Distinct().Count() > 1) { review.Add(group.Key + ": conflicting equal-priority evidence; existing applicability retained."); continue; }
            first = hit[0]; exclusion = first.Value is "NotApplicable" or "ByClient" or "ByOthers" or "IncludedElsewhere";
            // An exclusion value backed only by High confidence is rejected with a note, so the
            // default or earlier value remains.
            if (exclusion && first.Evidence.Confidence < EvidenceConfidence.Explicit) { review.Add(group.Key + ": exclusion requires explicit evidence."); continue; }
            values[group.Key] = first.Value;
            // When the winner's rule text is empty, a label "Resolved requirement Field = Value"
            // is built so the decision stays traceable.
            priorities[group.Key] = first.Evidence.Rule.Length > 0 ? first.Evidence : first.Evidence with { Rule = "Resolved requirement " + first.Field + " = " + first.Value };
        }
        // Iterates a snapshot, so values can be rewritten inside the loop.
        foreach (var pair in values.ToArray())
        {
            var eng = itemOverrides.LastOrDefault(o => o.Field == pair.Key); var source = priorities[pair.Key];
            // Every field gets one decision holding the resolved value and the override value.
            // When an engineer override exists, the decision is flagged and its evidence is
            // rebuilt at EngineerOverride priority.
            decisions.Add(new(pair.Key, pair.Value, eng?.Value ?? pair.Value, eng is null ? source : new(eng.Engineer, eng.Reason, "", null, null, "", "Manual Override", EvidencePriority.EngineerOverride, EvidenceConfidence.Confirmed, KnowledgeStatus.EngineerOverride, "1"), eng is not null));
            // The override replaces the value and its evidence, so responsibilities and the rule
            // comparison below see EngineerOverride priority.
            if (eng is not null) { values[pair.Key] = eng.Value; priorities[pair.Key] = decisions[^1].Evidence; }
        }
        // Override fields that are not yet in values, such as Discipline, Package or
        // "SupplyParty", are added with the last override per field winning; their decisions have
        // an empty resolved value.
        foreach (var o in itemOverrides.Where(o => !values.ContainsKey(o.Field)).GroupBy(o => o.Field).Select(g => g.Last()))
        {
            values[o.Field] = o.Value; priorities[o.Field] = new(o.Engineer, o.Reason, "", null, null, "", "Manual Override", EvidencePriority.EngineerOverride, EvidenceConfidence.Confirmed, KnowledgeStatus.EngineerOverride, "1");
            decisions.Add(new(o.Field, "", o.Value, priorities[o.Field], true));
        }
        var responsibilities = new Dictionary<string, ResponsibilityDecision>();
        // All seven fields were seeded as defaults and are never removed, so the values and
        // priorities lookups below always find them.
        foreach (string field in new[] { "Supply", "Installation", "Testing", "Commissioning", "Civil", "Architectural", "Authority" })
        {
            // A value that does not parse as Applicability, such as free text from an override,
            // becomes ReviewRequired with a note. Enum.TryParse also accepts numeric text.
            if (!Enum.TryParse<Applicability>(values[field], out var state)) { state = Applicability.ReviewRequired; review.Add(field + ": custom responsibility requires review."); }
            partyDefault = state switch { Applicability.Applicable => ResponsibleParty.Contractor, Applicability.ByClient => ResponsibleParty.Client, Applicability.ByOthers => ResponsibleParty.ByOthers, Applicability.NotApplicable => ResponsibleParty.NotApplicable, Applicability.IncludedElsewhere => ResponsibleParty.SpecialistVendor, Applicability.ReviewRequired => ResponsibleParty.Unknown, _ => ResponsibleParty.Contractor };
            // A "<Field>Party" entry, for example SupplyParty from an override, replaces the party
            // derived from state when it parses.
            var party = partyDefault; if (values.TryGetValue(field + "Party", out partyText!) && Enum.TryParse(partyText, out ResponsibleParty parsedParty)) party = parsedParty;
            responsibilities[field] = new(state, party, priorities[field]);
        }
        var country = countryPack;
        if (profile.Country.Length > 0 && country.Country != profile.Country) review.Add("Unknown country — General MEP fallback.");
        var active = ResolveStandards(item, semantic, own, review);
        // Keeps library rules for this version and the active standards, plus project rules, that
        // match jurisdiction, scope and target, have a source document and rule text, and are
        // verified. A standard-bound rule needs an active standard with the same non-empty
        // edition; NotApplicable needs Explicit confidence. Project rules come last, so on a
        // duplicate Id they replace library rules.
        var matchedEngineeringRules = CodeEngineeringRuleLibrary.ForVersion(profile.PricingBasis.EngineeringRulesVersion, active)
            .Concat(profile.PricingBasis.Rules)
            .Where(r => EngineeringReferenceReview.MatchesJurisdiction(r, profile))
            .Where(r => CodeEngineeringRuleLibrary.WithinScope(r, semantic) && r.Evidence.SourceDocument.Length > 0 && r.Evidence.Rule.Length > 0)
            .Where(r => Matches(r.Target, semantic, item.Id) && r.Evidence.Verification is not (KnowledgeStatus.UnknownReview or KnowledgeStatus.GeneralDefault or KnowledgeStatus.Unverified))
            .Where(r => r.StandardId.Length == 0 || active.Any(s => s.Definition.StandardId == r.StandardId && s.Edition.Length > 0 && r.Edition.Length > 0 && s.Edition == r.Edition))
            .Where(r => r.Evidence.Confidence >= EvidenceConfidence.High && (r.State != Applicability.NotApplicable || r.Evidence.Confidence >= EvidenceConfidence.Explicit))
            .GroupBy(r => r.Id).Select(g => g.Last()).ToArray();
        // Stamps each rule's standard id and edition into its evidence so decisions carry them.
        matchedEngineeringRules = matchedEngineeringRules.Select(r => r with { Evidence = r.Evidence with { StandardId = r.StandardId, StandardEdition = r.Edition } }).ToArray();
        // The full matched set goes to EngineeringReferenceReview, while matchedEngineeringRules
        // is narrowed below to the rules that changed a field.
        var governedEngineeringRules = matchedEngineeringRules;
        var componentRules = new List<CodeEngineeringRule>();
        // A rule applies only when its priority is strictly above the field's current priority.
        // Example: two rules for component.valves at the same priority; the first applies, and the
        // second then finds an equal priority and is skipped.
        foreach (var rule in matchedEngineeringRules.OrderByDescending(r => r.Evidence.Priority))
        {
            // Only testing and commissioning map onto responsibility fields; any other component
            // becomes a "component.<name>" decision.
            string field = rule.Component switch { "testing" => "Testing", "commissioning" => "Commissioning", _ => "component." + rule.Component };
            int pos = decisions.FindLastIndex(d => d.Field == field);
            if (priorities.TryGetValue(field, out var current) && current.Priority >= rule.Evidence.Priority)
            {
                // When an engineer override outranks the rule, the rule's state is still recorded
                // as EngineValue on the override decision.
                if (pos >= 0 && decisions[pos].ManualOverride) decisions[pos] = decisions[pos] with { EngineValue = rule.State.ToString() };
                continue;
            }
            priorities[field] = rule.Evidence;
            // Only Testing and Commissioning have responsibilities to replace here; the party
            // comes from the state alone, and ReviewRequired falls to Unknown.
            if (responsibilities.ContainsKey(field)) responsibilities[field] = new(rule.State, rule.State switch { Applicability.Applicable => ResponsibleParty.Contractor, Applicability.ByClient => ResponsibleParty.Client, Applicability.ByOthers => ResponsibleParty.ByOthers, Applicability.NotApplicable => ResponsibleParty.NotApplicable, Applicability.IncludedElsewhere => ResponsibleParty.SpecialistVendor, _ => ResponsibleParty.Unknown }, rule.Evidence);
            var decision = new ResolvedPricingDecision(field, rule.State.ToString(), rule.State.ToString(), rule.Evidence, false);
            // Replaces the field's last decision, or appends one when there is none.
            if (pos >= 0) decisions[pos] = decision; else decisions.Add(decision);
            componentRules.Add(rule);
        }
        matchedEngineeringRules = componentRules.ToArray();
        var engineeringReview = EngineeringReferenceReview.Assess(profile, semantic, active, decisions, governedEngineeringRules);
        review.AddRange(engineeringReview.Review);
        // Each active standard with no applied rule gets a note, keeping its identity visible
        // without any executable rule.
        foreach (var standard in active)
            if (!matchedEngineeringRules.Any(r => r.StandardId == standard.Definition.StandardId))
                review.Add(standard.Definition.CanonicalName + ": Project Specification Required — identity retained; executable coverage unavailable for this item/edition.");
        // This coverage note is added for every item, whatever was resolved.
        review.Add("Rule Coverage: Partial — Project Specification / Engineer Review Required.");
        // An overridden WorkStage that does not parse falls back to Unclassified.
        WorkStage stage = Enum.TryParse<WorkStage>(values["WorkStage"], out var parsedStage) ? parsedStage : WorkStage.Unclassified;
        // `is A or B` binds tighter than &&; the word checks are exact substring matches on the
        // normalized text.
        if (stage is WorkStage.SecondFix or WorkStage.FinalFix && normalized.Contains("underground") && (normalized.Contains("drain") || normalized.Contains("pipe")))
            review.Add("Stage Conflict — underground network against Second / Final Fix; review required.");
        if (stage is not (WorkStage.Unclassified or WorkStage.Mixed) && !StageRuleProvider.HasCoverage(semantic.Family, stage))
            review.Add("Work-stage component coverage requires review: " + semantic.Family + " / " + stage + "; existing costs retained.");
        // Stage decisions fill only fields that no earlier step decided.
        foreach (var decision in StageRuleProvider.Resolve(semantic.Family, stage)) if (!decisions.Any(d => d.Field == decision.Field)) decisions.Add(decision);
        // A resolved PricingType value beats the contract type, which falls back to "BOQ Unit
        // Rate" when blank.
        string pricingType = PricingTerminologyProvider.Normalize(values.GetValueOrDefault("PricingType", string.IsNullOrWhiteSpace(profile.ContractPricingType) ? "BOQ Unit Rate" : profile.ContractPricingType));
        // Lump sum is detected by the English word, case-insensitively, or by the Arabic term; it
        // only adds a note.
        if (pricingType.Contains("lump", StringComparison.OrdinalIgnoreCase) || pricingType.Contains("مقطوع"))
            review.Add("Lump Sum scope-gap review: verify missing quantities, interfaces, accessories and specification obligations. No automatic markup.");
        foreach (string field in new[] { "Testing", "Commissioning" }) if (responsibilities[field].State == Applicability.ReviewRequired) review.Add(field + ": independently unresolved.");
        var testingConcepts = TestingConceptProvider.Resolve(semantic, decisions, responsibilities);
        foreach (var concept in testingConcepts.Where(c => c.State == Applicability.ReviewRequired)) review.Add(concept.Name + ": family suggestion; confirm requirement and allowance.");
        // Active code packs effective by the pricing date, for the resolved country or "INT",
        // whose id or code family equals the code profile. Edition state: empty gives
        // NotSpecified, equal to the profile edition gives Resolved, anything else gives
        // Superseded.
        var editions = profile.Dynamic.CodePacks.Where(p => p.Active && p.EffectiveDate <= profile.PricingDate && (p.Country == country.Country || p.Country == "INT") && (p.Id == profile.CodeProfile || p.CodeFamily == profile.CodeProfile)).Select(p => new ResolvedEdition(p.Id, p.Edition, p.Edition.Length == 0 ? EditionResolutionState.NotSpecified : profile.CodeEdition == p.Edition ? EditionResolutionState.Resolved : EditionResolutionState.Superseded, p.Edition.Length > 0 && profile.CodeEdition == p.Edition, p.Authority)).ToArray();
        var tcConfiguration = item.CommercialTcConfiguration;
        // The item's TestingRate is the commercial factor; default texts are used when the item
        // has no configuration.
        var tcDecision = new CommercialTcDecision(item.TestingRate, "Commercial Factor",
            tcConfiguration?.Source ?? "Existing project/item commercial factor (legacy default when unchanged)",
            tcConfiguration?.Purpose ?? "Generic T&C allowance; engineering responsibility remains independent",
            tcConfiguration?.SeparateRisk ?? false,
            tcConfiguration?.DistinctScopeReason ?? "");
        // Assessed against the resolved Scope value and the final Testing state after rules.
        var testingAssessment = TestingCommercialReview.Assess(item, country.Country, values["Scope"], responsibilities["Testing"].State, projectId);
        review.AddRange(testingAssessment.Review);
        if (tcConfiguration is { SeparateRisk: true } && !tcDecision.CanCoexistWithActual)
            review.Add("Separate T&C commercial risk requires a named source and distinct-scope reason; generic allowance will not duplicate actual T&C costs.");
        // The family definition is looked up again by the semantic family id and falls back to the
        // resolved definition when the catalog has no match.
        var composition = AnalysisCompositionRuleProvider.Resolve(item, profile, families.Definitions.FirstOrDefault(f => f.Id == semantic.Family) ?? definition,
            semantic, responsibilities, decisions, matchedEngineeringRules, review);
            // The JSON shape is fixed by this anonymous type. Responsibilities are sorted by key
            // and standards are already sorted, so equal inputs hash equally; decision order still
            // affects the overrides and components lists.
            string fingerprint = Hash(new
        {
            editions, tcDecision, testing = testingConcepts.Select(c => new { c.Id, c.State }), Schema = "1",
            composition,
            profile.Dynamic.SpecificationDrivers, profile.Dynamic.ContractDrivers, profile.Dynamic.ApprovedDrivers, Version,
            semantic.Discipline, semantic.Package, semantic.Family, country.Country, CountryVersion = country.Version, Scope = values["Scope"], pricingType, stage,
            responsibilities = responsibilities.OrderBy(p => p.Key).Select(p => new { p.Key, p.Value.State, p.Value.Party, p.Value.Evidence.Priority, p.Value.Evidence.Verification }),
            standards = active.Select(s => new { s.Definition.StandardId, s.Edition, s.ManualOverride, s.Evidence.Priority }),
            rules = matchedEngineeringRules.Select(r => new { r.Id, r.Version, r.Component, r.State }),
            overrides = decisions.Where(d => d.ManualOverride).Select(d => new { d.Field, d.Value }),
            components = decisions.Where(d => d.Field.StartsWith("component.", StringComparison.Ordinal)).Select(d => new { d.Field, d.Value })
        });
        // Any version set other than the baseline registry with A1/A1 packs is rehashed with the
        // versions plus region, jurisdiction and authority, so baseline fingerprints stay the
        // same.
        if (profile.PricingBasis.StandardsRegistryVersion != "2026.09.10" || profile.PricingBasis.CountryPackVersion != "A1" || profile.PricingBasis.EngineeringRulesVersion != "A1")
            fingerprint = Hash(new { fingerprint, profile.PricingBasis.StandardsRegistryVersion, profile.PricingBasis.CountryPackVersion, profile.PricingBasis.EngineeringRulesVersion, profile.PricingBasis.Region, profile.PricingBasis.Jurisdiction, profile.PricingBasis.Authority });
        // Review notes are de-duplicated here, since steps can repeat the same text.
        return new(item.Id, semantic, country.Country, currency, country, values["Scope"], pricingType, stage, responsibilities, active, decisions, matchedEngineeringRules, review.Distinct().ToArray(), fingerprint, Version)
        { FamilyResolution = resolution, StandardsRegistryVersion = profile.PricingBasis.StandardsRegistryVersion, EngineeringRulesVersion = profile.PricingBasis.EngineeringRulesVersion, TestingConcepts = testingConcepts, Composition = composition, CommercialTc = tcDecision, TestingAssessment = testingAssessment, ReferenceAssessment = engineeringReview, LegacyEditions = editions };
    }

    /// <summary>
    /// Collects candidates from selections, from detections in the specification (Specification
    /// priority), description (item priority) and general description (Section priority), and from
    /// CodeProfile. A2 country defaults are added when nothing was elected, then one winner per
    /// standard id is kept.
    /// </summary>
    private IReadOnlyList<AppliedStandard> ResolveStandards(BoqItem item, MepItemSemanticContext semantic, PricingEvidence source, List<string> review)
    {
        var all = selections.Concat(registry.Detect(item.Specification, source with { Priority = EvidencePriority.Specification })).Concat(registry.Detect(item.Description, source)).Concat(registry.Detect(item.GeneralDescription, source with { Priority = EvidencePriority.Section })).ToList();
        if (profile.CodeProfile.Length > 0)
        {
            // CodeProfile detections take the project's CodeEdition; text that matches nothing is
            // kept only as a review note.
            var legacy = registry.Detect(profile.CodeProfile, new("Legacy CodeProfile", profile.CodeProfile, "", null, null, "", "", EvidencePriority.ProjectDefault, EvidenceConfidence.Unresolved, KnowledgeStatus.Unknown, "1"));
            if (legacy.Count > 0) all.AddRange(legacy.Select(s => s with { Edition = profile.CodeEdition }));
            else review.Add("Legacy / Custom Standard retained: " + profile.CodeProfile + " / " + profile.CodeEdition);
        }
        // An election is any active, non-country-default candidate that targets this item and is a
        // known, relevant registry standard; unknown ids do not count.
        bool hasElection = all.Any(s => s.IsActive && !s.IsCountryDefault && (s.Target is null || Matches(s.Target, semantic, item.Id)) && registry.Standards.TryGetValue(s.StandardId, out var st) && MepStandardRegistry.Relevant(st, semantic));
        if (profile.PricingBasis.CountryPackVersion == "A2" && !hasElection)
            foreach (var id in countryPack.DefaultStandardIds)
            {
                // The indexer expects every pack default id to exist in the registry.
                var def = registry.Standards[id];
                // Only nationally adopted standards with an adoption source are added, with an
                // empty edition, so they finish as NotSpecified with a note.
                if (MepStandardRegistry.Relevant(def, semantic) && def.AdoptionRole == StandardAdoptionRole.NationallyAdopted && def.AdoptionSourceUrl.Length != 0)
                    all.Add(new(id, "", null, "", "", "", true, true, false, false, 10,
                        new(def.AdoptionSourceUrl, "", "", null, null, "", "Verified national reference default; applicable project edition requires confirmation", EvidencePriority.CountryDefault, EvidenceConfidence.High, KnowledgeStatus.CountryDefault, countryPack.Version)));
            }
        var winners = new List<AppliedStandard>();
        // Candidate region, jurisdiction and authority act as wildcards when empty and otherwise
        // must match the profile exactly and case-sensitively.
        foreach (var group in all.Where(s => s.IsActive && (s.Target is null || Matches(s.Target, semantic, item.Id))
                && (s.Region.Length == 0 || s.Region == profile.PricingBasis.Region)
                && (s.Jurisdiction.Length == 0 || s.Jurisdiction == profile.PricingBasis.Jurisdiction)
                && (s.Authority.Length == 0 || s.Authority == profile.PricingBasis.Authority)).GroupBy(s => s.StandardId))
        {
            // Ids missing from the registry are noted and skipped.
            if (!registry.Standards.TryGetValue(group.Key, out var definition)) { review.Add("Unknown standard preserved: " + group.Key); continue; }
            if (!MepStandardRegistry.Relevant(definition, semantic)) continue;
            // Under the newer registry only, the definition's own region and jurisdiction must
            // match case-insensitively; a jurisdiction mismatch passes when the definition's
            // authority matches.
            if (profile.PricingBasis.StandardsRegistryVersion == "2026.09.10.2" &&
                ((definition.Region.Length > 0 && !definition.Region.Equals(profile.PricingBasis.Region, StringComparison.OrdinalIgnoreCase)) ||
                 (definition.Jurisdiction.Length > 0 && !definition.Jurisdiction.Equals(profile.PricingBasis.Jurisdiction, StringComparison.OrdinalIgnoreCase) && !(definition.Authority.Length > 0 && definition.Authority.Equals(profile.PricingBasis.Authority, StringComparison.OrdinalIgnoreCase)))))
            { review.Add(definition.CanonicalName + ": Authority context required; not applied outside " + definition.Region + " / " + definition.Jurisdiction); continue; }
            // Engineer overrides win first, then higher priority.
            var selected = group.OrderByDescending(s => s.IsEngineerOverride).ThenByDescending(s => s.Priority).ToArray();
            var winner = selected[0];
            // Example: two top candidates at equal priority with editions E1 and E2 conflict, so
            // the standard is dropped with a note.
            if (selected.Where(s => s.Priority == winner.Priority && s.IsEngineerOverride == winner.IsEngineerOverride).Select(s => s.Edition).Distinct().Count() > 1) { review.Add("Conflicting standard editions: " + group.Key); continue; }
            // Evidence is built when missing, at CountryDefault or ProjectDefault priority and
            // Unresolved confidence.
            var evidence = winner.Evidence ?? new("Project codes", "", "", null, null, "", "", winner.IsCountryDefault ? EvidencePriority.CountryDefault : EvidencePriority.ProjectDefault, EvidenceConfidence.Unresolved, winner.IsCountryDefault ? KnowledgeStatus.CountryDefault : KnowledgeStatus.Unknown, "1");
            if (winner.IsEngineerOverride) evidence = evidence with { Priority = EvidencePriority.EngineerOverride, Verification = KnowledgeStatus.EngineerOverride };
            winners.Add(new(definition, winner.Edition, evidence, winner.IsEngineerOverride) { EditionState = winner.Edition.Length == 0 ? EditionResolutionState.NotSpecified : winner.IsCountryDefault ? EditionResolutionState.CountryDefault : EditionResolutionState.Resolved });
            if (winner.Edition.Length == 0) review.Add(definition.CanonicalName + ": Edition Not Specified.");
        }
        // Sorting by standard id keeps the order stable for the fingerprint.
        return winners.OrderBy(s => s.Definition.StandardId).ToArray();
    }
    /// <summary>
    /// Each non-empty target dimension must match and empty ones are wildcards: a null item id,
    /// Unknown discipline, or an empty package, family or section. Package compares
    /// case-insensitively; section compares exactly.
    /// </summary>
    public static bool Matches(ContextTarget t, MepItemSemanticContext s, Guid id) => (t.ItemId is null || t.ItemId == id) && (t.Discipline == MepDiscipline.Unknown || t.Discipline == s.Discipline) && (t.Package.Length == 0 || t.Package.Equals(s.Package, StringComparison.OrdinalIgnoreCase)) && (t.Family.Length == 0 || DynamicFamilyCatalog.MatchesRuleFamily(s.Family, t.Family)) && (t.Section.Length == 0 || t.Section == s.Section);
    /// <summary>
    /// Serializes with System.Text.Json, encodes as UTF-8, hashes with SHA-256 and returns 64
    /// uppercase hex characters.
    /// </summary>
    internal static string Hash<T>(T value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(value))));
}
