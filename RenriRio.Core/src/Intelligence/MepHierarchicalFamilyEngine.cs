/*
 * Assigns each priced BOQ object a discipline, system, family, subfamily and product type, and
 * reports whether that hierarchy is valid, how confident it is and why. Classify first asks the
 * shared DynamicFamilyCatalog about the item. When the catalog answers and the primary object is
 * outside the local kind table, the catalog entry builds the hierarchy. Otherwise PrimaryKind
 * reduces the primary object to a kind, its discipline is settled, and Resolve picks a fixed or
 * context-driven hierarchy. Validate, ProvenanceIssues, Confidence and Reason then judge the
 * result. The only instance state is the text normalization used for phrase matching.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Intelligence;

public sealed class MepHierarchicalFamilyEngine : IMepFamilyClassifier
{
    public const string Version = "4.0.0-universal";
    /// <summary>
    /// Normalizes descriptions and matches phrases for every context test in HasAny; it is set once
    /// in the constructor.
    /// </summary>
    private readonly IMepTextNormalization normalization;
    /// <summary>
    /// Maps each kind name that PrimaryKind can return to the one family it must carry, and
    /// Validate enforces it. Keys compare ordinally, so lookups rely on PrimaryKind returning
    /// exactly the casing stored here. Resolve gives each key a hierarchy with the same family, so
    /// the local path agrees with this table.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> AllowedFamilyByKind = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["Pipe"] = "Pipes", ["Valve"] = "Valves", ["Cable"] = "Cables", ["Cable Tray"] = "Containment",
        ["FCU"] = "HVAC Equipment", ["AHU"] = "HVAC Equipment", ["FAHU"] = "HVAC Equipment", ["Duct"] = "Ductwork",
        ["Pump"] = "Pumps", ["Tank"] = "Tanks", ["Water Heater"] = "Water Heaters", ["Sprinkler"] = "Fire Fighting Devices",
        ["Floor Drain"] = "Drainage Fixtures", ["Lighting Fixture"] = "Fixtures", ["LED Downlight"] = "Fixtures",
        ["Socket Outlet"] = "Wiring Devices", ["Smoke Detector"] = "Detection Devices", ["IP Camera"] = "CCTV Devices",
        ["Distribution Board"] = "Distribution Equipment", ["Switchboard"] = "Distribution Equipment", ["Circuit Breaker"] = "Protection Devices",
        ["Transformer"] = "Power Equipment", ["Generator"] = "Power Equipment", ["Isolator"] = "Wiring Devices", ["Lighting Switch"] = "Wiring Devices",
        ["Push Button"] = "Wiring Devices", ["Electrical Meter"] = "Metering", ["Electrical Wire"] = "Wiring", ["Lighting Outlet"] = "Wiring Devices",
        ["Communication Outlet"] = "Communication Devices", ["Intercom Unit"] = "Intercom Devices", ["SMATV Device"] = "SMATV Devices", ["Electrical Conduit"] = "Containment",
        ["Cable Ladder"] = "Containment", ["Trunking"] = "Containment", ["Fire Alarm Device"] = "Detection Devices", ["Earthing System"] = "Earthing", ["Lightning Protection"] = "Lightning Protection",
        ["Inspection Chamber"] = "Chambers", ["Valve Chamber"] = "Chambers", ["Meter Chamber"] = "Chambers", ["Pull Pit"] = "Chambers", ["Electrical Manhole"] = "Chambers", ["Manhole"] = "Chambers",
        ["Duct Bank"] = "Associated Civil", ["Equipment Base"] = "Associated Civil", ["Trench"] = "Associated Civil", ["Excavation"] = "Associated Civil", ["Backfilling"] = "Associated Civil",
        ["Sleeve"] = "Builders' Work", ["Opening"] = "Builders' Work", ["Builders Work"] = "Builders' Work"
    };

    /// <summary>
    /// When no normalization is passed, the default from MepIntelligenceFoundation is used.
    /// </summary>
    public MepHierarchicalFamilyEngine(IMepTextNormalization? normalization = null) => this.normalization = normalization ?? MepIntelligenceFoundation.Default.Normalization;

    /// <summary>
    /// Classifies each input in order and materializes the results at once. A null element raises
    /// from the single-item overload and aborts the whole batch.
    /// </summary>
    public IReadOnlyList<MepFamilyClassificationResult> Classify(IEnumerable<MepFamilyClassificationInput> inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        return inputs.Select(Classify).ToArray();
    }

    /// <summary>
    /// Has two paths: a shared-catalog path for primary objects the local table does not know, and
    /// a local path that resolves by kind. Both copy the source location from the priced object and
    /// turn mismatched provenance into an issue. Throws when the input, its source item or its
    /// priced object is null.
    /// </summary>
    public MepFamilyClassificationResult Classify(MepFamilyClassificationInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(input.SourceItem);
        ArgumentNullException.ThrowIfNull(input.PricedObject);
        var source = input.SourceItem;
        var priced = input.PricedObject;
        // The catalog is the static default instance; only the normalization is injectable.
        var catalog = RenriRio.Core.Analysis.Dynamic.DynamicFamilyCatalog.Default;
        // Only Mechanical and Electrical carry over; any other detected value becomes Unknown,
        // which later makes the shared path take its discipline from the catalog entry.
        var sourceOnlyDiscipline = source.DetectedDiscipline switch
        {
            GeneralMepDiscipline.Mechanical => MepDiscipline.Mechanical,
            GeneralMepDiscipline.Electrical => MepDiscipline.Electrical,
            _ => MepDiscipline.Unknown
        };
        // Recognition from the description and its section headings is tried first, and the lookup
        // by primary object is only the fallback. The result is computed for every input but used
        // only on the shared path below.
        var shared = catalog.Recognize(source.RawDescription, string.Join(' ', source.ParentSection, source.ParentSubsection), sourceOnlyDiscipline)
            ?? catalog.ByPrimaryObject(priced.PrimaryObject, sourceOnlyDiscipline);
        // The shared path runs only when the catalog found an entry, a primary object exists, and
        // PrimaryKind does not recognise it. Any primary object known to the local table goes
        // through Resolve even if the catalog also knows it.
        if (shared is not null && priced.PrimaryObject.Length > 0 && PrimaryKind(priced.PrimaryObject).Length == 0)
        {
            // If the recognised entry has no canonical family, the entry looked up by primary
            // object is used instead. When that also fails, Family stays empty, and the result
            // is reported as invalid.
            var exactPrimary = shared.CanonicalFamily.Length > 0 ? shared : catalog.ByPrimaryObject(priced.PrimaryObject, sourceOnlyDiscipline);
            // The archetype refines the subfamily and is named in the reason. When it is null, the
            // catalog subfamily is used and the reason says the subtype requires specification.
            var architectural = catalog.Archetype(shared, source.RawDescription);
            // Discipline comes from the catalog entry only when the source gave neither Mechanical
            // nor Electrical. Enum.Parse throws if the entry's discipline text is not a
            // GeneralMepDiscipline name. The primary object is kept verbatim as the product type.
            var resolved = new MepFamilyHierarchy(
                sourceOnlyDiscipline == MepDiscipline.Unknown ? Enum.Parse<GeneralMepDiscipline>(shared.Discipline) : source.DetectedDiscipline,
                shared.System,
                exactPrimary?.CanonicalFamily ?? string.Empty,
                architectural?.Name.En ?? shared.Subfamily,
                priced.PrimaryObject);
            // Provenance issues come first in the list. Validate looks the object up with
            // ByPrimaryObject, so if Recognize matched a different entry whose family disagrees,
            // the mismatch shows up here as an issue.
            var problems = ProvenanceIssues(source, priced);
            problems.AddRange(Validate(priced.PrimaryObject, resolved).Issues);
            if (resolved.Family.Length == 0) problems.Add("Shared catalog entry has no canonical family; review required.");
            // Confidence is only High or Low here, with no Medium. Material is passed through as
            // given, so it may be empty rather than "Unknown".
            return new MepFamilyClassificationResult(resolved, priced.TechnicalAttributes.Material,
                problems.Count == 0 ? MepFamilyConfidence.High : MepFamilyConfidence.Low,
                $"Shared engineering catalog {shared.Id}; {architectural?.Id ?? "subtype requires specification"}",
                problems.Count == 0, problems, priced.PrimaryObject, priced.Workbook, priced.Sheet, priced.SourceRow, priced.SourcePath);
        }
        // Section and subsection are appended to the description so that phrases in headings, such
        // as "chilled water", can pick the system.
        var context = normalization.NormalizeDescription(string.Join(' ', source.RawDescription, source.ParentSection, source.ParentSubsection));
        var kind = PrimaryKind(priced.PrimaryObject);
        var inherentDiscipline = InherentDiscipline(kind);
        // A mixed or uncertain detected discipline is replaced by the kind's inherent one. An
        // explicit Mechanical or Electrical is kept even when it conflicts, and Validate then
        // reports the conflict.
        var discipline = ResolveDiscipline(source.DetectedDiscipline, inherentDiscipline);
        var resolution = Resolve(kind, priced, context, discipline);
        var hierarchy = new MepFamilyHierarchy(discipline, resolution.System, resolution.Family, resolution.Subfamily, resolution.ProductType);
        var validation = Validate(priced.PrimaryObject, hierarchy);
        var provenanceIssues = ProvenanceIssues(source, priced);
        // Validation and provenance messages are merged, validation first, with ordinal duplicates
        // removed.
        var issues = validation.Issues.Concat(provenanceIssues).Distinct(StringComparer.Ordinal).ToArray();
        // A provenance mismatch alone makes the result invalid even when the hierarchy itself
        // passes.
        var valid = validation.IsValid && provenanceIssues.Count == 0;
        // Confidence is based on the source's detected discipline, not the resolved one.
        var confidence = Confidence(kind, resolution, valid, source.DetectedDiscipline);
        var reason = Reason(priced.PrimaryObject, kind, resolution, confidence, valid, issues);
        return new MepFamilyClassificationResult(hierarchy, resolution.Material, confidence, reason, valid, issues, priced.PrimaryObject, priced.Workbook, priced.Sheet, priced.SourceRow, priced.SourcePath);
    }

    /// <summary>
    /// A blank primary object is always invalid. When the catalog knows the object and the local
    /// table does not confirm the family, the catalog's canonical family and discipline decide.
    /// Otherwise the local table and the inherent-discipline rules apply.
    /// </summary>
    public MepFamilyValidationResult Validate(string primaryObject, MepFamilyHierarchy hierarchy)
    {
        ArgumentNullException.ThrowIfNull(hierarchy);
        if (string.IsNullOrWhiteSpace(primaryObject))
            return new(false, new[] { "A Family cannot be validated without a recognized PrimaryObject." });

        // The hierarchy's own discipline selects the catalog domain, and anything but Mechanical
        // or Electrical becomes Unknown.
        var sourceDomain = hierarchy.Discipline switch
        {
            GeneralMepDiscipline.Mechanical => MepDiscipline.Mechanical,
            GeneralMepDiscipline.Electrical => MepDiscipline.Electrical,
            _ => MepDiscipline.Unknown
        };
        var catalog = RenriRio.Core.Analysis.Dynamic.DynamicFamilyCatalog.Default;
        // The lookup within the hierarchy's discipline is tried first; a lookup with Unknown
        // discipline runs only when that returns null.
        var shared = catalog.ByPrimaryObject(primaryObject, sourceDomain)
            ?? catalog.ByPrimaryObject(primaryObject, MepDiscipline.Unknown);
        var kind = PrimaryKind(primaryObject);
        // Catalog rules apply when the kind is unknown locally or the hierarchy's family differs
        // from the table's. For example, kind Pipe with family Pipes skips this branch, while kind
        // Pipe with family Valves takes it whenever the catalog knows the object.
        if (shared is not null && (kind.Length == 0 || !AllowedFamilyByKind.TryGetValue(kind, out var kindFamily) || !hierarchy.Family.Equals(kindFamily, StringComparison.Ordinal)))
        {
            var issues = new List<string>();
            if (shared.CanonicalFamily != hierarchy.Family) issues.Add($"Primary object requires family {shared.CanonicalFamily}.");
            // Disciplines are compared as text against the enum name, and only when the
            // hierarchy's discipline is Mechanical or Electrical.
            if (sourceDomain != MepDiscipline.Unknown && shared.Discipline != sourceDomain.ToString()) issues.Add("Source discipline conflicts with primary object; review required.");
            return new(issues.Count == 0, issues);
        }

        var issuesLegacy = new List<string>();
        // With no local kind and no catalog entry, an empty or "Unknown" family passes because
        // nothing was claimed; any other family is rejected.
        if (kind.Length == 0)
        {
            if (hierarchy.Family.Length > 0 && !hierarchy.Family.Equals("Unknown", StringComparison.Ordinal))
                issuesLegacy.Add("A Family cannot be validated without a recognized PrimaryObject.");
            return new(issuesLegacy.Count == 0, issuesLegacy);
        }
        // The indexer cannot miss, since a non-empty kind from PrimaryKind is always a key of the
        // table.
        var allowedFamily = AllowedFamilyByKind[kind];
        if (!hierarchy.Family.Equals(allowedFamily, StringComparison.Ordinal))
            issuesLegacy.Add($"PrimaryObject '{primaryObject}' requires Family '{allowedFamily}', not '{hierarchy.Family}'.");
        var inherent = InherentDiscipline(kind);
        // Only an explicit Mechanical or Electrical discipline can conflict. Other disciplines
        // pass, as do kinds with no inherent discipline such as chambers, associated civil and
        // builders' work. For example, kind Pipe with Discipline Electrical gets an
        // incompatibility issue.
        if (inherent != GeneralMepDiscipline.Uncertain && hierarchy.Discipline is GeneralMepDiscipline.Mechanical or GeneralMepDiscipline.Electrical && hierarchy.Discipline != inherent)
            issuesLegacy.Add($"PrimaryObject '{primaryObject}' is incompatible with Discipline '{hierarchy.Discipline}'.");
        // These checks add a specific message on top of the family mismatch above, so a cable
        // filed as containment reports two issues.
        if (kind == "Cable" && hierarchy.Family.Equals("Containment", StringComparison.Ordinal))
            issuesLegacy.Add("A cable cannot be classified as containment.");
        if (kind == "Cable Tray" && hierarchy.Family.Equals("Cables", StringComparison.Ordinal))
            issuesLegacy.Add("Cable tray cannot be classified as cable.");
        return new(issuesLegacy.Count == 0, issuesLegacy);
    }

    /// <summary>
    /// Maps a kind to system, family, subfamily, product type, material and a specificity from 0 to
    /// 3 that drives Confidence. Fixed kinds get 3, except Tank and Electrical Wire, which get 2.
    /// Duct uses the material as its subfamily and drops to 2 when the material is Unknown. An
    /// empty or unmatched kind yields an all-Unknown resolution with specificity 0.
    /// </summary>
    private Resolution Resolve(string kind, MepPricedObjectResult priced, MepNormalizedText context, GeneralMepDiscipline discipline)
    {
        // Empty material becomes "Unknown". This lowers specificity for pipes and ducts and adds a
        // note to the reason.
        var material = priced.TechnicalAttributes.Material.Length > 0 ? priced.TechnicalAttributes.Material : "Unknown";
        return kind switch
        {
            "Pipe" => ResolvePipe(priced, context, material),
            "Valve" => ResolveValve(priced, context, material),
            "Cable" => ResolveCable(priced, context, material),
            "Cable Tray" => new("Power", "Containment", "Cable Tray", "Cable Tray", material, 3),
            "FCU" => new("HVAC", "HVAC Equipment", "Terminal Units", "FCU", material, 3),
            "AHU" => new("HVAC", "HVAC Equipment", "Air Handling Units", "AHU", material, 3),
            "FAHU" => new("HVAC", "HVAC Equipment", "Air Handling Units", "FAHU", material, 3),
            "Duct" => new("HVAC", "Ductwork", material == "Unknown" ? "Unknown" : material, "Air Duct", material, material == "Unknown" ? 2 : 3),
            "Pump" => ResolvePump(context, material),
            "Tank" => new("Plumbing", "Tanks", "Water Storage", "Water Tank", material, 2),
            "Water Heater" => new("Plumbing", "Water Heaters", "Domestic Water Heating", "Water Heater", material, 3),
            "Sprinkler" => new("Fire Fighting", "Fire Fighting Devices", "Sprinklers", "Sprinkler", material, 3),
            "Floor Drain" => new("Drainage", "Drainage Fixtures", "Floor Drains", "Floor Drain", material, 3),
            "Lighting Fixture" => new("Lighting", "Fixtures", "Lighting Fixtures", "Lighting Fixture", material, 3),
            "LED Downlight" => new("Lighting", "Fixtures", "LED Fixtures", "LED Downlight", material, 3),
            "Socket Outlet" => new("Power", "Wiring Devices", "Socket Outlets", "Socket Outlet", material, 3),
            "Smoke Detector" => new("Fire Alarm", "Detection Devices", "Smoke Detection", "Smoke Detector", material, 3),
            "IP Camera" => new("ELV", "CCTV Devices", "IP CCTV", "IP Camera", material, 3),
            "Distribution Board" => new("Power", "Distribution Equipment", "Distribution Boards", "Distribution Board", material, 3),
            "Switchboard" => new("Power", "Distribution Equipment", "Switchboards", "Switchboard", material, 3),
            "Circuit Breaker" => new("Power", "Protection Devices", "Circuit Breakers", "Circuit Breaker", material, 3),
            "Transformer" => new("Power", "Power Equipment", "Transformers", "Transformer", material, 3),
            "Generator" => new("Power", "Power Equipment", "Generators", "Generator", material, 3),
            "Isolator" => new("Power", "Wiring Devices", "Isolators", "Isolator", material, 3),
            "Lighting Switch" => new("Lighting", "Wiring Devices", "Lighting Control", "Lighting Switch", material, 3),
            "Push Button" => new("Lighting", "Wiring Devices", "Control Devices", "Push Button", material, 3),
            "Electrical Meter" => new("Power", "Metering", "Energy Meters", "kWh Meter", material, 3),
            "Electrical Wire" => new("Power", "Wiring", "Electrical Wires", "Electrical Wire", material, 2),
            "Lighting Outlet" => new("Lighting", "Wiring Devices", "Lighting Outlets", "Lighting Outlet", material, 3),
            "Communication Outlet" => new("ELV", "Communication Devices", "Data / Telephone Outlets", "Communication Outlet", material, 3),
            "Intercom Unit" => new("ELV", "Intercom Devices", "Audio / Video Intercom", "Intercom Unit", material, 3),
            "SMATV Device" => new("ELV", "SMATV Devices", "Television Distribution", "SMATV Device", material, 3),
            "Electrical Conduit" => new("Power", "Containment", "Conduits", "Electrical Conduit", material, 3),
            "Cable Ladder" => new("Power", "Containment", "Cable Ladder", "Cable Ladder", material, 3),
            "Trunking" => new("Power", "Containment", "Trunking", "Trunking", material, 3),
            "Fire Alarm Device" => new("Fire Alarm", "Detection Devices", "Fire Alarm Devices", "Fire Alarm Device", material, 3),
            "Earthing System" => new("Infrastructure", "Earthing", "Earthing System", "Earthing System", material, 3),
            "Lightning Protection" => new("Infrastructure", "Lightning Protection", "Lightning Protection", "Lightning Protection", material, 3),
            "Valve Chamber" or "Meter Chamber" or "Inspection Chamber" or "Electrical Manhole" or "Pull Pit" or "Manhole" =>
                ResolveChamber(kind, discipline, context, material),
            "Excavation" or "Duct Bank" or "Backfilling" or "Equipment Base" or "Trench" =>
                ResolveAssociatedCivil(kind, discipline, context, material),
            "Builders Work" or "Opening" or "Sleeve" =>
                ResolveBuildersWork(kind, discipline, material),
            _ => new("Unknown", "Unknown", "Unknown", "Unknown", material, 0)
        };
    }

    /// <summary>
    /// The Subfamily slot holds the material and the ProductType slot holds PipeProduct's result.
    /// For example, a "chilled water" context with material "Steel" gives HVAC, Chilled Water Pipe
    /// and specificity 3.
    /// </summary>
    private Resolution ResolvePipe(MepPricedObjectResult priced, MepNormalizedText context, string material)
    {
        var system = PipeSystem(context);
        var subfamily = PipeProduct(system, material, context);
        // Specificity is 1 without a system, 2 with a system but Unknown material, and 3
        // otherwise. Specificity 1 forces Low confidence, so a pipe whose system cannot be read
        // from context never rates above Low.
        var specificity = system == "Unknown" ? 1 : material == "Unknown" ? 2 : 3;
        return new(system, "Pipes", material, subfamily, material, specificity);
    }

    /// <summary>
    /// A valve with no system phrase in its context is assigned Mechanical Services at specificity
    /// 2, which caps its confidence at Medium.
    /// </summary>
    private Resolution ResolveValve(MepPricedObjectResult priced, MepNormalizedText context, string material)
    {
        var system = PipeSystem(context);
        if (system == "Unknown") system = "Mechanical Services";
        // The comparison is ordinal, so only the exact casing "Butterfly Valve" yields that
        // product. Other casings still reach this kind through PrimaryKind but become plain
        // "Valve".
        var product = priced.PrimaryObject.Equals("Butterfly Valve", StringComparison.Ordinal) ? "Butterfly Valve" : "Valve";
        return new(system, "Valves", product, product, material, system == "Mechanical Services" ? 2 : 3);
    }

    /// <summary>
    /// The family is fixed to "Cables" and the Subfamily slot carries the voltage class. The
    /// ProductType slot joins insulation, armour and known material with '/'.
    /// </summary>
    private static Resolution ResolveCable(MepPricedObjectResult priced, MepNormalizedText context, string material)
    {
        var attrs = priced.TechnicalAttributes;
        // "LV Power Cable" is chosen when the primary object is exactly "Power Cable", when the
        // voltage ends in " V", or when it is "0.6 kV" or "1 kV". A plain "Cable" with any other
        // voltage stays "Power Cable".
        var family = priced.PrimaryObject.Equals("Power Cable", StringComparison.Ordinal) || attrs.Voltage.EndsWith(" V", StringComparison.Ordinal) || attrs.Voltage == "0.6 kV" || attrs.Voltage == "1 kV" ? "LV Power Cable" : "Power Cable";
        // Empty values are dropped and case-insensitive duplicates removed. For example,
        // insulation "XLPE", armour "SWA" and material "Copper" give "XLPE/SWA/Copper" with
        // specificity 3. With no attributes, the product type is the family name and specificity
        // is 2.
        var attributes = new[] { attrs.CableInsulation, attrs.CableArmour, material == "Unknown" ? string.Empty : material }
            .Where(value => value.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var subfamily = attributes.Length == 0 ? family : string.Join('/', attributes);
        return new("Power", "Cables", family, subfamily, material, attributes.Length == 0 ? 2 : 3);
    }
    /// <summary>
    /// The tests run in order, and Electrical discipline wins for every chamber kind. Inspection
    /// Chamber and Manhole then map to Drainage, and Valve and Meter Chambers to Water. Only Pull
    /// Pit or Electrical Manhole under a non-electrical discipline reach the context test.
    /// </summary>
    private Resolution ResolveChamber(string kind, GeneralMepDiscipline discipline, MepNormalizedText context, string material)
    {
        var system = discipline == GeneralMepDiscipline.Electrical ? "Underground Distribution"
            : kind == "Inspection Chamber" || kind == "Manhole" ? "Drainage"
            : kind == "Valve Chamber" || kind == "Meter Chamber" ? "Water"
            : HasAny(context, "drainage", "sewage", "صرف") ? "Drainage" : "Mechanical Services";
        return new(system, "Chambers", kind, kind, material, 3);
    }
    /// <summary>
    /// Electrical discipline gives Underground Distribution for every civil kind. Otherwise
    /// Equipment Base gets Equipment and the rest get Mechanical Services. The kind serves as both
    /// subfamily and product type.
    /// </summary>
    private static Resolution ResolveAssociatedCivil(string kind, GeneralMepDiscipline discipline, MepNormalizedText context, string material)
        => new(discipline == GeneralMepDiscipline.Electrical ? "Underground Distribution" : kind == "Equipment Base" ? "Equipment" : "Mechanical Services",
            "Associated Civil", kind, kind, material, 3);
    /// <summary>
    /// Only Electrical discipline yields Electrical Services; every other discipline gives
    /// Mechanical Services.
    /// </summary>
    private static Resolution ResolveBuildersWork(string kind, GeneralMepDiscipline discipline, string material)
        => new(discipline == GeneralMepDiscipline.Electrical ? "Electrical Services" : "Mechanical Services", "Builders' Work", kind, kind, material, 3);
    /// <summary>
    /// Phrases are tested in the priority order fire fighting, HVAC, drainage, so a context naming
    /// both fire fighting and drainage resolves to Fire Fighting. With no match, Plumbing is
    /// assumed and the subfamily becomes "Plumbing Pumps".
    /// </summary>
    private Resolution ResolvePump(MepNormalizedText context, string material)
    {
        var system = HasAny(context, "fire fighting", "fire pump", "مكافحه حريق") ? "Fire Fighting"
            : HasAny(context, "chilled water", "chw", "hvac", "تكييف") ? "HVAC"
            : HasAny(context, "drainage", "sewage", "sump", "صرف") ? "Drainage" : "Plumbing";
        return new(system, "Pumps", $"{system} Pumps", "Pump", material, 3);
    }

    /// <summary>
    /// The first match wins, in the order Fire Fighting, HVAC, Drainage, Plumbing, so a description
    /// with "sprinkler" and "drainage" is Fire Fighting. "Unknown" results when nothing matches;
    /// ResolvePipe turns that into specificity 1 and ResolveValve into Mechanical Services.
    /// </summary>
    private string PipeSystem(MepNormalizedText context)
    {
        if (HasAny(context, "fire fighting", "sprinkler", "fire protection", "مكافحه حريق", "رشاشات")) return "Fire Fighting";
        if (HasAny(context, "chilled water", "chw", "hvac", "تكييف")) return "HVAC";
        if (HasAny(context, "drainage", "sanitary", "sewage", "soil", "waste", "rainwater", "صرف")) return "Drainage";
        if (HasAny(context, "plumbing", "domestic water", "cold water", "hot water", "water supply", "سباكه", "مياه", "تغذيه")) return "Plumbing";
        return "Unknown";
    }

    /// <summary>
    /// Only Fire Fighting with a sprinkler phrase, Plumbing with a cold or hot water phrase,
    /// Drainage and HVAC get a system-specific product. Every HVAC pipe is named Chilled Water
    /// Pipe.
    /// </summary>
    private string PipeProduct(string system, string material, MepNormalizedText context)
    {
        if (system == "Fire Fighting" && HasAny(context, "sprinkler", "رشاشات")) return "Sprinkler Pipe";
        // Cold water is tested before hot water, so text naming both yields Cold Water Pipe.
        if (system == "Plumbing" && HasAny(context, "cold water", "مياه بارده")) return "Cold Water Pipe";
        if (system == "Plumbing" && HasAny(context, "hot water", "مياه ساخنه")) return "Hot Water Pipe";
        if (system == "Drainage") return "Drainage Pipe";
        if (system == "HVAC") return "Chilled Water Pipe";
        // The fallback names the product from the material, such as "Copper Pipe", or plain "Pipe"
        // when the material is Unknown.
        return material == "Unknown" ? "Pipe" : $"{material} Pipe";
    }

    /// <summary>
    /// Returns true when any phrase is found; matching rules such as case and spacing are those of
    /// the normalization's ContainsPhrase.
    /// </summary>
    private bool HasAny(MepNormalizedText text, params string[] phrases)
        => phrases.Any(phrase => normalization.ContainsPhrase(text, phrase));

    /// <summary>
    /// Reduces a primary object to a table kind, ignoring case, or to an empty string when none
    /// applies. Only three forms change the name: "Butterfly Valve" becomes Valve, "Power Cable"
    /// becomes Cable, and anything ending in " Pipe" becomes Pipe. Every other match returns the
    /// key in its stored casing, so "fcu" gives "FCU".
    /// </summary>
    private static string PrimaryKind(string primaryObject)
    {
        // An empty primary object has no kind, which sends Resolve to the Unknown resolution and
        // Confidence to Low.
        if (primaryObject.Length == 0) return string.Empty;
        if (primaryObject.Equals("Cable Tray", StringComparison.OrdinalIgnoreCase)) return "Cable Tray";
        if (primaryObject.Equals("Butterfly Valve", StringComparison.OrdinalIgnoreCase)) return "Valve";
        if (primaryObject.Equals("LED Downlight", StringComparison.OrdinalIgnoreCase)) return "LED Downlight";
        if (primaryObject.Equals("Smoke Detector", StringComparison.OrdinalIgnoreCase)) return "Smoke Detector";
        if (primaryObject.Equals("IP Camera", StringComparison.OrdinalIgnoreCase)) return "IP Camera";
        foreach (var kind in new[] { "Isolator", "Lighting Switch", "Push Button", "Electrical Meter", "Electrical Wire", "Lighting Outlet", "Communication Outlet", "Intercom Unit", "SMATV Device", "Electrical Conduit", "Cable Ladder", "Trunking", "Fire Alarm Device", "Earthing System", "Lightning Protection" })
            if (primaryObject.Equals(kind, StringComparison.OrdinalIgnoreCase)) return kind;
        if (primaryObject.Equals("Power Cable", StringComparison.OrdinalIgnoreCase) ||
            primaryObject.Equals("Cable", StringComparison.OrdinalIgnoreCase))
            return "Cable";
        // The suffix test catches qualified names such as "Copper Pipe", but a name with "Pipe"
        // elsewhere, like "Pipe Sleeve", does not match.
        if (primaryObject.Equals("Pipe", StringComparison.OrdinalIgnoreCase) ||
            primaryObject.EndsWith(" Pipe", StringComparison.OrdinalIgnoreCase))
            return "Pipe";
        if (primaryObject.Equals("Valve", StringComparison.OrdinalIgnoreCase)) return "Valve";
        // As a last resort, the object is matched case-insensitively against every table key.
        return AllowedFamilyByKind.Keys.FirstOrDefault(kind => kind.Equals(primaryObject, StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
    }

    /// <summary>
    /// Chambers, associated civil and builders' work have no inherent discipline and return
    /// Uncertain, so their discipline comes only from the source.
    /// </summary>
    private static GeneralMepDiscipline InherentDiscipline(string kind) => kind switch
    {
        "Cable" or "Cable Tray" or "Cable Ladder" or "SMATV Device" or "Electrical Conduit" or "Distribution Board" or "Trunking" or "Isolator" or "Lighting Fixture" or "Electrical Meter" or "LED Downlight" or "Socket Outlet" or "Intercom Unit" or "Lighting Outlet" or "Lighting Switch" or "Electrical Wire" or "Earthing System" or "Circuit Breaker" or "Push Button" or "Switchboard" or "Transformer" or "Smoke Detector" or "Fire Alarm Device" or "IP Camera" or "Generator" or "Communication Outlet" or "Lightning Protection" => GeneralMepDiscipline.Electrical,
        "Valve" or "Water Heater" or "Floor Drain" or "Sprinkler" or "Pipe" or "FAHU" or "Duct" or "Pump" or "Tank" or "FCU" or "AHU" => GeneralMepDiscipline.Mechanical,
        _ => GeneralMepDiscipline.Uncertain
    };

    /// <summary>
    /// For example, detected MixedMep with kind Pump gives Mechanical, detected Uncertain with kind
    /// Manhole stays Uncertain, and detected Electrical with kind Pipe stays Electrical.
    /// </summary>
    private static GeneralMepDiscipline ResolveDiscipline(GeneralMepDiscipline detected, GeneralMepDiscipline inherent)
        => detected is GeneralMepDiscipline.MixedMep or GeneralMepDiscipline.Uncertain && inherent != GeneralMepDiscipline.Uncertain
            ? inherent : detected;

    /// <summary>
    /// Confidence is Low when the result is invalid, the kind is unresolved or specificity is 1 or
    /// less. High needs specificity 3 and a detected discipline other than Uncertain, and
    /// everything else is Medium. For example, a valid Plumbing pipe with Unknown material has
    /// specificity 2 and gets Medium.
    /// </summary>
    private static MepFamilyConfidence Confidence(string kind, Resolution resolution, bool valid, GeneralMepDiscipline detected)
    {
        if (!valid || kind.Length == 0 || resolution.Specificity <= 1) return MepFamilyConfidence.Low;
        return resolution.Specificity >= 3 && detected != GeneralMepDiscipline.Uncertain ? MepFamilyConfidence.High : MepFamilyConfidence.Medium;
    }

    /// <summary>
    /// An unresolved kind, then an invalid hierarchy, take precedence over the normal explanation,
    /// which names the primary object, family and system and notes an Unknown material.
    /// </summary>
    private static string Reason(string primary, string kind, Resolution resolution, MepFamilyConfidence confidence, bool valid, IReadOnlyList<string> issues)
    {
        if (kind.Length == 0) return "PrimaryObject is unresolved; no Family was invented.";
        if (!valid) return "Rejected incompatible hierarchy: " + string.Join("; ", issues);
        var materialNote = resolution.Material == "Unknown" ? " Material remains Unknown." : string.Empty;
        return $"PrimaryObject '{primary}' controls Family '{resolution.Family}'; contextual evidence selected System '{resolution.System}'.{materialNote} Confidence={confidence}.";
    }

    /// <summary>
    /// Compares workbook, sheet, row and path between the source item and the priced result using
    /// ordinal text equality, and adds a single issue for any difference. It returns a new mutable
    /// list so the shared path can append to it.
    /// </summary>
    private static List<string> ProvenanceIssues(UniversalBoqItem source, MepPricedObjectResult priced)
    {
        var issues = new List<string>();
        if (!source.Workbook.Equals(priced.Workbook, StringComparison.Ordinal) ||
            !source.Sheet.Equals(priced.Sheet, StringComparison.Ordinal) ||
            source.SourceRow != priced.SourceRow ||
            !source.SourcePath.Equals(priced.SourcePath, StringComparison.Ordinal))
            issues.Add("Phase 2B source and Phase 3A result provenance do not match.");
        return issues;
    }

    /// <summary>
    /// Holds the intermediate output of Resolve. Specificity runs from 0 for an unknown kind to 3
    /// for a fully specified one and feeds Confidence.
    /// </summary>
    private sealed record Resolution(string System, string Family, string Subfamily, string ProductType, string Material, int Specificity);
}
