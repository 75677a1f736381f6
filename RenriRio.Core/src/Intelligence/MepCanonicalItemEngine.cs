/*
 * Turns a batch of classified BOQ rows into deduplicated canonical items with summed quantities,
 * full provenance and an RFQ release gate. Consolidate runs a fixed pipeline: it fills blank
 * parent descriptions where matching rows agree, fingerprints each row, and suppresses repeated
 * physical rows and matching PDF/XLSX copies. It then builds an identity key for each counted row
 * and groups counted rows by that key. Suppressed rows add no quantity but stay in the provenance
 * of the item their retained row joined. Keys and sort keys come from case-folded,
 * punctuation-stripped text, so output order is stable for equal input.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace RenriRio.Core.Intelligence;

/// <summary>
/// Converts validated source occurrences into deterministic canonical items and independent RFQ confidence.
/// </summary>
public sealed class MepCanonicalItemEngine : IMepCanonicalItemEngine
{
    public const string Version = "5.0.3-deterministic-breakdown-consolidation";

    /// <summary>
    /// Hashes where a row physically sits (project root, relative path, workbook, sheet, row)
    /// together with what it says (item code, description, unit, quantity), so two inputs match
    /// only when all of these agree after normalization. Quantity is printed with the decimal's own
    /// scale, so 5.0 and 5.00 give different fingerprints.
    /// </summary>
    public string SourceFingerprint(MepCanonicalizationInput input)
    {
        ValidateInput(input);
        UniversalBoqItem source = input.SourceItem;
        // The unit-separator character keeps adjacent fields apart, so the fields ("AB", "C") and
        // ("A", "BC") do not join to the same text before hashing.
        return Hash(string.Join('\u001F',
            NormalizeRoot(input.OriginalProjectRoot),
            NormalizeRelativePath(input.RelativePath),
            Normalize(source.Workbook),
            Normalize(source.Sheet),
            source.SourceRow.ToString(CultureInfo.InvariantCulture),
            Normalize(source.ItemCode),
            NormalizeEngineeringText(source.NormalizedDescription),
            NormalizeUnit(source.NormalizedUnit),
            source.Quantity.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Builds the identity of one input without batch context, so blank general descriptions are
    /// not filled. When the row can neither aggregate nor consolidate, its source fingerprint
    /// becomes the discriminator and the key is unique to that physical row.
    /// </summary>
    public MepCanonicalIdentity CanonicalIdentity(MepCanonicalizationInput input)
    {
        ValidateInput(input);
        return BuildIdentity(input, SourceFingerprint(input));
    }

    public MepCanonicalizationReport Consolidate(IEnumerable<MepCanonicalizationInput> inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // Blank general descriptions are filled before identities are built because the normalized
        // general description is part of the identity key. Prepare validates every input, so one
        // bad entry throws before any duplicate work starts.
        PreparedOccurrence[] prepared = CompleteUnambiguousGeneralDescriptions(inputs.ToArray())
            .Select((input, index) => Prepare(input, index))
            .ToArray();
        var duplicates = new List<MepDuplicatePrevention>();
        // Physical duplicates go first, and the alternate-representation pass only considers rows
        // still counted, so it sees each physical row once.
        PreventPhysicalDuplicates(prepared, duplicates);
        PreventAlternateRepresentations(prepared, duplicates);

        // Counted rows get identities before suppressed ones so that a suppressed row can reuse
        // the identity of the row it was suppressed against.
        foreach (PreparedOccurrence value in prepared.Where(value => value.Counted))
        {
            value.Identity = BuildIdentity(value.Input, value.SourceFingerprint);
        }

        foreach (PreparedOccurrence value in prepared.Where(value => !value.Counted))
        {
            // When the retained row has no identity yet, a fresh identity is built from the
            // suppressed row's own input.
            value.Identity = value.Retained?.Identity ?? BuildIdentity(value.Input, value.SourceFingerprint);
        }

        // Every occurrence, counted or not, is filed under the identity key of the counted row at
        // the end of its suppression chain; this is how suppressed copies reach the provenance of
        // the item that absorbed their quantity.
        ILookup<string, PreparedOccurrence> occurrencesByOwner = prepared
            .ToLookup(value => RetainedRoot(value).Identity!.CanonicalKey, StringComparer.Ordinal);
        // Only counted rows form items, and rows sharing a key merge with their quantities added.
        // Items are ordered by discipline, family and naturally ordered sizes, with the hash key
        // breaking ties.
        MepCanonicalItem[] canonicalItems = prepared
            .Where(value => value.Counted)
            .GroupBy(value => value.Identity!.CanonicalKey, StringComparer.Ordinal)
            .Select(group => BuildCanonicalItem(group.ToArray(), occurrencesByOwner[group.Key]))
            .OrderBy(item => CanonicalSortKey(item.Identity), StringComparer.Ordinal)
            .ThenBy(item => item.Identity.CanonicalKey, StringComparer.Ordinal)
            .ToArray();

        // An item counts as merged only when more than one provenance entry contributed quantity;
        // one counted row plus several suppressed copies does not count.
        int mergedCount = canonicalItems.Count(item => item.Provenance.Count(value => value.CountedInQuantity) > 1);
        // The input count is passed in two positions, and the sixth figure counts items whose RFQ
        // gate stayed closed.
        return new MepCanonicalizationReport(
            prepared.Length,
            duplicates.Count,
            canonicalItems.Length,
            mergedCount,
            prepared.Length,
            canonicalItems.Count(item => !item.RfqGate.IsReleased),
            canonicalItems,
            duplicates);
    }

    /// <summary>
    /// Creates an engine instance only to reach the instance SourceFingerprint; the engine has no
    /// fields, so the hash depends on the input alone. Index records the input position, which
    /// later breaks ties so that the earliest row wins.
    /// </summary>
    private static PreparedOccurrence Prepare(MepCanonicalizationInput input, int index)
    {
        ValidateInput(input);
        var service = new MepCanonicalItemEngine();
        return new PreparedOccurrence(input, index, service.SourceFingerprint(input), RepresentationFingerprint(input));
    }

    /// <summary>
    /// Rows with identical source fingerprints are one physical row, and the lowest input index is
    /// retained. For example, inputs at positions 2 and 5 with the same fingerprint leave 2 counted
    /// and mark 5 as a SamePhysicalSource duplicate of 2.
    /// </summary>
    private static void PreventPhysicalDuplicates(PreparedOccurrence[] prepared, List<MepDuplicatePrevention> duplicates)
    {
        foreach (IGrouping<string, PreparedOccurrence> group in prepared.GroupBy(value => value.SourceFingerprint, StringComparer.Ordinal))
        {
            PreparedOccurrence retained = group.OrderBy(value => value.Index).First();
            foreach (PreparedOccurrence duplicate in group.Where(value => !ReferenceEquals(value, retained)))
            {
                duplicate.Suppress(retained, MepDuplicateKind.SamePhysicalSource);
                duplicates.Add(new MepDuplicatePrevention(
                    duplicate.SourceFingerprint,
                    retained.SourceFingerprint,
                    MepDuplicateKind.SamePhysicalSource,
                    "The same physical source occurrence was supplied more than once."));
            }
        }
    }

    /// <summary>
    /// The representation fingerprint drops the file extension, workbook, sheet and row. Rows from
    /// "Boq/Tender.xlsx" and "Boq/Tender.pdf" with the same item code, description, unit and
    /// quantity therefore fall into one group.
    /// </summary>
    private static void PreventAlternateRepresentations(PreparedOccurrence[] prepared, List<MepDuplicatePrevention> duplicates)
    {
        foreach (IGrouping<string, PreparedOccurrence> group in prepared
            .Where(value => value.Counted)
            .GroupBy(value => value.RepresentationFingerprint, StringComparer.Ordinal))
        {
            MepSourceFormat[] formats = group.ToArray().Select(value => value.Input.SourceFormat).Distinct().ToArray();
            // Groups lacking either an XLSX or a PDF member are skipped, so matching rows that all
            // come from one format are not suppressed here.
            if (!formats.Contains(MepSourceFormat.Xlsx) || !formats.Contains(MepSourceFormat.Pdf))
            {
                continue;
            }

            // Prefer reliable structured rows over PDF text.
            PreparedOccurrence retained = group.OrderByDescending(value => value.Input.IsStructuredSource)
                .ThenBy(value => value.Input.SourceFormat == MepSourceFormat.Xlsx ? 0 : 1)
                .ThenBy(value => value.Index)
                .First();
            // Every PDF member of the group, or every XLSX member when a structured PDF is retained,
            // is suppressed against the chosen retained occurrence.
            MepSourceFormat suppressed = retained.Input.SourceFormat == MepSourceFormat.Pdf ? MepSourceFormat.Xlsx : MepSourceFormat.Pdf;
            // Rows in the retained row's own format stay counted. For example, two XLSX rows and
            // one PDF row keep both XLSX rows and suppress only the PDF row.
            foreach (PreparedOccurrence duplicate in group.Where(value => value.Input.SourceFormat == suppressed))
            {
                duplicate.Suppress(retained, MepDuplicateKind.EquivalentAlternateRepresentation);
                duplicates.Add(new MepDuplicatePrevention(
                    duplicate.SourceFingerprint,
                    retained.SourceFingerprint,
                    MepDuplicateKind.EquivalentAlternateRepresentation,
                    "Equivalent PDF/XLSX BOQ occurrence suppressed; reliable structured source retained."));
            }
        }
    }

    /// <summary>
    /// The item takes its identity, unit and RFQ inputs from the counted row that sorts first by
    /// location, so the choice does not depend on input order. Quantity sums counted rows only,
    /// while provenance lists every occurrence, counted or suppressed.
    /// </summary>
    private static MepCanonicalItem BuildCanonicalItem(PreparedOccurrence[] counted, IEnumerable<PreparedOccurrence> occurrences)
    {
        PreparedOccurrence identityOwner = counted.OrderBy(OccurrenceSortKey, StringComparer.Ordinal).First();
        // Row numbers are zero-padded to ten digits, so row 9 sorts before row 10 under ordinal
        // comparison.
        PreparedOccurrence[] ordered = occurrences.OrderBy(OccurrenceSortKey, StringComparer.Ordinal).ThenBy(value => value.Index).ToArray();
        MepSourceProvenance[] provenance = ordered.Select(ToProvenance).ToArray();
        decimal quantity = counted.Sum(value => value.Input.SourceItem.Quantity);
        // Passes when every suppressed occurrence carries one of the two suppression kinds; with
        // no suppressed rows, All returns true.
        bool duplicateCheckPassed = ordered.Where(value => !value.Counted).All(value => value.DuplicateKind is MepDuplicateKind.SamePhysicalSource or MepDuplicateKind.EquivalentAlternateRepresentation);
        MepRfqValidationGate gate = BuildRfqGate(identityOwner.Input, identityOwner.Identity!, duplicateCheckPassed);
        // The item's unit is the owner's raw Unit, not the normalized form used in keys.
        return new MepCanonicalItem(identityOwner.Identity!, quantity, identityOwner.Input.SourceItem.Unit, provenance, gate);
    }

    /// <summary>
    /// Builds the hash key that decides which rows merge. Each row contributes its normalized
    /// technical fields, description, hierarchy description and unit. The discriminator then sets
    /// the scope: empty for high-confidence aggregatable rows, the prefixed description for
    /// breakdown-consolidatable rows, and otherwise the source fingerprint, which keeps the key
    /// unique per physical row.
    /// </summary>
    private static MepCanonicalIdentity BuildIdentity(MepCanonicalizationInput input, string sourceFingerprint)
    {
        MepFamilyClassificationResult family = input.Family;
        MepTechnicalAttributes attributes = input.PricedObject.TechnicalAttributes;
        GeneralMepDiscipline discipline = input.SourceItem.DetectedDiscipline;
        string capacity = CapacitySignature(attributes);
        string cables = attributes.CableCores;
        // Requires a Mechanical or Electrical discipline on which row and family agree, a known
        // family, a primary object and a non-empty normalized unit.
        bool hasValidatedIdentity = family.IsValid && discipline is GeneralMepDiscipline.Mechanical or GeneralMepDiscipline.Electrical &&
                                 family.Discipline == discipline && family.Family is not "" and not "Unknown" &&
                                 input.PricedObject.PrimaryObject.Length > 0 && NormalizeUnit(input.SourceItem.NormalizedUnit).Length > 0;
        bool technicallyComplete = HasCriticalTechnicalIdentity(family, attributes);
        // Aggregation needs more than validation: High family confidence, priced-object confidence
        // of at least 0.8 (0.79 fails) and the family-specific technical fields.
        bool canAggregate = hasValidatedIdentity && family.FamilyConfidence == MepFamilyConfidence.High && input.PricedObject.Confidence >= 0.8 && technicallyComplete;
        bool canConsolidateBreakdown = CanConsolidateBreakdownItem(input, family);
        string[] fingerprintParts = new[]
        {
            discipline.ToString(), family.System, family.Family, family.Subfamily, family.ProductType, input.PricedObject.PrimaryObject, family.Material,
            attributes.Size, attributes.Diameter, attributes.Pn, attributes.Sdr, attributes.Schedule, attributes.PressureClass,
            capacity, attributes.Voltage, attributes.Phase, attributes.Frequency, attributes.Amperage, attributes.BreakerRating,
            attributes.CableSize, cables, attributes.CableInsulation, attributes.CableArmour, attributes.IpRating, attributes.FireRating,
            NormalizeEngineeringText(input.SourceItem.NormalizedDescription), NormalizeHierarchyDescription(input.GeneralDescription), NormalizeUnit(input.SourceItem.NormalizedUnit),
            attributes.SupplyScope, attributes.InstallationScope, attributes.WorkStage
        }.Select(NormalizeEngineeringText).ToArray();
        // Neither building nor path is among the fingerprint parts, so an empty discriminator lets
        // identical rows from different buildings share one key.
        string discriminator = canAggregate ? string.Empty : canConsolidateBreakdown ? "CONFIRMED-SCOPE|" + NormalizeEngineeringText(input.SourceItem.NormalizedDescription) : sourceFingerprint;
        IEnumerable<string> keyParts = fingerprintParts.Append(discriminator);
        // A pricing specification, when present, splits otherwise equal rows into separate keys.
        if (!string.IsNullOrWhiteSpace(input.PricingSpecification))
        {
            keyParts = keyParts.Append("SPECIFICATION=" + NormalizeEngineeringText(input.PricingSpecification));
        }

        string key = Hash(string.Join('\u001F', keyParts));
        // The reason text is chosen in order: invalid unless breakdown-consolidatable, then
        // aggregate, then breakdown, else source-scoped. A row that fails validation but can
        // consolidate therefore gets the breakdown text.
        return new MepCanonicalIdentity(
            key,
            discipline,
            family.System,
            family.Family,
            family.Subfamily,
            family.ProductType,
            input.PricedObject.PrimaryObject,
            family.Material,
            attributes.Size,
            attributes.Diameter,
            attributes.Pn,
            attributes.Sdr,
            attributes.Schedule,
            attributes.PressureClass,
            capacity,
            attributes.Voltage,
            attributes.CableSize,
            cables,
            input.SourceItem.Unit,
            attributes.SupplyScope,
            attributes.InstallationScope,
            attributes.WorkStage,
            attributes.Phase,
            attributes.Frequency,
            attributes.Amperage,
            attributes.BreakerRating,
            attributes.CableInsulation,
            attributes.CableArmour,
            attributes.IpRating,
            attributes.FireRating,
            hasValidatedIdentity,
            canAggregate,
            !hasValidatedIdentity && !canConsolidateBreakdown ? "Canonical identity is invalid because required validated fields are missing."
                : canAggregate ? "Validated high-confidence technical identity may aggregate across buildings."
                : canConsolidateBreakdown ? "Validated-discipline occurrences with the same normalized item, hierarchy scope and technical variant consolidate for Breakdown quantity only; RFQ validation remains independent."
                : "Identity is retained source-scoped because technical certainty is insufficient for safe aggregation.");
    }

    /// <summary>
    /// Runs six independent checks; release needs all of them. Each failed check adds its own
    /// reason, so a released gate has an empty reason list. The primary object needs confidence of
    /// only 0.7, below the 0.8 aggregation bar, and family confidence only needs to be above Low.
    /// </summary>
    private static MepRfqValidationGate BuildRfqGate(MepCanonicalizationInput input, MepCanonicalIdentity identity, bool duplicateCheckPassed)
    {
        bool disciplineValidated = input.SourceItem.DetectedDiscipline is GeneralMepDiscipline.Mechanical or GeneralMepDiscipline.Electrical
                                   && input.Family.Discipline == input.SourceItem.DetectedDiscipline;
        bool primaryValidated = input.PricedObject.PrimaryObject.Length > 0 && input.PricedObject.Confidence >= 0.7;
        bool familyValidated = input.Family.IsValid && input.Family.Family is not "" and not "Unknown" && input.Family.FamilyConfidence != MepFamilyConfidence.Low;
        // Requires an aggregatable identity, so rows merged only for breakdown quantity are never
        // released. Supporting-scope families and units that do not fit the family also fail here.
        bool itemTypeCompatible = identity.CanAggregate && !IsSupportingScopeFamily(input.Family.Family) && UnitCompatible(input.Family.Family, input.SourceItem.NormalizedUnit);
        var reasons = new List<string>();
        if (!disciplineValidated) reasons.Add("Discipline is not validated for RFQ release.");
        if (!primaryValidated)    reasons.Add("PrimaryObject is not validated for RFQ release.");
        if (!identity.IsValid)    reasons.Add("Canonical identity is invalid.");
        if (!duplicateCheckPassed) reasons.Add("Duplicate check did not complete safely.");
        if (!familyValidated)     reasons.Add("Family is not validated for RFQ release.");
        if (!itemTypeCompatible)  reasons.Add("Item is not technically compatible with automatic RFQ routing.");
        bool released = disciplineValidated && primaryValidated && identity.IsValid && duplicateCheckPassed && familyValidated && itemTypeCompatible;
        return new MepRfqValidationGate(disciplineValidated, primaryValidated, identity.IsValid, duplicateCheckPassed, familyValidated, itemTypeCompatible, released, reasons);
    }

    /// <summary>
    /// Each switch arm names the fields a product needs before rows may aggregate. Pipes need a
    /// size or diameter, a PN, SDR, schedule or pressure class, and a known material. Cables need
    /// size, cores and voltage. HVAC equipment needs any capacity figure, pumps need both flow and
    /// head, and other families need a known product type.
    /// </summary>
    private static bool HasCriticalTechnicalIdentity(MepFamilyClassificationResult family, MepTechnicalAttributes attributes)
    {
        bool result = family.Family switch
        {
            "Pipes" => (attributes.Size.Length > 0 || attributes.Diameter.Length > 0) &&
                       (attributes.Pn.Length > 0 || attributes.Sdr.Length > 0 || attributes.Schedule.Length > 0 || attributes.PressureClass.Length > 0) &&
                       family.Material != "Unknown",
            "Cables" => attributes.CableSize.Length > 0 && attributes.CableCores.Length > 0 && attributes.Voltage.Length > 0,
            "HVAC Equipment" => CapacitySignature(attributes).Length > 0,
            "Pumps" => attributes.Flow.Length > 0 && attributes.Head.Length > 0,
            _ => family.ProductType is not "" and not "Unknown"
        };
        return result;
    }
    /// <summary>
    /// Returns true when either scope check holds and both the normalized description and the unit
    /// are non-empty. This lets same-description rows merge for breakdown quantity even when
    /// technical certainty is too low to aggregate.
    /// </summary>
    private static bool CanConsolidateBreakdownItem(MepCanonicalizationInput input, MepFamilyClassificationResult family)
    {
        string source = NormalizeEngineeringText(input.SourceItem.NormalizedDescription);
        string unit = NormalizeUnit(input.SourceItem.NormalizedUnit);
        bool confirmedMepScope = input.IsConfirmedMepScope
            && input.ConfirmedScopeDiscipline is GeneralMepDiscipline.Mechanical or GeneralMepDiscipline.Electrical
            && input.SourceItem.DetectedDiscipline == input.ConfirmedScopeDiscipline
            && family.Discipline == input.ConfirmedScopeDiscipline;
        bool confirmedGeneralMepScope = input.SourceItem.DetectedDiscipline is GeneralMepDiscipline.Mechanical or GeneralMepDiscipline.Electrical
            && family.Discipline == input.SourceItem.DetectedDiscipline;
        return (confirmedMepScope || confirmedGeneralMepScope) && source.Length > 0 && unit.Length > 0;
    }
    /// <summary>
    /// Within each group of rows matching on every identity field except the general description,
    /// blanks are filled only when all non-blank descriptions normalize alike. Example: "Supplying
    /// and installing pipes", "SUPPLING AND INSTALING PIPES" and a blank share one normalized form,
    /// so the blank takes the longer raw text; a group holding two different forms stays unchanged.
    /// </summary>
    private static MepCanonicalizationInput[] CompleteUnambiguousGeneralDescriptions(MepCanonicalizationInput[] source)
    {
        foreach (IGrouping<string, int> group in Enumerable.Range(0, source.Length)
            .GroupBy(index => HierarchyCompletionKey(source[index]), StringComparer.Ordinal))
        {
            IGrouping<string, string>[] descriptions = group.Select(index => source[index].GeneralDescription)
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .GroupBy(NormalizeHierarchyDescription, StringComparer.Ordinal).ToArray();
            if (descriptions.Length != 1)
            {
                continue; // Contradictory parent context remains unresolved: no invention.
            }

            // Ties on length keep input order because OrderByDescending is stable.
            string selected = descriptions[0].OrderByDescending(value => value.Length).First();
            foreach (int index in group.Where(index => string.IsNullOrWhiteSpace(source[index].GeneralDescription)))
            {
                // The with-expression puts a copy into the array slot, and that array is the copy
                // made in Consolidate.
                source[index] = source[index] with { GeneralDescription = selected };
            }
        }

        return source;
    }

    /// <summary>
    /// The key leaves out the general description and the source location, so rows from different
    /// files and buildings can lend their parent description to each other.
    /// </summary>
    private static string HierarchyCompletionKey(MepCanonicalizationInput input)
    {
        MepTechnicalAttributes a = input.PricedObject.TechnicalAttributes;
        return string.Join('\u001F', new[]
        {
            input.SourceItem.DetectedDiscipline.ToString(), input.Family.System, input.Family.Family, input.Family.Subfamily,
            input.Family.ProductType, input.PricedObject.PrimaryObject, input.Family.Material, a.Size, a.Diameter, a.Pn,
            a.Sdr, a.Schedule, a.PressureClass, CapacitySignature(a), a.Voltage, a.Phase, a.Frequency, a.Amperage,
            a.BreakerRating, a.CableSize, a.CableCores, a.CableInsulation, a.CableArmour, a.IpRating, a.FireRating,
            input.SourceItem.NormalizedDescription, NormalizeUnit(input.SourceItem.NormalizedUnit), a.SupplyScope,
            a.InstallationScope, a.WorkStage
        }.Select(NormalizeEngineeringText));
    }
    private static bool IsSupportingScopeFamily(string family) => family is "Chambers" or "Associated Civil" or "Builders' Work";

    /// <summary>
    /// Lump-sum and empty units never qualify. Pipes, cables and containment need M or FT, and
    /// every other family needs a count unit: "Nr." normalizes to NO and passes, while "M" for a
    /// pump fails.
    /// </summary>
    private static bool UnitCompatible(string family, string unit)
    {
        string normalized = NormalizeUnit(unit);
        if (normalized.Length == 0 || normalized == "LS")
        {
            return false;
        }
        return family is "Pipes" or "Cables" or "Containment"
            ? normalized is "M" or "FT"
            : normalized is "NO" or "EA" or "EACH" or "SET";
    }

    /// <summary>
    /// Joins the non-empty capacity figures in a fixed order; flow "10 l/s" with head "25 m" gives
    /// "FLOW=10 l/s;HEAD=25 m". All-empty figures give an empty string, which fails the HVAC check.
    /// </summary>
    private static string CapacitySignature(MepTechnicalAttributes value) => string.Join(';',
        new[] { Pair("CAP", value.Capacity), Pair("FLOW", value.Flow), Pair("HEAD", value.Head), Pair("CFM", value.Cfm), Pair("TR", value.Tr), Pair("KW", value.Kw), Pair("HP", value.Hp) }
        .Where(part => part.Length > 0));

    private static string Pair(string name, string value) => value.Length == 0 ? string.Empty : name + "=" + value;

    /// <summary>
    /// A suppressed row reports the fingerprint of the row it was suppressed against; a counted row
    /// reports an empty string there.
    /// </summary>
    private static MepSourceProvenance ToProvenance(PreparedOccurrence value)
    {
        UniversalBoqItem source = value.Input.SourceItem;
        return new MepSourceProvenance(
            value.SourceFingerprint,
            value.Input.OriginalProjectRoot,
            value.Input.RelativePath,
            value.Input.Building,
            source.Workbook,
            source.Sheet,
            source.SourceRow,
            source.ItemCode,
            source.NormalizedDescription,
            source.Unit,
            source.Quantity,
            value.Input.SourceFormat,
            value.Input.IsStructuredSource,
            source.ParentSection,
            source.ParentSubsection,
            value.Input.ConfirmedScopeDiscipline,
            value.Input.IsConfirmedMepScope,
            value.Input.ScopeEvidence,
            value.Counted,
            value.DuplicateKind,
            value.Retained?.SourceFingerprint ?? string.Empty,
            value.Identity?.Discipline ?? GeneralMepDiscipline.Uncertain);
    }

    /// <summary>
    /// Follows Retained links to the row that stayed counted. A row first kept as a physical
    /// original and later suppressed as a PDF/XLSX copy forms a chain of two links.
    /// </summary>
    private static PreparedOccurrence RetainedRoot(PreparedOccurrence value)
    {
        while (value.Retained is not null)
        {
            value = value.Retained;
        }

        return value;
    }

    private static string RepresentationFingerprint(MepCanonicalizationInput input)
    {
        UniversalBoqItem source = input.SourceItem;
        string relativePath = NormalizeRelativePath(input.RelativePath);
        string extension = Path.GetExtension(relativePath);
        // Cuts the extension so "BOQ/TENDER.PDF" and "BOQ/TENDER.XLSX" both become "BOQ/TENDER".
        string descriptor = extension.Length == 0 ? relativePath : relativePath[..^extension.Length];
        return Hash(string.Join('\u001F',
            NormalizeRoot(input.OriginalProjectRoot),
            descriptor,
            Normalize(source.ItemCode),
            NormalizeEngineeringText(source.NormalizedDescription),
            NormalizeUnit(source.NormalizedUnit),
            source.Quantity.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Throws ArgumentNullException for null parts and ArgumentException for an empty root or path,
    /// since both feed every fingerprint.
    /// </summary>
    private static void ValidateInput(MepCanonicalizationInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(input.SourceItem);
        ArgumentNullException.ThrowIfNull(input.PricedObject);
        ArgumentNullException.ThrowIfNull(input.Family);
        if (input.OriginalProjectRoot.Length == 0)
        {
            throw new ArgumentException("OriginalProjectRoot is required.", nameof(input));
        }

        if (input.RelativePath.Length == 0)
        {
            throw new ArgumentException("RelativePath is required.", nameof(input));
        }
    }

    /// <summary>
    /// GetFullPath resolves a relative root against the current directory. The trailing separator
    /// and letter case are dropped, so a root written with or without a final slash, in any case,
    /// normalizes the same.
    /// </summary>
    private static string NormalizeRoot(string value) => Path.GetFullPath(value)
        .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
        .Replace('\\', '/')
        .ToUpperInvariant();

    /// <summary>
    /// Backslashes become slashes and leading slashes are dropped, so "\Boq\a.xlsx" and
    /// "boq/a.xlsx" both become "BOQ/A.XLSX".
    /// </summary>
    private static string NormalizeRelativePath(string value) => value.Replace('\\', '/').TrimStart('/').ToUpperInvariant();

    private static string OccurrenceSortKey(PreparedOccurrence value) => string.Join('\u001F',
        NormalizeRoot(value.Input.OriginalProjectRoot),
        NormalizeRelativePath(value.Input.RelativePath),
        Normalize(value.Input.SourceItem.Workbook),
        Normalize(value.Input.SourceItem.Sheet),
        value.Input.SourceItem.SourceRow.ToString("D10", CultureInfo.InvariantCulture),
        value.SourceFingerprint);

    /// <summary>
    /// The discipline's enum value is padded to three digits so it keeps numeric order under
    /// ordinal comparison.
    /// </summary>
    private static string CanonicalSortKey(MepCanonicalIdentity value) => string.Join('\u001F',
        ((int)value.Discipline).ToString("D3", CultureInfo.InvariantCulture), NormalizeEngineeringText(value.System),
        NormalizeEngineeringText(value.Family), NormalizeEngineeringText(value.Subfamily), NormalizeEngineeringText(value.ProductType),
        Natural(value.Diameter), Natural(value.Size), Natural(value.Capacity), Natural(value.CableSize), Natural(value.BreakerRating),
        NormalizeEngineeringText(value.PrimaryObject));

    /// <summary>
    /// Rewrites each number with 20 integer and 6 fractional digits so ordinal comparison sorts
    /// numerically. "DN50" becomes "DN00000000000000000050.000000", which sorts before the DN100
    /// form; numbers that fail to parse stay as written.
    /// </summary>
    private static string Natural(string value) => Regex.Replace(
        NormalizeEngineeringText(value),
        "\\d+(?:[.,]\\d+)?",
        match => decimal.TryParse(match.Value.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal number)
            ? number.ToString("00000000000000000000.000000", CultureInfo.InvariantCulture)
            : match.Value);

    /// <summary>
    /// Folds compatibility characters and case and turns a comma between digits into a point. It
    /// then strips everything except letters, digits and . / -, and drops those three marks unless
    /// digits sit on both sides. Example: "Cable 2,5 mm²" becomes "CABLE2.5MM2", and "Pipe 1/2\"
    /// dia." becomes "PIPE1/2DIA".
    /// </summary>
    private static string NormalizeEngineeringText(string value)
    {
        string compacted = Regex.Replace(value.Normalize(NormalizationForm.FormKC).ToUpperInvariant(), "(?<=\\d),(?=\\d)", ".");
        string filtered = Regex.Replace(compacted, "[^\\p{L}\\p{N}./-]+", string.Empty);
        return Regex.Replace(filtered, "(?<!\\d)[./-]|[./-](?!\\d)", string.Empty);
    }
    /// <summary>
    /// Runs after compaction, so the three spelling variants are replaced inside the joined text.
    /// Descriptions differing only by these spellings then compare equal.
    /// </summary>
    private static string NormalizeHierarchyDescription(string value) => NormalizeEngineeringText(value)
        .Replace("SUPPLING", "SUPPLYING", StringComparison.Ordinal)
        .Replace("INSTALING", "INSTALLING", StringComparison.Ordinal)
        .Replace("NEASEST", "NEAREST", StringComparison.Ordinal);
    /// <summary>
    /// Dots are ignored when matching known aliases, so "Nr." maps to NO, "Metre" to M and "Lump
    /// Sum" to LS. Any other unit is kept upper-cased with spaces removed, so "Sq m" becomes "SQM".
    /// </summary>
    private static string NormalizeUnit(string value) => Normalize(value).Replace(".", string.Empty, StringComparison.Ordinal) switch
    {
        "METER" or "METRE" => "M", "NO" or "NR" or "PC" or "NUMBER" or "EACH" or "PCS" => "NO", "L S" or "LUMP SUM" => "LS",
        _ => Normalize(value).Replace(" ", string.Empty, StringComparison.Ordinal)
    };

    private static string Normalize(string value) => value.Normalize(NormalizationForm.FormKC).Trim().ToUpperInvariant();

    /// <summary>
    /// Returns the upper-case hex of the SHA-256 of the UTF-8 bytes, which is always 64 characters.
    /// </summary>
    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Wraps one row for one run. Counted starts true, and Suppress clears it at most once per run
    /// while recording the kind and the retained row. Consolidate fills Identity after both
    /// duplicate passes.
    /// </summary>
    private sealed class PreparedOccurrence
    {
        public PreparedOccurrence(MepCanonicalizationInput input, int index, string sourceFingerprint, string representationFingerprint)
        {
            Input = input;
            Index = index;
            SourceFingerprint = sourceFingerprint;
            RepresentationFingerprint = representationFingerprint;
            Counted = true;
        }

        public MepCanonicalizationInput Input { get; }
        public int Index { get; }
        public string SourceFingerprint { get; }
        public string RepresentationFingerprint { get; }
        public bool Counted { get; private set; }
        public MepDuplicateKind? DuplicateKind { get; private set; }
        public PreparedOccurrence? Retained { get; private set; }
        public MepCanonicalIdentity? Identity { get; set; }

        public void Suppress(PreparedOccurrence retained, MepDuplicateKind kind)
        {
            Counted = false;
            DuplicateKind = kind;
            Retained = retained;
        }
    }
}
