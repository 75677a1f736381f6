/*
 * Decides the final MEP discipline of a priced bill-of-quantities line, so that decisive non-MEP
 * or building-fabric wording wins over incidental MEP terms. Both Resolve overloads honour an
 * engineer override first. They then gather the description, hierarchy, verified parent text,
 * primary object and confirmed section scope, and pass them to ResolveCore. While an evaluation
 * scope is active, ResolveCore memoises the ordered rule chain in ResolveContent per content key.
 * That chain tries non-MEP, mixed-scope, relevance, object and section rules before falling back
 * to a classifier. RetainMeasuredTrade and WithSemanticFallback then upgrade the result only under
 * narrow conditions on an Unknown or unresolved decision.
 */
using System.Text.RegularExpressions;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Domain;
using RenriRio.Core.Intelligence;
using RenriRio.Core.UseCases;

namespace RenriRio.Core.Classification;

public static class ItemDisciplineFirewall
{
    /// <summary>
    /// Cache key for ResolveContent. Record equality compares all nine fields, with strings
    /// compared ordinally and case-sensitively, so inputs that differ only in evidence text or
    /// letter case get separate entries.
    /// </summary>
    private sealed record ContentKey(string Description, string? Code, string? Unit, string Hierarchy, string General, string? Primary,
        MepDiscipline Scope, bool Confirmed, string Evidence);
    /// <summary>
    /// One classifier instance is shared by every call, and it is only reached when every earlier
    /// rule in ResolveContent declines.
    /// </summary>
    private static readonly MepDisciplineClassifier Classifier = new();
    /// <summary>
    /// Per-async-flow decision cache. It is null outside BeginImportEvaluation, in which case
    /// ResolveCore computes without caching. Tasks flowing from one scope share the same
    /// dictionary, which is why every access to it is locked.
    /// </summary>
    private static readonly AsyncLocal<Dictionary<ContentKey, FinalMepDisciplineDecision>?> Decisions = new();
    public const string Version = "item-discipline-firewall-1.6-confirmed-trade";
    /// <summary>
    /// Callers must dispose the returned scope. This restores the previous cache and ends the text,
    /// priced-object and detector evaluation scopes that it opens.
    /// </summary>
    public static IDisposable BeginImportEvaluation() => new EvaluationScope();

