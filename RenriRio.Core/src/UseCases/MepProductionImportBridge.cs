/*
 * Turns extracted BOQ rows into MEP production output: each row that passes the engine's checks
 * becomes one validated item, and every other occurrence is sent to review. First it binds
 * capacity variants to their MEP heading rows and assigns breakdown scope. Then it splits the rows
 * into routing groups, sends each group to the staged MEP processor, and maps each canonical item
 * back to its source occurrences by source fingerprint. Counts from every group are summed into
 * one canonicalization report. Integrate works on a private copy and keeps per-item identity and
 * duplicate details. IntegrateOwnedSourceRows empties the caller's list, drops those details, and
 * frees consumed segments when inputs are large.
 */
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Core.Intelligence;

namespace RenriRio.Core.UseCases;

/// <summary>
/// Converts source-pipeline candidates into canonical engine outputs. Source rows
/// are never publication authority; accepted rows require every engine invariant.
/// </summary>
public sealed class MepProductionImportBridge(IMepStagedMepProcessor? processor = null)
{
    /// <summary>
    /// When no processor is injected, a MepStagedMepProcessor is created, and that one instance
    /// serves every routing group of every call.
    /// </summary>
    private readonly IMepStagedMepProcessor processor = processor ?? new MepStagedMepProcessor();

    public MepProductionIntegrationResult Integrate(
        IEnumerable<BoqItem> extractedItems,
        string originalProjectRoot,
        Guid importSessionId,
        bool preserveSourceRows = false)
    {
        // The spread builds a private array, so segment clearing in RoutingGroups never touches
        // the caller's collection. The BoqItem objects are still shared, so BindCapacityParents
        // may rewrite their GeneralDescription.
        ArgumentNullException.ThrowIfNull(extractedItems);
        return IntegrateCore([.. extractedItems], originalProjectRoot, importSessionId,
            preserveSourceRows, keepDetails: true, CancellationToken.None);
    }

    /// <summary>
    /// Runs detached import integration while clearing each source partition
    /// immediately after its bounded package has been consumed.
    /// </summary>
    public ImportedMepRows IntegrateOwnedSourceRows(
        List<BoqItem> extractedItems,
        string originalProjectRoot,
        Guid importSessionId,
        CancellationToken token)
    {
        // Copying the rows and then clearing the list leaves this array as the method's only
        // holder of the rows. With preserveSourceRows true and 2048 or more rows, RoutingGroups
        // can then clear each consumed segment.
        var rows = extractedItems.ToArray();
        extractedItems.Clear();
        var result = IntegrateCore(rows, originalProjectRoot, importSessionId, preserveSourceRows: true,
            keepDetails: false, token);
        // Only totals are forwarded. keepDetails is false, so the report's identity and duplicate
        // lists are empty.
        var report = result.Canonicalization;
        return new(result.ValidatedItems, result.ReviewItems, result.MechanicalSourceRows,
            result.ElectricalSourceRows, result.RejectedSourceRows, report.SourceRows,
            report.DuplicatesPrevented, report.CanonicalItems, report.Aggregations,
            report.RfqBlockedItems);
    }