    /// <summary>
    /// Import-time overload. The hierarchy is ParentSection and ParentSubsection joined with a
    /// space, with blank parts dropped. VerifiedParent tries the subsection before the section.
    /// </summary>
    public static FinalMepDisciplineDecision Resolve(MepExtractedItemInput input, UniversalBoqItem item, MepPricedObjectResult pricedObject)
    {
        if (input.EngineerApprovedDiscipline is { } engineer) return new(ToProduction(engineer), "Engineer override", "Persistent engineer discipline override.", 1.0);
        var local = ResolveCore(item.RawDescription, item.ItemCode, item.Unit,
            string.Join(' ', new[] { item.ParentSection, item.ParentSubsection }.Where(value => !string.IsNullOrWhiteSpace(value))),
            VerifiedParent(item.RawDescription, input.GeneralDescription, [item.ParentSubsection, item.ParentSection]),
            pricedObject.PrimaryObject, ToProduction(input.ConfirmedScopeDiscipline), input.IsConfirmedMepScope, input.ScopeEvidence);
        // Measured-trade retention runs before the semantic fallback. Once it returns a Mechanical
        // or Electrical result, that result is no longer Unknown, and the semantic evidence only
        // changes unresolved decisions.
        return WithSemanticFallback(
            RetainMeasuredTrade(local, ToProduction(input.ConfirmedScopeDiscipline), input.IsConfirmedMepScope, input.ScopeEvidence, item.SourceRow,
                item.RawDescription, item.Unit, item.Quantity),
            input.SemanticEvidence, item.RawDescription, item.Unit, input.GeneralDescription, input.SemanticSection);
    }
    /// <summary>
    /// Overload for a merged item. Its scope, evidence, parents and description are pooled from
    /// every source occurrence and provenance record.
    /// </summary>
    public static FinalMepDisciplineDecision Resolve(BoqItem item)
    {
        if (EngineeringOverrideService.HasDisciplineOverride(item)) return new(item.Discipline, "Engineer override", "Persistent engineer discipline override.", 1.0);
        // Civil, Structural and Architectural scopes collapse to Other, and Unknown is dropped
        // before Distinct.
        var explicitScopes = item.SourceOccurrences.Where(source => source.IsConfirmedMepScope)
            .Select(source => source.MepScopeDiscipline)
            .Concat(item.MepProvenance.Where(source => source.IsConfirmedMepScope).Select(source => source.ScopeDiscipline))
            .Select(NormalizeConfirmedScope).Where(value => value != MepDiscipline.Unknown).Distinct().ToArray();
        // Scope counts as confirmed only when exactly one distinct discipline remains. For
        // example, Mechanical from one occurrence and Electrical from another gives two values, so
        // the scope falls back to Unknown and is not confirmed.
        bool confirmed = explicitScopes.Length == 1; var scope = confirmed ? explicitScopes[0] : MepDiscipline.Unknown;
        // Evidence is collected from confirmed sources even when the scope itself ended up
        // unconfirmed. Duplicates are removed case-insensitively and the parts are joined with ";
        // ", the separator IsAuthoritativeMepScopeEvidence splits on.
        string evidence = string.Join("; ", item.SourceOccurrences.Where(source => source.IsConfirmedMepScope).Select(source => source.MepScopeEvidence)
            .Concat(item.MepProvenance.Where(source => source.IsConfirmedMepScope).Select(source => source.ScopeEvidence)).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase));
        var primaryObject = item.MepPrimaryObject;
        // Without a stored primary object, one is re-extracted from a synthetic UniversalBoqItem.
        // That item carries normalized description and unit, an Uncertain general discipline and
        // empty classification fields.
        if (string.IsNullOrWhiteSpace(primaryObject))
        {
            var normalization = MepIntelligenceFoundation.Default.Normalization;
            primaryObject = new MepPricedObjectExtractor(null).Analyze(new UniversalBoqItem(
                Path.GetFileName(item.SourceFile), item.SourceSheet, item.SourceRow, item.ItemNumber, item.Description,
                normalization.NormalizeDescription(item.Description).Value, item.Unit, normalization.Normalize(item.Unit, MepTextSourceKind.Text).Value,
                item.Quantity, item.Section, item.Group, GeneralMepDiscipline.Uncertain, 0, "", [], item.SourceFile, false)).PrimaryObject;
        }
        // This lazy sequence is enumerated twice, once by string.Join for the hierarchy and once
        // by VerifiedParent.
        var parents = item.SourceOccurrences.SelectMany(source => source.OriginalHierarchy ?? [])
            .Concat(item.MepProvenance.SelectMany(source => new[] { source.ParentSection, source.ParentSubsection }))
            .Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase);
        // The general description replaces the description only when an occurrence captured more
        // than one source row and the general text begins with the description. An example is
        // "Supply cable" with general text "Supply cable tray 300mm".
        var canonicalDescription = item.SourceOccurrences.Any(s => s.CapturedSourceRowIds?.Count > 1)
            && item.GeneralDescription.StartsWith(item.Description, StringComparison.Ordinal)
            ? item.GeneralDescription : item.Description;
        var end = ResolveCore(canonicalDescription, item.ItemNumber, item.Unit, string.Join(' ', parents),
            VerifiedParent(canonicalDescription, item.GeneralDescription, parents), primaryObject, scope, confirmed, evidence);
        // The source row falls back to the first occurrence's row, then to 0, and 0 blocks
        // measured-trade retention. The semantic check uses the raw Description, not the canonical
        // one.
        return WithSemanticFallback(RetainMeasuredTrade(end, scope, confirmed, evidence,
            item.SourceRow > 0 ? item.SourceRow : item.SourceOccurrences.FirstOrDefault()?.SourceRow ?? 0,
            canonicalDescription, item.Unit, item.Quantity), item.ImportSemantics, item.Description, item.Unit, item.GeneralDescription, item.Section);
    }
    /// <summary>
    /// Upgrades only the "Unproven engineering relevance" result of ResolveContent to the confirmed
    /// Mechanical or Electrical section. Decisive non-MEP outcomes are never touched because their
    /// discipline is not Unknown.
    /// </summary>
    private static FinalMepDisciplineDecision RetainMeasuredTrade(FinalMepDisciplineDecision local, MepDiscipline scope,
        bool confirmed, string evidence, int sourceRow, string description, string unit, decimal quantity)
    {
        // The name is true whenever any precondition for retention fails: the local result is not
        // Unknown, carries another family, is unconfirmed, or has a scope outside Mechanical and
        // Electrical.
        bool structuralOwner = local.FinalDiscipline != MepDiscipline.Unknown
            || local.DisciplineFamily != "Unproven engineering relevance" || !confirmed
            || scope is not (MepDiscipline.Mechanical or MepDiscipline.Electrical);
        // && binds tighter than ||, so a blank unit alone does not block retention. The line is
        // kept local only when the unit is blank and the quantity is zero as well.
        if (structuralOwner || sourceRow <= 0 || string.IsNullOrWhiteSpace(description)
            || string.IsNullOrWhiteSpace(unit) && quantity == 0m || !IsAuthoritativeMepScopeEvidence(evidence)) return local;
        // The imported project has supplied the line's measured physical unit.
        // Only an unproven locality claim falls back; decisive non-MEP ownership
        // remains absolute even inside a Mechanical/Electrical trade section.
        return new(scope, "Unclassified Items", evidence, 0.96);
    }

    /// <summary>
    /// Accepts an import-time semantic reading only when it matches this exact row, agrees with the
    /// discipline of its own family, and the row is neither Other, mixed nor fabric-scoped.
    /// </summary>
    private static FinalMepDisciplineDecision WithSemanticFallback(FinalMepDisciplineDecision local,
        ImportSemanticEvidence evidence, string description, string unit, string general, string section)
    {
        // The ?. with != true returns early when evidence is null. This is why evidence.Result is
        // dereferenced directly afterwards.
        if (local.IsResolved || local.FinalDiscipline == MepDiscipline.Other
            || DisciplineScopeEngine.Analyze(description).IsMixed
            || evidence?.Matches(description, unit, general, section) != true
            || evidence.Result.RowKind != "PricedItem") return local;
        var discipline = MepPrimaryObjectDiscipline.Resolve(evidence.Result.Family);
        var relevance = MepRelevancePolicy.Assess(description, general);
        // A row that BuildingFabricScope flags yet still reads as engineering, without being
        // non-MEP, keeps its local decision.
        if (!relevance.IsNonMep && relevance.HasEngineeringSubject && BuildingFabricScope(description) is not null) return local;
        // The discipline mapped from the family must equal the discipline string the semantic
        // evidence reports. For example, a family that maps to Mechanical while the evidence says
        // "Electrical" is rejected.
        if (discipline is not (MepDiscipline.Mechanical or MepDiscipline.Electrical)
            || discipline.ToString() != evidence.Result.Discipline) return local;
        return new(discipline, evidence.Result.Family,
            "Validated item-context interpretation; local priced-object family corroborates discipline.", 0.90);
    }
    /// <summary>
    /// Chooses the text treated as the row's parent. The general description wins when it differs
    /// from the description and carries an engineering subject. Otherwise the first parent
    /// recognised as a contextual variant with an engineering subject is used, and failing that the
    /// general description anyway.
    /// </summary>
    private static string VerifiedParent(string description, string general, IEnumerable<string> parents)
    {
        if (general.Trim() != description.Trim() && MepRelevancePolicy.Assess(general, "").HasEngineeringSubject) return general;
        return parents.FirstOrDefault(parent => MepRelevancePolicy.IsContextualVariant(description, parent)
            && MepRelevancePolicy.Assess(parent, "").HasEngineeringSubject) ?? general;
    }
    /// <summary>
    /// Memoising wrapper around ResolveContent, also used recursively for variant parents.
    /// </summary>
    private static FinalMepDisciplineDecision ResolveCore(string description, string? itemCode, string? unit, string hierarchy, string generalDescription,
        string? primaryObject, MepDiscipline confirmedScope, bool isConfirmedScope, string scopeEvidence)
    {
        var content = Decisions.Value;
        if (content is null) return ResolveContent(description, itemCode, unit, hierarchy, generalDescription, primaryObject, confirmedScope, isConfirmedScope, scopeEvidence);
        var key = new ContentKey(description, itemCode, unit, hierarchy, generalDescription, primaryObject, confirmedScope, isConfirmedScope, scopeEvidence);
        // The lock is released during ResolveContent, so two flows may compute the same key
        // concurrently. TryAdd keeps whichever result arrives first.
        lock (content) if (content.TryGetValue(key, out var cached)) return cached;
        var decision = ResolveContent(description, itemCode, unit, hierarchy, generalDescription, primaryObject, confirmedScope, isConfirmedScope, scopeEvidence);
        // The cache stops growing at 4096 entries. Later decisions are still returned but not
        // stored.
        lock (content) if (content.Count < 4096) content.TryAdd(key, decision);
        return decision;
    }
    /// <summary>
    /// An ordered rule chain in which the first matching rule wins. Non-MEP and review outcomes
    /// come before any engineering match so incidental MEP words cannot take ownership. Confidences
    /// run 0.98 for decisive results, 0.96–0.88 for contextual results, and at most 0.49 for
    /// review.
    /// </summary>
    private static FinalMepDisciplineDecision ResolveContent(string description, string? itemCode, string? unit, string hierarchy, string generalDescription,
        string? primaryObject, MepDiscipline confirmedScope, bool isConfirmedScope, string scopeEvidence)
    {
        if (IsDecisiveNonMepPricedSubject(description))
            return new(MepDiscipline.Other, "Non-MEP priced object", "The priced subject is Civil/Architectural; incidental MEP references do not change ownership.", 0.98);
        // A fabric result of Other is a firm non-MEP decision. A result of Unknown, for example
        // wooden items without a clear fabric term, is returned for review at 0.49.
        if (BuildingFabricScope(description) is { } fabric)
            return new(fabric, "Building fabric context", fabric == MepDiscipline.Other
                ? "Building-fabric function is explicit; a shared catalog noun cannot establish MEP ownership."
                : "Trade function conflicts with a catalog match; functional evidence or engineering review is required.", fabric == MepDiscipline.Other ? 0.98 : 0.49);
        var itemScopes = DisciplineScopeEngine.Analyze(description);
        if (itemScopes.IsMixed) return new(MepDiscipline.Unknown, "Mixed scope", "The priced row contains independent Mechanical and Electrical subjects; engineering review is required.", 0.49);
        // The context for relevance is the hierarchy, plus the general description only if it
        // differs from the description, plus scope evidence only when the scope is confirmed.
        var base_context = hierarchy + " " + (generalDescription.Trim() != description.Trim() ? generalDescription : "") + " " + (isConfirmedScope ? scopeEvidence : "");
        var evidence = MepRelevancePolicy.Assess(description, base_context);
        // Service earthworks take the discipline they report. An Unknown service result falls to
        // review confidence.
        if (evidence.ServiceEarthwork is { } service)
            return new(service, "Associated civil works", evidence.Reason, service == MepDiscipline.Unknown ? 0.49 : 0.98);
        // Variant parent selection mirrors VerifiedParent, but falls back to the hierarchy instead
        // of the general description.
        var variantParent = generalDescription.Trim() != description.Trim() && MepRelevancePolicy.Assess(generalDescription, "").HasEngineeringSubject
            ? generalDescription : hierarchy;
        bool sourceBackedVariant = MepRelevancePolicy.IsContextualVariant(description, variantParent)
            && MepRelevancePolicy.Assess(variantParent, "").HasEngineeringSubject;
        if (evidence.IsNonMep)
            return new(MepDiscipline.Other, "Non-MEP priced function", evidence.Reason, 0.96);
        // Within the "is" pattern, "or" combines the two enum values, so this requires a confirmed
        // Mechanical or Electrical scope, authoritative evidence and a supporting primary object.
        bool recognizedSupportingScope = isConfirmedScope && confirmedScope is MepDiscipline.Mechanical or MepDiscipline.Electrical
            && IsAuthoritativeMepScopeEvidence(scopeEvidence) && MepPrimaryObjectDiscipline.IsSupporting(primaryObject);
        // This is the exact family string RetainMeasuredTrade looks for when deciding to upgrade a
        // row from a confirmed measured section.
        if (!evidence.HasEngineeringSubject && !sourceBackedVariant && !recognizedSupportingScope && !MepRelevancePolicy.IsCapacityVariant(description))
            return new(MepDiscipline.Unknown, "Unproven engineering relevance", evidence.Reason, 0.49);
        if (itemScopes.IsDecisive)
            return new(itemScopes.PrimaryDiscipline, itemScopes.Family,
                $"Priced subject '{itemScopes.Subject}' owns the item; referenced equipment does not change responsibility.", 0.98);
        // A variant such as a continuation row or tag inherits its parent's discipline only when
        // the parent, resolved alone with no hierarchy or scope, is itself resolved.
        if (sourceBackedVariant)
        {
            var parentFamily = DynamicFamilyCatalog.Default.Recognize(variantParent, "", MepDiscipline.Unknown, "");
            var parent = ResolveCore(variantParent, "", unit, "", "", parentFamily?.PrimaryObject ?? "",
                MepDiscipline.Unknown, false, "");
            if (parent.IsResolved)
                return new(parent.FinalDiscipline, "Source-backed technical variant",
                    $"Technical continuation/tag is supported by its original engineering parent. {parent.DisciplineEvidence}", 0.96);
        }
        var normalized = TextNormalizer.NormalizeForDiscipline(description);
        // A generic pipe mention with no fluid-service word, under Electrical context and without
        // functional scope, is sent to review. An example is "PVC pipes 25mm" under an electrical
        // hierarchy, because it may be cable containment.
        if (Regex.IsMatch(normalized, @"\b(?:pipe|pipes|مواسير|ماسوره)\b")
            && !Regex.IsMatch(normalized, @"\b(?:water|drain|drainage|sewage|fire|gas)\b|مياه|صرف|حريق|غاز")
            && DisciplineScopeEngine.Analyze(hierarchy + " " + generalDescription).PrimaryDiscipline == MepDiscipline.Electrical
            && !MepRelevancePolicy.Assess(description, "").HasFunctionalScope)
            return new(MepDiscipline.Unknown, "Pipe function requires review",
                "Local cable scope conflicts with a generic pipe match; fluid service or electrical containment must be established.", 0.49);
        // A primary object with inherent Mechanical or Electrical ownership decides before section
        // scope is considered.
        var objectDiscipline = MepPrimaryObjectDiscipline.Resolve(primaryObject);
        if (objectDiscipline is MepDiscipline.Mechanical or MepDiscipline.Electrical)
            return new(objectDiscipline, primaryObject!,
                $"PrimaryObject '{primaryObject}' has inherent {objectDiscipline} ownership.", 0.97);
        if (MepPrimaryObjectDiscipline.IsSupporting(primaryObject) && isConfirmedScope
            && confirmedScope is MepDiscipline.Mechanical or MepDiscipline.Electrical)
            return new(confirmedScope, primaryObject!,
                $"Recognized supporting MEP object '{primaryObject}' is owned by confirmed {confirmedScope} scope ({scopeEvidence}).", 0.88);
        // Section ownership applies when the row has an engineering subject, or when it is a
        // capacity variant whose general or hierarchy text names an explicit MEP subject. The
        // section must be a confirmed Mechanical or Electrical scope with authoritative evidence.
        if ((evidence.HasEngineeringSubject || MepRelevancePolicy.IsCapacityVariant(description) && HasExplicitMepSubject(generalDescription + " " + hierarchy))
            && isConfirmedScope && confirmedScope is MepDiscipline.Mechanical or MepDiscipline.Electrical
            && IsAuthoritativeMepScopeEvidence(scopeEvidence))
            return new(confirmedScope, "Source section", scopeEvidence, 0.96);
        // The classifier sees only the hierarchy, general description, description, code and unit,
        // with every other context field empty or Unknown.
        var classification = Classifier.Classify(new DisciplineItemContext(string.Empty, string.Empty, string.Empty, hierarchy,
            generalDescription, description, itemCode!, unit!, [], MepDiscipline.Unknown,
            MepDiscipline.Unknown, Guid.Empty, MepDiscipline.Unknown, false), null);
        if (classification.CanAutoCommit) return new(classification.Discipline, classification.Family,
            "Item/block content validation: " + classification.Reason, classification.Confidence);
        // Non-committable classifier output becomes Unknown with confidence capped at 0.49. For
        // example, 0.7 becomes 0.49 while 0.3 stays 0.3.
        return new(MepDiscipline.Unknown, classification.Family,
            "Item-level evidence is insufficient or conflicting; source naming cannot decide FinalDiscipline. " + classification.Reason,
            Math.Min(0.49, classification.Confidence));
    }

    /// <summary>
    /// Recognises priced subjects that are civil or architectural regardless of MEP words that
    /// follow. Most patterns are anchored at the start of the normalized text, with optional
    /// English or Arabic measurement and supply/install prefixes. Blank text is never decisive.
    /// </summary>
    private static bool IsDecisiveNonMepPricedSubject(string value)
    {
        var normalized = TextNormalizer.NormalizeForDiscipline(value).Trim();
        if (normalized.Length == 0)
            return false;
        if (Regex.IsMatch(
            normalized,
            @"^(?:by\s+(?:square|linear|cubic)\s+met(?:er|re)\s+)?(?:\d+(?:\.\d+)?\s*(?:g|gm|kg)\s*/?\s*m2\s+)?(?:non\s+woven\s+)?geo\s*textiles?\b",
            RegexOptions.CultureInvariant))
            return true;
        if (Regex.IsMatch(
            normalized,
            @"^(?:(?:بالمتر(?:\s+(?:المسطح|المربع))?|توريد|وتركيب|تركيب|و|supply|install|installation|provide|and|of|the)\s+)*(?:raised(?:\s+access)?\s+floor(?:ing)?|(?:ال)?ارضيه\s+(?:ال)?مرتفعه)\b",
            RegexOptions.CultureInvariant))
            return true;
        if (Regex.IsMatch(
            normalized,
            @"^(?:(?:supply|install|provide|and)\s+)*(?:vanity\s+)?(?:engineered\s+)?(?:stone|marble|granite|quartz)\s+(?:counter\s*top|work\s*top|ledge)\b",
            RegexOptions.CultureInvariant))
            return true;
        if (Regex.IsMatch(
            normalized,
            @"^(?:(?:توريد|وتركيب|تركيب|واختبار|اختبار)\s+)*(?:(?:ال)?اعمال\s+(?:ال)?(?:مدنيه|معماريه|مباني|نجاره|تشطيبات)|(?:تشطيبات|نجاره|دهانات|محاره)\s+(?:ال)?(?:حوائط|جدران|ابواب|اسقف))\b",
            RegexOptions.CultureInvariant))
            return true;
        if (Regex.IsMatch(
            normalized,
            @"^(?:(?:توريد|وتركيب|تركيب|و)\s+)*(?:ال)?(?:خزانه|خزائن|دولاب|دواليب|رفوف)\s+(?:ال)?تخزين\b",
            RegexOptions.CultureInvariant))
            return true;
        // This exemption runs before the unanchored concrete-foundation test. Text naming an
        // equipment or machine base or foundation is therefore not decisive, even if it also says
        // "concrete foundations".
        if (Regex.IsMatch(normalized, @"\b(?:equipment|machine)\s+(?:base|foundation)\b|\b(?:plain\s+|reinforced\s+)?concrete\s+equipment\s+base\b", RegexOptions.CultureInvariant))
            return false;
        if (Regex.IsMatch(normalized, @"\b(?:reinforced\s+)?concrete\s+foundations?\b", RegexOptions.CultureInvariant))
            return true;

        // Matches a trade noun only at the start after optional prefixes. For example, "by square
        // meter supply and install ceiling tiles" matches, while a row that merely mentions
        // painting later does not.
        return Regex.IsMatch(
            normalized,
            @"^(?:(?:by\s+(?:number|linear\s+meter|square\s+meter|cubic\s+meter))\s+)?" +
            @"(?:(?:supply(?:\s+and)?\s+install|provide(?:\s+and)?\s+install)\s+)?" +
            @"(?:all\s+)?" +
            @"(?:civil(?:\s+(?:and\s+)?(?:architectural|arch))?\s+works?|architectural\s+works?|paint(?:ing)?|plaster(?:ing)?|tiles?|(?:suspended|false)\s+ceilings?|ceiling\s+(?:finish|tiles?|works?)|doors?\s+(?:and\s+windows?|works?|installation|replacement|joinery|ironmongery)|windows?\s+(?:works?|installation|replacement|joinery)|joinery|curtain\s+wall|floor\s+finish|masonry|blockwork|formwork|rebar|reinforcement|asphalt|(?:reinforced\s+)?concrete\s+(?:works?|foundations?|trench(?:es)?)|rc\s+(?:works?|foundations?|trench(?:es)?)|builder(?:s)?\s+(?:work|opening))\b",
            RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Shared test for a description that clearly names a single MEP subject. Non-MEP and mixed
    /// rows are rejected, a decisive scope is accepted, and otherwise the row needs an engineering
    /// subject without fabric wording.
    /// </summary>
    public static bool HasExplicitMepSubject(string description)
    {
        if (IsDecisiveNonMepPricedSubject(description))
            return false;
        var scopes = DisciplineScopeEngine.Analyze(description);
        if (scopes.IsMixed) return false;
        if (scopes.IsDecisive) return true;
        return BuildingFabricScope(description) is null && MepRelevancePolicy.Assess(description, "").HasEngineeringSubject;
    }

    /// <summary>
    /// True when any of the three non-MEP tests holds.
    /// </summary>
    public static bool IsConfirmedNonMepSubject(string description)
        => IsDecisiveNonMepPricedSubject(description) || BuildingFabricScope(description) == MepDiscipline.Other
            || MepRelevancePolicy.Assess(description, "").IsNonMep;

    /// <summary>
    /// Returns null when the row is not building fabric, Other when a fabric term appears without
    /// an engineering subject, and Unknown for other wood or fabric rows.
    /// </summary>
    private static MepDiscipline? BuildingFabricScope(string description)
    {
        var text = TextNormalizer.NormalizeForDiscipline(description);
        bool Has(string pattern) => Regex.IsMatch(text, pattern, RegexOptions.CultureInvariant);
        // The local function Has captures the variable, so after this reassignment every Has test
        // sees only the text before the first "with"/"including"-style word. For example, "Wooden
        // door complete with electrical lock" is tested as "wooden door".
        text = Regex.Split(text, @"\b(?:complete\s+with|including|with|شامل|شاملة|مزود)\b", RegexOptions.CultureInvariant)[0];
        bool wood = Has(@"\b(?:wood(?:en)?|timber|hardwood|softwood|oak|teak|خشب|خشبي|خشبية)\b");
        bool fabric = Has(@"\b(?:facade|façade|external\s+elevation|terrace|cladding|joinery|pergola|balustrade|decorative|shading|واجهات|واجهة|ديكور|تكسيات)\b");
        if (!wood && !fabric) return null;
        // Functional scope is assessed on the full description, unlike the truncated Has tests.
        if (MepRelevancePolicy.Assess(description, "").HasFunctionalScope) return null;
        if (Has(@"\b(?:ventilation|airflow|air\s+(?:intake|exhaust|supply|return)|(?:supply|return|exhaust)\s+air|duct(?:work)?|plumbing|potable\s+water|cold\s+water|hot\s+water|drainage|sewage|irrigation|electrical|wiring|تهوية|تكييف|كهرباء|صرف|تغذية\s+مياه)\b"))
            return null;
        return fabric && !MepRelevancePolicy.Assess(description, "").HasEngineeringSubject ? MepDiscipline.Other : MepDiscipline.Unknown;
    }

    /// <summary>
    /// Anything other than Mechanical, Electrical or NonMep maps to Unknown.
    /// </summary>
    private static MepDiscipline ToProduction(GeneralMepDiscipline value) => value switch
    {
        GeneralMepDiscipline.Mechanical => MepDiscipline.Mechanical,
        GeneralMepDiscipline.Electrical => MepDiscipline.Electrical,
        GeneralMepDiscipline.NonMep => MepDiscipline.Other,
        _ => MepDiscipline.Unknown,
    };
    /// <summary>
    /// Evidence is authoritative only when every ";"-separated part starts with one of three
    /// prefixes, compared ordinally and case-sensitively. For example, "Accepted source range:
    /// A1:F40; sheet: explicit section heading" passes, but any extra part fails it, and empty
    /// evidence fails too.
    /// </summary>
    public static bool IsAuthoritativeMepScopeEvidence(string evidence)
    {
        var parts = evidence.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length != 0 && parts
            .All(value => value.StartsWith("Accepted source range:", StringComparison.Ordinal)
                || value.StartsWith("sheet: explicit section heading", StringComparison.Ordinal)
                || value.StartsWith("sheet: standard CSI division heading", StringComparison.Ordinal));
    }
    /// <summary>
    /// Unlike ToProduction, this keeps Other and folds Civil, Structural and Architectural into it.
    /// Only Unknown is dropped by the caller.
    /// </summary>
    private static MepDiscipline NormalizeConfirmedScope(MepDiscipline value) => value switch
    {
        MepDiscipline.Mechanical => MepDiscipline.Mechanical,
        MepDiscipline.Electrical => MepDiscipline.Electrical,
        MepDiscipline.Other or MepDiscipline.Civil or MepDiscipline.Structural or MepDiscipline.Architectural => MepDiscipline.Other,
        _ => MepDiscipline.Unknown,
    };
    /// <summary>
    /// Field initializers run before the constructor body. The outer cache is captured, then the
    /// text, priced-object and detector scopes open in that order.
    /// </summary>
    private sealed class EvaluationScope : IDisposable
    {
        private readonly Dictionary<ContentKey, FinalMepDisciplineDecision>? previous = Decisions.Value;
        private readonly IDisposable textScope = TextNormalizer.BeginImportEvaluation();
        private readonly IDisposable pricedScope = MepPricedObjectExtractor.BeginImportEvaluation();
        private readonly IDisposable detectorScope = GeneralMepDisciplineDetector.BeginImportEvaluation();
        /// <summary>
        /// "??=" reuses an outer scope's dictionary, so only the outermost scope creates a cache.
        /// </summary>
        public EvaluationScope() => Decisions.Value ??= new();
        /// <summary>
        /// Restores the captured cache first, then closes the inner scopes in reverse order of
        /// opening.
        /// </summary>
        public void Dispose() { Decisions.Value = previous; detectorScope.Dispose(); pricedScope.Dispose(); textScope.Dispose(); }
    }
}