    /// <summary>
    /// Shared by both entry points; keepDetails only decides whether the per-item identity and
    /// duplicate records are collected.
    /// </summary>
    private MepProductionIntegrationResult IntegrateCore(
        BoqItem[] extracted,
        string originalProjectRoot,
        Guid importSessionId,
        bool preserveSourceRows,
        bool keepDetails,
        CancellationToken cancellationToken)
    {
        // A blank root is rejected before any item is mutated or processed.
        if (string.IsNullOrWhiteSpace(originalProjectRoot))
            throw new ArgumentException("Original project root is required.", nameof(originalProjectRoot));
        // The evaluation scope covers all groups and is disposed when this method exits, including
        // when it throws.
        using var _ = ItemDisciplineFirewall.BeginImportEvaluation();
        // Must run before Expand, which reads GeneralDescription to choose each occurrence's
        // subsection and section.
        BindCapacityParents(extracted);
        // Runs on the whole array before grouping; without preserved rows, RoutingGroups keys each
        // group on the normalized ScopePackageKey.
        BreakdownScopeClassifier.Assign(extracted, true);
        var validated = new List<BoqItem>();
        var review = new List<UnclassifiedSourceItem>();
        // Summed over all groups. mech and elec count provenance entries of accepted items, and
        // rejected counts review occurrences, not canonical items.
        int mech = 0, elec = 0, rejected = 0, sourceRows = 0, canonical = 0,
            duplicates = 0, aggregation = 0, provenance = 0, rfqBlocked = 0;
        var identityItems = new List<MepCanonicalItem>();
        var duplicateDetails = new List<MepDuplicatePrevention>();

        // Preserve the verified workbook traversal order. Each file/sheet group is
        // evaluated independently, avoiding global text buffers and unnecessary
        // O(n log n) ordering work for very large BOQs.
        foreach (var group in RoutingGroups(extracted, originalProjectRoot, preserveSourceRows, cancellationToken))
        {
            // Cancellation is checked only between groups, so a group already being processed runs
            // to the end.
            cancellationToken.ThrowIfCancellationRequested();
            // The group is materialized once, because it is read by index below and also
            // enumerated as engine input.
            var batch = group.ToArray();
            var result = processor.ProcessExtracted(batch.Select(x => x.Input));
            // The engine output is paired with the batch by position, so a count mismatch would
            // mispair analyses and rows; it is raised as InvalidDataException instead.
            if (result.SourceItems.Count != batch.Length) throw new InvalidDataException("MEP engine source accounting does not match structural extraction.");
            var report = result.Canonicalization;
            sourceRows += report.SourceRows;
            canonical += report.CanonicalItems;
            duplicates += report.DuplicatesPrevented;
            aggregation += report.Aggregations;
            provenance += report.ProvenanceOccurrences;
            rfqBlocked += report.RfqBlockedItems;
            // Only Integrate keeps these lists; the owned-rows path keeps just the counters.
            if (keepDetails)
            {
                identityItems.AddRange(report.Items);
                duplicateDetails.AddRange(report.Duplicates);
            }
            // Each analysis is paired with the batch entry at the same index and grouped by
            // fingerprint. Several occurrences can share one fingerprint, which is why the values
            // are arrays.
            var byFingerprint = result.SourceItems
                .Select((analysis, i) => new InterpretedOccurrence(analysis, batch[i].Item, batch[i].Occurrence))
                .GroupBy(x => x.Analysis.SourceFingerprint, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);
            foreach (var canonicalItem in report.Items)
            {
                // Members come from distinct provenance fingerprints; fingerprints absent from
                // this batch add nothing. Example: provenance A, A, B, where A maps to two
                // occurrences and B to one, gives three members.
                var members = canonicalItem.Provenance
                    .Select(x => x.SourceFingerprint).Distinct(StringComparer.Ordinal)
                    .SelectMany(fingerprint => byFingerprint.GetValueOrDefault(fingerprint) ?? [])
                    .ToArray();
                // The authority is the first member whose fingerprint has a provenance entry
                // counted in quantity, or else the first member. It is null only when no
                // provenance fingerprint matched this batch.
                var authority = members.FirstOrDefault(member =>
                        canonicalItem.Provenance.Any(provenance =>
                            provenance.SourceFingerprint == member.Analysis.SourceFingerprint && provenance.CountedInQuantity))
                    ?? members.FirstOrDefault();
                if (authority is null) throw new InvalidDataException("Canonical MEP output lost its source mapping.");
                // Every member's detected discipline and every provenance entry's validated
                // discipline must equal the canonical discipline.
                bool disciplineAgreement = members.All(member =>
                        member.Analysis.ValidatedItem.DetectedDiscipline == canonicalItem.Identity.Discipline)
                    && canonicalItem.Provenance.All(provenance => provenance.ValidatedDiscipline == canonicalItem.Identity.Discipline);
                bool familyAgreement = members.All(member => member.Analysis.Family.Discipline == canonicalItem.Identity.Discipline);
                // This gate is required on every acceptance route. Confidence 0.74 fails and 0.75
                // passes, and only Mechanical or Electrical can pass.
                bool discipline = disciplineAgreement
                    && canonicalItem.Identity.Discipline is GeneralMepDiscipline.Mechanical or GeneralMepDiscipline.Electrical
                    && authority.Analysis.ValidatedItem.DetectedDiscipline == canonicalItem.Identity.Discipline
                    && authority.Analysis.ValidatedItem.DisciplineConfidence >= 0.75;
                bool engineAccepted = discipline && familyAgreement;
                // The core route needs a valid identity, a valid family and a non-empty primary
                // object on the authority.
                bool coreReady = canonicalItem.Identity.IsValid && authority.Analysis.Family.IsValid
                    && authority.Analysis.PricedObject.PrimaryObject.Length > 0;
                // Only counted provenance is checked. If none is counted, All over the empty set
                // makes this true.
                bool scopeConfirmed = canonicalItem.Provenance
                    .Where(provenance => provenance.CountedInQuantity)
                    .All(provenance => provenance.IsConfirmedMepScope
                        && provenance.ScopeDiscipline == canonicalItem.Identity.Discipline);
                // Scope is reanalysed from the authority's raw description. It is used only when
                // the discipline reason lacks the content-validation marker.
                var scope = DisciplineScopeEngine.Analyze(authority.Analysis.ValidatedItem.RawDescription);
                // Because && binds tighter than ||, either the marker or a decisive, unmixed scope
                // in the same discipline qualifies. The stricter 0.95 confidence and the
                // discipline checks apply to both.
                bool contentValidated = (authority.Analysis.ValidatedItem.DisciplineReason.Contains(
                            "Item/block content validation:", StringComparison.Ordinal)
                        || scope.IsDecisive && !scope.IsMixed
                            && scope.PrimaryDiscipline == ToProductionDiscipline(canonicalItem.Identity.Discipline))
                    && authority.Analysis.ValidatedItem.DetectedDiscipline == canonicalItem.Identity.Discipline
                    && authority.Analysis.ValidatedItem.DisciplineConfidence >= 0.95
                    && canonicalItem.Identity.Discipline is GeneralMepDiscipline.Mechanical or GeneralMepDiscipline.Electrical;
                // A structural row is a member whose import semantics still match its current
                // text, whose row kind is not "PricedItem", and which has no engineering
                // overrides.
                bool hasStructuralRows = members.Any(member =>
                    member.Item.ImportSemantics is { } evidence
                    && evidence.Matches(member.Item.Description, member.Item.Unit, member.Item.GeneralDescription, member.Item.Section)
                    && evidence.Result.RowKind != "PricedItem"
                    && !member.Item.HasEngineeringOverrides);
                // Every member's scope evidence must be authoritative, not just one.
                bool authoritativeScope = members.All(member =>
                    ItemDisciplineFirewall.IsAuthoritativeMepScopeEvidence(member.Occurrence.MepScopeEvidence));
                // Structural rows need authoritative scope and no member flagged for exceptional
                // review. Separately, each member needs an override, a unit or a resolved
                // quantity. Example: a member with an empty unit, an unresolved quantity and no
                // override fails.
                bool quantityResolved = (!hasStructuralRows
                        || authoritativeScope && !members.Any(member => member.Item.RequiresExceptionalRowReview))
                    && members.All(member => member.Item.HasEngineeringOverrides || member.Item.Unit.Length > 0
                        || !member.Item.HasUnresolvedSourceQuantity);
                // Exceptional rows qualify only when the authority has an item number, a valid
                // family and a primary object.
                bool exceptionalRowReady = authority.Item.RequiresExceptionalRowReview
                    && authority.Item.ItemNumber.Length > 0
                    && authority.Analysis.Family.IsValid
                    && authority.Analysis.PricedObject.PrimaryObject.Length > 0;
                // discipline is required on every route. The other conditions are alternatives, so
                // any one of them suffices; a discipline the engineer confirmed for the row is one.
                bool integrationReady = quantityResolved && discipline
                    && (engineAccepted && coreReady || scopeConfirmed || contentValidated || exceptionalRowReady
                        || authority.Analysis.Source.EngineerApprovedDiscipline == canonicalItem.Identity.Discipline);
                // A rejection sends every member occurrence to review with the authority's reason,
                // so one canonical item can add several rejections.
                if (!integrationReady)
                {
                    var reason = ReviewReason(authority.Analysis, canonicalItem);
                    foreach (var member in members)
                    {
                        review.Add(ToReview(member, reason, importSessionId));
                        rejected++;
                    }
                    continue;
                }
                // Starts from a clone of the authority row. Quantity and occurrences are then
                // taken from the canonical item, not from that row.
                var target = CanonicalItemConsolidator.CloneWithOccurrences(authority.Item, [], null);
                target.Quantity = canonicalItem.Quantity;
                target.SourceOccurrences = [.. canonicalItem.Provenance
                    .Select(p =>
                    {
                        // Each provenance entry becomes one occurrence, based on the first
                        // occurrence with its fingerprint or else the authority's. Quantity,
                        // building, discipline and duplicate markers come from the engine.
                        var source = byFingerprint.GetValueOrDefault(p.SourceFingerprint)?.FirstOrDefault()?.Occurrence ?? authority.Occurrence;
                        return source with
                        {
                            Quantity = p.Quantity,
                            Building = p.Building,
                            SourceDiscipline = ToProductionDiscipline(canonicalItem.Identity.Discipline),
                            MepQuantityCounted = p.CountedInQuantity,
                            MepSourceFingerprint = p.SourceFingerprint,
                            MepDuplicateKind = p.DuplicateKind?.ToString() ?? string.Empty,
                            MepDuplicateOfSourceFingerprint = p.DuplicateOfSourceFingerprint
                        };
                    })];
                // Applied after occurrences are set, so the engine's discipline and classification
                // replace the cloned values.
                ApplyAuthority(target, authority.Analysis, canonicalItem);
                // Keeps the longest non-blank GeneralDescription among members; on a tie, the
                // earlier member wins because ordering is stable.
                target.GeneralDescription = members
                    .Select(x => x.Item.GeneralDescription).Where(x => !string.IsNullOrWhiteSpace(x)).OrderByDescending(x => x.Length)
                    .FirstOrDefault() ?? target.GeneralDescription;
                validated.Add(target);
                int contributors = canonicalItem.Provenance.Count;
                // The gate admits only Mechanical or Electrical, so the else branch counts
                // electrical contributors.
                if (target.Discipline == MepDiscipline.Mechanical) mech += contributors; else elec += contributors;
            }
        }
        // When keepDetails is false, identityItems and duplicateDetails are empty, but the
        // counters are complete.
        var reportModel = new MepCanonicalizationReport(sourceRows, duplicates, canonical,
            aggregation, provenance, rfqBlocked, identityItems, duplicateDetails);
        return new MepProductionIntegrationResult(validated, review, reportModel, mech, elec, rejected);
    }

    /// <summary>
    /// Has two modes. Small or non-preserving inputs are grouped in one pass. Large preserving
    /// inputs are cut into segments that keep each document's rows together, and consumed slots are
    /// cleared.
    /// </summary>
    private static IEnumerable<IGrouping<string, ExpandedOccurrence>> RoutingGroups(
        BoqItem[] rows, string root, bool preserveRows, CancellationToken token)
    {
        // Allocated only in the segmented path, which is the only caller of Name, hence the
        // null-forgiving use.
        Dictionary<(string File, string Relative), string>? names;
        string Key(ExpandedOccurrence x) => preserveRows
            ? SourceRowRunKey(x)
            : BreakdownScopeCatalog.Normalize(x.Item.ScopePackageKey);
        // An item without occurrences yields its own document key. Otherwise each occurrence
        // yields one, using the item's file when the occurrence's file is empty.
        IEnumerable<string> DocumentKeys(BoqItem item)
        {
            if (item.SourceOccurrences.Count == 0) yield return Name(item.SourceFile, item.SourceRelativePath);
            foreach (var occurrence in item.SourceOccurrences)
                yield return Name(occurrence.SourceFile.Length == 0 ? item.SourceFile : occurrence.SourceFile,
                    occurrence.SourceRelativePath);
        }
        string Name(string file, string relative)
        {
            // Memoizes RoutingDocument per (file, relative) pair, since each row is visited again
            // while segment ends are extended.
            if (names!.TryGetValue((file, relative), out var cached)) return cached;
            var computed = RoutingDocument(root, file, relative);
            return names[(file, relative)] = computed;
        }
        // Below 2048 rows, or when rows are not preserved, GroupBy buffers the whole expansion and
        // yields groups in order of their first key appearance.
        if (!preserveRows || rows.Length < 2048)
        {
            foreach (var group in Expand(rows, root).GroupBy(Key)) yield return group;
            yield break;
        }
        names = [];
        // Keys are compared case-insensitively, so document keys differing only in letter case
        // share one last-row index.
        var lastRow = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < rows.Length; i++)
        {
            token.ThrowIfCancellationRequested();
            foreach (var key in DocumentKeys(rows[i])) lastRow[key] = i;
        }
        // Each segment grows until it covers the last row of every document its rows reference.
        // Example: row 0 uses A, last seen at row 3, and row 2 uses B, last seen at row 5; the
        // segment is rows 0 to 5.
        for (int start = 0; start < rows.Length; start++)
        {
            int end = start;
            for (int i = start; i <= end; i++)
                foreach (var key in DocumentKeys(rows[i])) end = Math.Max(end, lastRow[key]);
            // The segment is a view over the same array, not a copy.
            var segment = new ArraySegment<BoqItem>(rows, start, end - start + 1);
            foreach (var group in Expand(segment, root).GroupBy(SourceRowRunKey)) yield return group;
            // Expand is lazy. Dispose the prior segment's source graph only after
            // that generator of yielded occurrences has completed.
            Array.Clear(rows, start, end - start + 1);
            // The loop's increment then starts the next segment at end + 1.
            start = end;
        }
    }

    /// <summary>
    /// Example: relative "Tower\BOQ\Mech.xlsx" gives "DOCUMENT|Tower/BOQ/Mech". Any
    /// non-spreadsheet, non-PDF file gives "SOURCE|" plus the raw file.
    /// </summary>
    public static string RoutingDocument(string root, string file, string relative)
    {
        if (SourceFormat(file) is not (MepSourceFormat.Xlsx or MepSourceFormat.Pdf)) return "SOURCE|" + file;
        // The display name is logical only. Identical names remain distinct because the
        // complete relative document path is the routing namespace.
        var source = RelativePath(root, relative, file).Replace('\\', '/').TrimStart('/');
        var extension = Path.GetExtension(source);
        var document = extension.Length == 0 ? source : source[..^extension.Length];
        return "DOCUMENT|" + document;
    }

    /// <summary>
    /// Yields one ExpandedOccurrence per source occurrence, lazily. An item with no occurrences is
    /// given one built from its own file, row, text and fingerprints.
    /// </summary>
    private static IEnumerable<ExpandedOccurrence> Expand(IEnumerable<BoqItem> items, string projectRoot)
    {
        // Stream preserves import order and keeps packages on native sources.
        foreach (var item in items)
        {
        var source = item.SourceOccurrences.Count == 0
            ? [new SourceOccurrence(item.SourceFile, item.SourceRelativePath, item.SourceSheet, item.SourceRow,
                item.Quantity, item.ItemNumber, item.ImportBatchId,
                CanonicalMepItemEngine.SourceIdentity(item.SourceFile, item.SourceSheet, item.SourceRow),
                CanonicalMepItemEngine.ContentFingerprint(item.Description, item.Unit, item.Quantity,
                    item.OriginalUnitRate, item.OriginalAmount, item.Section),
                CanonicalMepItemEngine.SourceFileFingerprint(item.SourceFile), item.Description,
                item.Unit, item.OriginalUnitRate, item.OriginalAmount, item.Section, item.Discipline,
                item.WorkStage)]
            : item.SourceOccurrences;
        foreach (var occurrence in source)
        {
            // An empty occurrence file falls back to the item's file, as in DocumentKeys, so
            // routing and input agree.
            var file = occurrence.SourceFile.Length > 0 ? occurrence.SourceFile : item.SourceFile;
            var relative = RelativePath(projectRoot, occurrence.SourceRelativePath, file);
            // The occurrence's ItemDescription is used only when it carries an
            // OriginalDescription.
            var description = occurrence.OriginalDescription.Length > 0 ? occurrence.ItemDescription : item.Description;
            // When more than one source row was captured and the item text extends this one, the
            // item text is used. Example: occurrence "Supply AC unit", item "Supply AC unit 2 TR"
            // gives the longer text.
            if (occurrence.CapturedSourceRowIds?.Count > 1 && item.Description.StartsWith(description, StringComparison.Ordinal))
                description = item.Description;
            var unit = occurrence.OriginalUnit.Length > 0 ? occurrence.OriginalUnit : item.Unit;
            // After blank entries are dropped, the first hierarchy entry is the subsection and the
            // second is the section.
            var hierarchy = (occurrence.OriginalHierarchy ?? [])
                .Where(value => !string.IsNullOrWhiteSpace(value)).ToArray();
            string subsection = hierarchy.FirstOrDefault() ?? string.Empty;
            // A capacity variant with no subsection borrows the item's GeneralDescription, but
            // only if that names an explicit MEP subject.
            if (subsection.Length == 0 && MepRelevancePolicy.IsCapacityVariant(description)
                && ItemDisciplineFirewall.HasExplicitMepSubject(item.GeneralDescription))
                subsection = item.GeneralDescription;
            // A split pack may keep its displayed title while each child occurrence
            // carries the work/package title that explicitly names the MEP object.
            string section = hierarchy.Skip(1).FirstOrDefault() ?? string.Empty;
            // A non-blank GeneralDescription that differs from the description, after trimming,
            // replaces the hierarchy section.
            if (item.GeneralDescription.Trim() != description.Trim() && !string.IsNullOrWhiteSpace(item.GeneralDescription))
                section = item.GeneralDescription;
            IMepTextNormalization text = MepIntelligenceFoundation.Default.Normalization;
            // The engine input starts as Uncertain with zero confidence; discipline comes only
            // from the engine.
            var source18 = new UniversalBoqItem(
                Path.GetFileName(file), occurrence.SourceSheet, occurrence.SourceRow, occurrence.ItemNumber,
                description, text.NormalizeDescription(description).Value, unit,
                text.Normalize(unit, MepTextSourceKind.Text).Value, occurrence.Quantity,
                subsection, section, GeneralMepDiscipline.Uncertain, 0,
                "Awaiting production MEP engine validation.", [], file);
            // Unconfirmed occurrences are passed as Conflicting, not Uncertain.
            var confirmed = occurrence.IsConfirmedMepScope
                ? ToGeneralDiscipline(occurrence.MepScopeDiscipline) : GeneralMepDiscipline.Conflicting;
            var semantics = item.ImportSemantics;
            // Semantics are forwarded only if they still match the item's text, with the hash
            // recomputed for this occurrence's description and unit; otherwise null is passed.
            if (semantics?.Matches(item.Description, item.Unit, item.GeneralDescription, item.Section) == true)
                semantics = semantics with
                {
                    ContentHash = ImportSemanticEvidence.Hash(
                        description, unit, item.GeneralDescription, item.Section)
                };
            else semantics = null;
            // The spreadsheet flag covers the same four extensions that SourceFormat maps to Xlsx.
            // An engineer discipline is passed only when the override service reports one.
            yield return new ExpandedOccurrence(item, occurrence, new MepExtractedItemInput(
                projectRoot, relative, Building(occurrence.Building, relative), SourceFormat(file),
                Path.GetExtension(file).Equals(".xlsx", StringComparison.OrdinalIgnoreCase)
                || Path.GetExtension(file).Equals(".xlsm", StringComparison.OrdinalIgnoreCase)
                || Path.GetExtension(file).Equals(".xls", StringComparison.OrdinalIgnoreCase)
                || Path.GetExtension(file).Equals(".xlsb", StringComparison.OrdinalIgnoreCase),
                source18, item.WorkStage.ToString(), EngineeringOverrideService.HasDisciplineOverride(item)
                    ? ToGeneralDiscipline(item.Discipline) : null, confirmed, occurrence.IsConfirmedMepScope,
                occurrence.MepScopeEvidence, item.GeneralDescription, item.Division, semantics,
                item.Section, item.Specification));
        }
        }
    }

    /// <summary>
    /// Writes the engine's identity from the canonical item, and confidence, family and attributes
    /// from the authority analysis, onto the target.
    /// </summary>
    private static void ApplyAuthority(
        BoqItem target,
        MepInterpretedSourceItem authority,
        MepCanonicalItem canonical)
    {
        var identity = canonical.Identity;
        var attributes = authority.PricedObject.TechnicalAttributes;
        target.Discipline = ToProductionDiscipline(identity.Discipline);
        target.FinalResolvedDiscipline = target.Discipline;
        target.MepValidatedDiscipline = target.Discipline;
        target.NormalizedDescription = authority.ValidatedItem.NormalizedDescription;
        target.System = identity.System;
        target.Family = identity.Family;
        target.ItemType = identity.ProductType;
        target.Material = identity.Material;
        // Takes the first non-empty attribute in order: diameter, size, capacity, CFM, TR, kW, HP.
        target.SizeOrCapacity = First(attributes.Diameter, attributes.Size, attributes.Capacity,
            attributes.Cfm, attributes.Tr, attributes.Kw, attributes.Hp);
        // Joins only non-empty ratings; Pn "16" and Schedule "40" give "16 / 40".
        target.PressureOrRating = string.Join(" / ", new[] { attributes.Pn, attributes.Sdr,
            attributes.Schedule, attributes.PressureClass }.Where(v => v.Length > 0));
        // The excluded keys are those already placed elsewhere. Capacity-type keys such as
        // Capacity or Kw are not excluded, so they can also appear in SizeOrCapacity.
        target.TechnicalQualifiers = string.Join("; ", attributes.Populated
            .Where(pair => pair.Key is not (nameof(MepTechnicalAttributes.Material)
                or nameof(MepTechnicalAttributes.Diameter) or nameof(MepTechnicalAttributes.Schedule)
                or nameof(MepTechnicalAttributes.Size) or nameof(MepTechnicalAttributes.Unit)
                or nameof(MepTechnicalAttributes.Pn) or nameof(MepTechnicalAttributes.Sdr)
                or nameof(MepTechnicalAttributes.PressureClass))).Select(pair => pair.Key + "=" + pair.Value));
        // The canonical key serves as both the canonical and the technical fingerprint.
        target.CanonicalKey = identity.CanonicalKey;
        target.TechnicalFingerprint = identity.CanonicalKey;
        // Empty parts are skipped, so a missing subfamily leaves no empty " | " slot.
        target.FamilyKey = string.Join(" | ", new[] { target.Discipline.ToString(), identity.System,
            identity.Family, identity.Subfamily, identity.ProductType }.Where(v => v.Length > 0));
        target.ClassificationSubdiscipline = identity.System;
        target.ClassificationFamily = identity.Family;
        target.ClassificationConfidence = authority.ValidatedItem.DisciplineConfidence;
        target.ClassificationReason = authority.Family.FamilyReason;
        target.ClassifierVersion = "5.2.13-confirmed-trade-pricing";
        target.MepEngineVersion = "5.2.13-confirmed-trade-pricing";
        target.MepSystem = identity.System;
        target.MepFamily = identity.Family;
        target.MepSubfamily = identity.Subfamily;
        target.MepProductType = identity.ProductType;
        target.MepPrimaryObject = identity.PrimaryObject;
        // Stores the confidence enum's name in upper case.
        target.MepFamilyConfidence = authority.Family.FamilyConfidence.ToString().ToUpperInvariant();
        target.MepFamilyReason = authority.Family.FamilyReason;
        target.MepCanonicalIdentity = identity.CanonicalKey;
        target.MepDisciplineReason = authority.ValidatedItem.DisciplineReason;
        target.MepDisciplineConfidence = authority.ValidatedItem.DisciplineConfidence;
        target.MepPrimaryObjectConfidence = authority.PricedObject.Confidence;
        // Copies the populated attributes into a new case-insensitive dictionary.
        target.MepTechnicalAttributes = new(attributes.Populated, StringComparer.OrdinalIgnoreCase);
        target.MepIncludedAccessories = [.. authority.PricedObject.IncludedAccessories];
        // One persisted record per provenance entry, with scope and validated disciplines
        // converted to production values.
        target.MepProvenance = canonical.Provenance.Select(value =>
            new PersistedMepSourceProvenance(
                value.SourceFingerprint, value.OriginalProjectRoot, value.RelativePath, value.Building,
                value.Workbook, value.Sheet, value.SourceRow, value.ItemCode, value.NormalizedDescription,
                value.Unit, value.Quantity, value.CountedInQuantity,
                value.DuplicateKind?.ToString() ?? string.Empty,
                value.DuplicateOfSourceFingerprint,
                value.ParentSection,
                value.ParentSubsection,
                ToProductionDiscipline(value.ScopeDiscipline),
                value.IsConfirmedMepScope, value.ScopeEvidence,
                ToProductionDiscipline(value.ValidatedDiscipline))).ToList();
        // The RFQ release state and blocking reasons are taken from the canonical gate as-is.
        target.MepRfqValidated = canonical.RfqGate.IsReleased;
        target.MepRfqBlockingReasons = [.. canonical.RfqGate.BlockingReasons];
    }

    /// <summary>
    /// Prefers the occurrence's original description and unit. A default import batch id falls back
    /// to the session id.
    /// </summary>
    private static UnclassifiedSourceItem ToReview(InterpretedOccurrence member, string reason, Guid importSessionId)
    {
        return new UnclassifiedSourceItem(
            member.Occurrence.SourceFile, member.Occurrence.SourceRelativePath,
            member.Occurrence.SourceSheet, member.Occurrence.SourceRow,
            member.Occurrence.ItemNumber,
            member.Occurrence.OriginalDescription.Length > 0
                ? member.Occurrence.OriginalDescription : member.Item.Description,
            member.Occurrence.OriginalUnit.Length > 0 ? member.Occurrence.OriginalUnit : member.Item.Unit,
            member.Occurrence.Quantity, reason,
            member.Occurrence.ImportBatchId == default ? importSessionId : member.Occurrence.ImportBatchId,
            ToProductionDiscipline(member.Analysis.ValidatedItem.DetectedDiscipline),
            member.Analysis.ValidatedItem.DisciplineConfidence,
            member.Analysis.ValidatedItem.NormalizedDescription,
            member.Occurrence.SourceSection, "5.2.13-confirmed-trade-pricing", importSessionId,
            member.Occurrence.OriginalUnitRate,
            member.Occurrence.OriginalAmount, member.Occurrence.SourceWorkStage,
            member.Occurrence.QuantityUnresolved);
    }

    /// <summary>
    /// Example: confidence 0.6 gives "Validated discipline confidence 0.6 is below automatic-commit
    /// threshold 0.75.", then gate reasons, family issues and the discipline reason, with
    /// duplicates removed.
    /// </summary>
    private static string ReviewReason(MepInterpretedSourceItem source, MepCanonicalItem canonical)
    {
        var reasons = (source.ValidatedItem.DisciplineConfidence < 0.75d
                ? [$"Validated discipline confidence {source.ValidatedItem.DisciplineConfidence:0.###} is below automatic-commit threshold {0.75:0.##}."]
                : Array.Empty<string>())
            .Concat(canonical.RfqGate.BlockingReasons)
            .Concat(source.Family.ValidationIssues)
            .Append(source.ValidatedItem.DisciplineReason)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return "MEP engine validation retained this row in Needs Review: " + string.Join("; ", reasons);
    }

    /// <summary>
    /// Uncertain, Conflicting and any other value become Unknown.
    /// </summary>
    private static MepDiscipline ToProductionDiscipline(GeneralMepDiscipline value) =>
        value switch
        {
            GeneralMepDiscipline.Mechanical => MepDiscipline.Mechanical,
            GeneralMepDiscipline.Electrical => MepDiscipline.Electrical,
            GeneralMepDiscipline.NonMep => MepDiscipline.Other,
            _ => MepDiscipline.Unknown
        };

    /// <summary>
    /// Civil, Structural, Architectural and Other all collapse to NonMep; anything unlisted becomes
    /// Uncertain.
    /// </summary>
    private static GeneralMepDiscipline ToGeneralDiscipline(MepDiscipline value) =>
        value switch
        {
            MepDiscipline.Mechanical => GeneralMepDiscipline.Mechanical,
            MepDiscipline.Electrical => GeneralMepDiscipline.Electrical,
            MepDiscipline.Other or MepDiscipline.Civil or MepDiscipline.Structural or MepDiscipline.Architectural => GeneralMepDiscipline.NonMep,
            _ => GeneralMepDiscipline.Uncertain
        };

    /// <summary>
    /// An existing relative path wins. If Path.GetRelativePath throws ArgumentException, only the
    /// file name is used.
    /// </summary>
    private static string RelativePath(string root, string existing, string sourceFile)
    {
        if (!string.IsNullOrWhiteSpace(existing)) return existing;
        if (string.IsNullOrWhiteSpace(sourceFile)) return Path.GetFileName(sourceFile);
        try { return Path.GetRelativePath(root, sourceFile); }
        catch (ArgumentException) { return Path.GetFileName(sourceFile); }
    }

    private static string Building(string existing, string relativePath)
    {
        // Relative path is <scan-folder>/<category>/<file>. Only the first folder
        // names the building; never shorten the authority to filesystem root.
        if (!string.IsNullOrWhiteSpace(existing)) return existing.Trim();
        // Example: "Tower A/Mechanical/boq.xlsx" gives "Tower A", while a bare "boq.xlsx" gives an
        // empty building.
        var parts = relativePath.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length <= 1 ? string.Empty : parts[0];
    }

    // Content does not identify provenance. Group by extracted source row first.
    private static string SourceRowRunKey(ExpandedOccurrence value)
    {
        // Example key: REPRESENTATION|PKG|TOWER/BOQ/MECH|1.2|<DESCRIPTION>|NO|4. Identical rows in
        // one package and document therefore share one group.
        if (value.Input.SourceFormat is MepSourceFormat.Xlsx or MepSourceFormat.Pdf)
        {
            var sourcePath = value.Input.RelativePath.Replace('\\', '/').TrimStart('/');
            var extension = Path.GetExtension(sourcePath);
            var sourceDocument = extension.Length == 0 ? sourcePath : sourcePath[..^extension.Length];
            // Split per document and per (code,description,unit,quantity) so each
            // document identity yields its own engine result.
            var item = value.Input.Item;
            return string.Join("|", "REPRESENTATION", value.Item.LogicalPackageId.ToUpperInvariant(),
                sourceDocument.ToUpperInvariant(), item.ItemCode.Trim().ToUpperInvariant(),
                item.NormalizedDescription.Trim().ToUpperInvariant(),
                item.NormalizedUnit.Trim().ToUpperInvariant(), item.Quantity);
        }
        // Split packages share one scope key; omitting the concrete source row
        // would collapse different file/sheet/row/discipline/stage occurrences.
        return string.Join("|", "SOURCE", value.Item.LogicalPackageId.ToUpperInvariant(),
            value.Occurrence.SourceFile.ToUpperInvariant(), value.Occurrence.SourceSheet,
            value.Occurrence.SourceRow);
    }

    /// <summary>
    /// Extensions are compared in lower case; .xlsm, .xls and .xlsb are all treated as Xlsx.
    /// </summary>
    private static MepSourceFormat SourceFormat(string path) =>
        Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".xlsx" or ".xlsm" or ".xls" or ".xlsb" => MepSourceFormat.Xlsx, ".pdf" => MepSourceFormat.Pdf, _ => MepSourceFormat.Other
        };

    // Capacity variants nested under an explicit MEP heading take that heading as
    // their general description.
    private static void BindCapacityParents(IEnumerable<BoqItem> items)
    {
        // Groups rows per file and sheet and walks them in row order. A heading is a numbered row
        // with no unit, an unresolved quantity and an explicit MEP subject.
        foreach (var sheet in items.GroupBy(i => (i.SourceFile, i.SourceSheet)))
        {
            BoqItem? context = null;
            foreach (var item in sheet.OrderBy(i => i.SourceRow))
            {
                if (item.Unit.Length == 0 && item.HasUnresolvedSourceQuantity
                    && item.ItemNumber.Length > 0
                    && ItemDisciplineFirewall.HasExplicitMepSubject(item.Description))
                    context = item;
                else if (context is not null)
                {
                    // The first row not numbered under the heading ends the context. Example:
                    // under heading "3.1", row "3.1.2" stays inside but "3.2" ends it.
                    if (!item.ItemNumber.StartsWith(context.ItemNumber + ".", StringComparison.Ordinal))
                        context = null;
                    else if (!item.HasEngineeringOverrides
                        && MepRelevancePolicy.IsCapacityVariant(item.Description))
                    {
                        // Only fills an empty description or one equal to the row's own
                        // description, so an existing parent title is kept.
                        if (item.GeneralDescription.Length == 0
                            || item.GeneralDescription == item.Description)
                            item.GeneralDescription = context.Description;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the first non-empty value, or an empty string when all are empty.
    /// </summary>
    private static string First(params string[] values) =>
        values.FirstOrDefault(value => value.Length > 0) ?? string.Empty;

    /// <summary>
    /// Carries the source row, the concrete occurrence and the engine input built from them through
    /// grouping.
    /// </summary>
    private sealed record ExpandedOccurrence(
        BoqItem Item, SourceOccurrence Occurrence, MepExtractedItemInput Input);

    /// <summary>
    /// Pairs an engine analysis with its originating row and occurrence, by batch position.
    /// </summary>
    private sealed record InterpretedOccurrence(
        MepInterpretedSourceItem Analysis, BoqItem Item, SourceOccurrence Occurrence);
}
