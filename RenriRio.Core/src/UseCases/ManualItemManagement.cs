/*
 * Applies a batch of manual bill-of-quantities edits to a project as one reversible transaction. A
 * batch either links captured sources to items or creates new manual rows at chosen workbook
 * destinations, then places those items in breakdown visual families. It also removes the
 * recovered sources from the review queues and, when new items exist, rebuilds the quantity-survey
 * workspace. Apply checks the batch against the caller's ManualSourceIndex snapshot, captures the
 * project state, builds the new state, and commits it through Restore. The returned
 * ManualItemTransaction holds both states, so calling Restore with undo set reverts the change.
 */
namespace RenriRio.Core.UseCases;
public static class ManualItemManagement
{
    /// <summary>
    /// Deep-clones by a System.Text.Json round trip, so later edits to the clone never reach the
    /// original graph. Members the serializer does not write come back at their defaults.
    /// </summary>
    private static T Copy<T>(T value) => System.Text.Json.JsonSerializer.Deserialize<T>(System.Text.Json.JsonSerializer.Serialize(value))!;
    /// <summary>
    /// The collections are taken with ToArray, so reassigning or editing the project's lists later
    /// does not change this snapshot. The elements themselves, and the presentation, survey and
    /// tree objects, are still shared references.
    /// </summary>
    private static ManualItemState Capture(RenriRio.Core.Domain.ProjectState p) => new(p.MechanicalItems.ToArray(),
        p.ElectricalItems.ToArray(), p.ManualBoqAdditions.ToArray(), p.BreakdownPresentation,
        p.QuantitySurvey, p.UnclassifiedItems.ToArray(), p.MepRelevanceReview.ToArray(), p.BreakdownTree);

    /// <summary>
    /// Validates the batch in order, throwing before any project state changes. It then assembles
    /// the after-state from the captured before-state and commits it at the end. A failure or
    /// cancellation before that final Restore leaves the project untouched.
    /// </summary>
    public static ManualItemTransaction Apply(RenriRio.Core.Domain.ProjectState project, ManualSourceIndex index,
        RenriRio.Core.Domain.ManualItemBatch batch, CancellationToken token = default)
    {
        // The index's source keys are only meaningful for the project it was built from.
        if (index.ProjectId != project.ProjectId)
        {
            throw new InvalidOperationException("Project changed. Reopen item management.");
        }

        // Family placement and the pricing defaults exist only for these two disciplines.
        if (batch.Discipline is not (RenriRio.Core.Domain.MepDiscipline.Mechanical or RenriRio.Core.Domain.MepDiscipline.Electrical))
        {
            throw new ArgumentException("Choose Mechanical or Electrical.");
        }

        // The engineer is recorded on every override and addition. The family title is required
        // even when the placement reuses an existing family.
        if (string.IsNullOrWhiteSpace(batch.Engineer) || string.IsNullOrWhiteSpace(batch.Placement.FamilyTitle))
        {
            throw new ArgumentException("Family title and engineer are required.");
        }

        // Convert base-load review/selection references from the caller's snapshot
        // into this snapshot before projection recovery.
        ManualSourceIndex entries = batch.ExistingSourceKeys.Count > 0 || batch.NewItems.Count > 0
            ? new(project, token) : index;
        // The pasted/selected source references travel independently of window focus. A
        // rebuild, import or save after insertion mode began invalidates those
        // references even if the row reappears under a different Guid.
        foreach (var key in batch.ExistingSourceKeys)
        {
            // Each key is resolved in both the caller's snapshot and the fresh one. Only
            // description, quantity and unit are compared, so a row whose quantity went from 10 to
            // 12 is rejected, while other source fields may differ freely.
            var expectedSource = index.Get(key).Source; var currentSource = entries.Get(key).Source;
            if (expectedSource.OriginalDescription != currentSource.OriginalDescription ||
                expectedSource.Quantity != currentSource.Quantity ||
                expectedSource.OriginalUnit != currentSource.OriginalUnit)
            {
                throw new InvalidOperationException(
                    "Source evidence changed after this review opened. Reopen item management to review the current quantities and descriptions.");
            }
        }
        // New rows have nowhere to be written without at least one destination.
        if (batch.NewItems.Count > 0 && batch.Destinations.Count == 0)
        {
            throw new ArgumentException("Choose at least one explicit source destination.");
        }
        // The unmodified state becomes the transaction's Before and the base that the after-state
        // is built on.
        var before = Capture(project);
        var added = new List<RenriRio.Core.Domain.BoqItem>();
        var linked = new List<RenriRio.Core.Domain.BoqItem>();
        // Existing additions are carried forward, and each new manual row appends one.
        var additions = before.Additions.ToList();
        var allCurrent = before.Mechanical.Concat(before.Electrical).ToArray();
        // Maps each non-manual source key to the distinct items that price it, with keys compared
        // case-insensitively. If key K appears twice on item X, the result is [X]. If K appears on
        // X and Y, the result is [X, Y], which the loop below rejects.
        var byKey = allCurrent
            .SelectMany(i => i.SourceOccurrences
                .Where(s => !s.ManualAdditionId.HasValue)
                .Select(s => (Key: ManualSourceIndex.Key(s), Item: i)))
            .GroupBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Select(p => p.Item).DistinctBy(i => i.Id).ToArray(), StringComparer.OrdinalIgnoreCase);
        // Keys that differ only in letter case are linked once. They resolve against the fresh
        // snapshot, so the current evidence is used.
        var selectedSources = batch.ExistingSourceKeys
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(entries.Get)
            .ToArray();
        foreach (var source in selectedSources)
        {
            token.ThrowIfCancellationRequested();
            // A source that some item already prices is linked to that item rather than copied
            // into a second priced item.
            if (byKey.TryGetValue(source.Key, out var existing))
            {
                if (existing.Length != 1)
                {
                    throw new InvalidDataException("Source has multiple pricing owners; resolve its source links first.");
                }
                if (existing[0].Discipline != batch.Discipline)
                {
                    throw new InvalidOperationException(
                        "The source is already linked in the other discipline. Use Move to Mech / Move to Elec.");
                }

                // Linked items are left unchanged. They only take part in family placement.
                linked.Add(existing[0]);
                continue;
            }
            // An unresolved quantity or a blank unit would otherwise produce an item with unusable
            // pricing inputs.
            if (source.Source.QuantityUnresolved || string.IsNullOrWhiteSpace(source.Unit))
            {
                throw new InvalidOperationException(
                    "The source quantity/unit requires review before linking: " + source.Location);
            }

            // A saved item supplies the authored profile, cloned so the saved copy stays as it
            // was. Otherwise a blank item is filled from the source.
            var item = source.SavedItem is null ? new RenriRio.Core.Domain.BoqItem() : Copy(source.SavedItem);
            // A rebuild can occur between two pastes. Preserve the user's authored
            // profile, but remove saved provenance and retain only the current source.
            if (allCurrent.Any(i => i.Id == item.Id) || added.Any(i => i.Id == item.Id) ||
                source.SavedItem?.SourceOccurrences.Count > 1)
            {
                // A fresh id keeps the new single-source item from sharing an identity with a live
                // item, with an earlier item from this batch, or with the multi-source saved item
                // it was cut down from.
                item.Id = Guid.NewGuid();
            }
            // The occurrence is re-tagged to the chosen discipline. An empty owner id is pointed
            // at the new item so that the occurrence refers back to its owner.
            var location = source.Source with
            {
                SourceDiscipline = batch.Discipline,
                SourceBoqItemId = source.Source.SourceBoqItemId == Guid.Empty ? item.Id : source.Source.SourceBoqItemId
            };
            item.SourceOccurrences = [location];
            // Only counted occurrences contribute quantity. A location with Quantity 12 that is
            // not counted gives the item a quantity of 0.
            item.Quantity = location.MepQuantityCounted ? location.Quantity : 0m;
            item.SourceFile = location.SourceFile;
            item.SourceRelativePath = location.SourceRelativePath;
            item.SourceSheet = location.SourceSheet;
            item.SourceRow = location.SourceRow;
            item.ItemNumber = location.ItemNumber;
            item.Unit = location.OriginalUnit;
            // The descriptive text is taken from the source only when there is no saved profile,
            // so authored descriptions survive.
            if (source.SavedItem is null)
            {
                item.Description = location.ItemDescription;
                item.Section = location.SourceSection;
                item.GeneralDescription = location.InheritedDescriptionContext;
            }
            item.LogicalPackageId = location.SourceLogicalPackageId;
            item.LogicalPackageName = location.SourceLogicalPackageName;
            // Approval sets the discipline before the item is added, so the discipline lists and
            // the integrity check below see it.
            Approve(item, batch);
            added.Add(item);
        }
        // The list is replaced by the projection's result, and every later step uses that returned
        // list.
        added = UniquePackagePricing.Project(added);
        // Destinations that are equal by default equality are processed once.
        var requestedDestinations = batch.Destinations.Distinct().ToArray();
        for (var destinationIndex = 0; destinationIndex < requestedDestinations.Length; destinationIndex++)
        {
            var destination = requestedDestinations[destinationIndex];
            // The file must be an absolute path and the sheet name must not be empty. The anchor
            // row is accepted from 1 to 1,048,575.
            if (!Path.IsPathRooted(destination.File) || destination.Sheet.Length == 0 ||
                destination.AnchorRow is < 1 or >= 1048576)
            {
                throw new ArgumentException("An exact source workbook, worksheet and row are required.");
            }
            // Linking-only batches skip this check, so non-OOXML destinations still work for them.
            if (batch.NewItems.Count > 0 &&
                !new[] { ".xlsx", ".xlsm", ".xltx", ".xltm" }.Contains(
                    Path.GetExtension(destination.File), StringComparer.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "New BOQ rows require an OOXML source (.xlsx / .xlsm). " +
                    "Existing binary BOQ items can still be linked without inserting rows.");
            }
            var destinationColumns = new[]
            {
                destination.DescriptionColumn, destination.UnitColumn,
                destination.QuantityColumn, destination.RateColumn
            };
            // The four main columns must each fall in 1..16384 and be distinct. An amount column
            // of 0 is accepted. Description 2, Unit 3, Quantity 4, Rate 5 with Amount 6 passes,
            // but Amount 4 fails because it duplicates Quantity.
            if (destinationColumns.Any(c => c < 1 || c > 16384) ||
                destinationColumns.Distinct().Count() != destinationColumns.Length ||
                destination.AmountColumn < 0 || destination.AmountColumn > 16384 ||
                destinationColumns.Contains(destination.AmountColumn))
            {
                throw new ArgumentException("Source columns must be distinct valid Excel columns.");
            }
            // The file is matched case-insensitively, but the sheet name is matched exactly.
            if (!entries.Entries.Any(e => e.Source.SourceFile.Equals(destination.File, StringComparison.OrdinalIgnoreCase) &&
                                          e.Source.SourceSheet == destination.Sheet))
            {
                throw new InvalidOperationException("The destination is not part of this captured project.");
            }
            // Every draft is created once per destination. Three drafts and two destinations give
            // six items and six additions.
            foreach (var draft in batch.NewItems)
            {
                token.ThrowIfCancellationRequested();
                // Each draft is validated per destination, so an invalid draft aborts the whole
                // batch even after earlier destinations have been processed.
                if (string.IsNullOrWhiteSpace(draft.Description) || string.IsNullOrWhiteSpace(draft.Unit) ||
                    draft.Quantity < 0m || draft.Material < 0m || draft.Labour < 0m || draft.Plant < 0m)
                {
                    throw new ArgumentException("Description, unit and non-negative quantity/rates are required.");
                }

                // The item starts from the draft and the destination's placement fields. The
                // discipline's pricing defaults are applied next, and are skipped when the project
                // has none.
                var item = new RenriRio.Core.Domain.BoqItem
                {
                    IsManual = true,
                    Description = draft.Description.Trim(),
                    Unit = draft.Unit.Trim(),
                    Quantity = draft.Quantity,
                    Specification = draft.Specification,
                    Section = destination.Section,
                    GeneralDescription = batch.Placement.FamilyDescription,
                    System = batch.Placement.System,
                    Location = destination.Building,
                    LogicalPackageId = destination.PackageId,
                    LogicalPackageName = destination.Package,
                    SourceFile = destination.File,
                    SourceRelativePath = Path.GetFileName(destination.File),
                    SourceSheet = destination.Sheet,
                    MaterialSupplyRate = draft.Material,
                    InstallationLabour = draft.Labour,
                    PlantAndEquipment = draft.Plant
                };
                (batch.Discipline == RenriRio.Core.Domain.MepDiscipline.Mechanical
                    ? project.MechanicalPricingDefaults
                    : project.ElectricalPricingDefaults)?.ApplyTo(item);

                // The anchor must be a captured row at exactly this file, sheet and row in the
                // fresh snapshot.
                var anchor = entries.Entries.FirstOrDefault(e =>
                    e.Source.SourceFile.Equals(destination.File, StringComparison.OrdinalIgnoreCase) &&
                    e.Source.SourceSheet == destination.Sheet && e.Source.SourceRow == destination.AnchorRow)
                    ?? throw new InvalidOperationException("The chosen source anchor is not a captured item.");
                // The fresh anchor's key is looked up in the caller's snapshot. A different
                // description or row there means the row the user picked has shifted.
                var currentAnchor = index.Get(anchor.Key);
                if (currentAnchor.Description != anchor.Description || currentAnchor.Source.SourceRow != anchor.Source.SourceRow)
                {
                    throw new InvalidOperationException(
                        "The chosen source anchor changed. Reopen item management before approving new rows.");
                }
                // The destination records the anchor's fingerprint and description, so the
                // addition refers to the exact evidence that was reviewed.
                var anchoredDestination = destination with
                {
                    SourceFileFingerprint = anchor.Source.SourceFileFingerprint,
                    AnchorDescription = anchor.Description
                };
                // One addition record is made per created row. It ties the item id to the
                // destination, a UTC timestamp and the engineer.
                var addition = new RenriRio.Core.Domain.ManualBoqAddition(Guid.NewGuid(), item.Id, anchoredDestination,
                    DateTimeOffset.UtcNow, batch.Engineer, 1);
                // Takes the first ten hex digits of the addition id, which gives an item number
                // such as "MAN-3f2a9c01d4".
                item.ItemNumber = "MAN-" + addition.Id.ToString("N").Substring(0, 10);
                // The item is given a single synthetic occurrence at row 0, keyed by "MANUAL:"
                // plus the addition id. Because ManualAdditionId is set, the source-key maps and
                // filters elsewhere in this class skip it.
                item.SourceOccurrences =
                [
                    new RenriRio.Core.Domain.SourceOccurrence(destination.File, item.SourceRelativePath,
                        destination.Sheet, 0, draft.Quantity, item.ItemNumber, default, "MANUAL:" + addition.Id.ToString("N"),
                        "", "", item.Description, item.Unit, 0m, 0m, destination.Section,
                        batch.Discipline, RenriRio.Core.Domain.WorkStage.Unclassified,
                        destination.DescriptionColumn, destination.QuantityColumn,
                        destination.UnitColumn, destination.RateColumn,
                        false, "", "", "", "", "", "", "", null, "", "", 0,
                        destination.Building, "", "", "", destination.Package, "",
                        RenriRio.Core.Domain.MepDiscipline.Unknown, true, "", "", "",
                        RenriRio.Core.Domain.MepDiscipline.Unknown,
                        false, "", 0, "Existing detector", "", null, "", 0, 0, item.Id,
                        null, 0, destination.PackageId, destination.Package, false, false, 0, "", false, 0)
                    { ManualAdditionId = addition.Id }
                ];
                // Approval runs after the occurrence is built, so identity is derived from the
                // final item.
                Approve(item, batch);
                added.Add(item);
                additions.Add(addition);
            }
        }

        // An item can be both created and linked, so it is counted once.
        var touchedItems = added.Concat(linked).DistinctBy(i => i.Id).ToArray();
        // With an empty FamilyId, an empty new family is still allowed: Place creates one per
        // destination package.
        if (touchedItems.Length == 0 && batch.Placement.FamilyId.Length > 0)
        {
            throw new InvalidOperationException("Choose an item or create a new family.");
        }
        // Linked items are already in the before lists. Only added items are appended, split by
        // their Discipline.
        var targetMechanical = before.Mechanical.Concat(added.Where(i => i.Discipline == RenriRio.Core.Domain.MepDiscipline.Mechanical)).ToArray();
        var targetElectrical = before.Electrical.Concat(added.Where(i => i.Discipline == RenriRio.Core.Domain.MepDiscipline.Electrical)).ToArray();
        DisciplineIntegrityGuard.ValidateCollection(added, batch.Discipline);
        // The presentation is built from copies, so the before snapshot keeps its original
        // families.
        var presentation = Place(project, batch, touchedItems);

        // User+BOQ rows replace the projection-only recovery rows. Removing user-added
        // sources keeps populations consistent without touching BOQ-owned evidence.
        var recovered = selectedSources.Select(e => e.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The survey workspace is rebuilt only when it exists and new items were produced. Linking
        // alone keeps it unchanged.
        var qs = before.QuantitySurvey;
        if (qs is not null && added.Count > 0)
        {
            // Replace only that merged item's user-added source partition; every source
            // still priced by the BOQ remains isolated and independently counted.
            var existingSources = qs.MechanicalSources.Concat(qs.ElectricalSources)
                .SelectMany(i => i.SourceOccurrences)
                .Where(s => !s.ManualAdditionId.HasValue)
                .Select(ManualSourceIndex.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Copies are trimmed so the project's items keep all their occurrences. A non-manual
            // occurrence whose key is already in the survey is removed, and the quantity is
            // re-summed from the counted remainder. An item left with no occurrences is dropped by
            // the Count > 0 filters below.
            var updatedTouched = added.Select(Copy).ToArray();
            foreach (var item in updatedTouched)
            {
                item.SourceOccurrences.RemoveAll(s => !s.ManualAdditionId.HasValue &&
                    existingSources.Contains(ManualSourceIndex.Key(s)));
                item.Quantity = item.SourceOccurrences.Where(s => s.MepQuantityCounted).Sum(s => s.Quantity);
            }
            // A new generation id and timestamp mark the rebuilt workspace. Unchanged members are
            // carried over by reference.
            qs = new RenriRio.Core.Domain.QuantitySurveyWorkspace
            {
                GenerationId = Guid.NewGuid(),
                GeneratedAtUtc = DateTimeOffset.UtcNow,
                ProjectName = qs.ProjectName,
                RootFolder = qs.RootFolder,
                Mode = qs.Mode,
                LegacySharedSnapshot = qs.LegacySharedSnapshot,
                Candidates = qs.Candidates,
                SourcePartitions = qs.SourcePartitions,
                RelevancePolicyVersion = qs.RelevancePolicyVersion,
                MepRelevanceReview = RemainingReviews(qs.MepRelevanceReview, recovered).ToList(),
                ReviewItems = qs.ReviewItems
                    .Where(r => !recovered.Contains(ProjectEligibilityReevaluation.SourceKey(
                        r.SourceFile, r.SourceSheet, r.SourceRow)))
                    .ToList(),
                SemanticEvidence = qs.SemanticEvidence,
                ImportAudits = qs.ImportAudits,
                ImportBatches = qs.ImportBatches,
                MechanicalSources = qs.MechanicalSources.Concat(updatedTouched.Where(i =>
                    i.Discipline == RenriRio.Core.Domain.MepDiscipline.Mechanical && i.SourceOccurrences.Count > 0)).ToList(),
                ElectricalSources = qs.ElectricalSources.Concat(updatedTouched.Where(i =>
                    i.Discipline == RenriRio.Core.Domain.MepDiscipline.Electrical && i.SourceOccurrences.Count > 0)).ToList()
            };
            // Packages are recomputed from the rebuilt workspace so that they reflect the new
            // source lists.
            qs.Packages = QuantitySurveyProjection.Create(qs.SourceState(project)).ToList();
        }

        // The breakdown tree is set to null. Review rows whose file, sheet and row key was linked
        // in this batch are dropped.
        var changed = new ManualItemState(targetMechanical, targetElectrical, additions.ToArray(), presentation, qs,
            before.Review.Where(r => !recovered.Contains(ProjectEligibilityReevaluation.SourceKey(r.SourceFile, r.SourceSheet, r.SourceRow))).ToArray(),
            RemainingReviews(before.RelevanceReview, recovered).ToArray(), null);
        var result = new ManualItemTransaction(before, changed, touchedItems.Select(i => i.Id).ToArray());
        // This is the last cancellation point. After it, Restore commits the after-state.
        token.ThrowIfCancellationRequested();
        Restore(project, result, false);
        return result;
    }

    /// <summary>
    /// Yields each review with the recovered sources removed. A review with no sources, or none of
    /// them recovered, passes through unchanged, and one whose sources are all recovered is
    /// dropped. A review over A(5, counted) and B(3, counted) with A recovered comes back holding
    /// only B, with quantity 3.
    /// </summary>
    private static IEnumerable<RenriRio.Core.Domain.MepRelevanceReviewSnapshot> RemainingReviews(
        IEnumerable<RenriRio.Core.Domain.MepRelevanceReviewSnapshot> reviews, HashSet<string> recovered)
    {
        foreach (var review in reviews)
        {
            var sources = ManualSourceIndex.ReviewSources(review.Item);
            if (sources.Count == 0 || !sources.Any(s => recovered.Contains(ManualSourceIndex.Key(s))))
            {
                yield return review; continue;
            }
            var remaining = sources.Where(s => !recovered.Contains(ManualSourceIndex.Key(s))).ToList();
            if (remaining.Count == 0) { continue; }
            // The review item is cloned because the before snapshot still holds the original.
            var copy = Copy(review.Item);
            copy.SourceOccurrences = remaining;
            copy.Quantity = remaining.Where(s => s.MepQuantityCounted).Sum(s => s.Quantity);
            yield return review with { Item = copy };
        }
    }

    /// <summary>
    /// Records the discipline both directly and as an engineer override credited to the batch's
    /// engineer, then re-derives the item's identity.
    /// </summary>
    private static void Approve(RenriRio.Core.Domain.BoqItem item, RenriRio.Core.Domain.ManualItemBatch batch)
    {
        item.Discipline = batch.Discipline;
        item.FinalResolvedDiscipline = batch.Discipline;
        EngineeringOverrideService.Set(item, EngineeringOverrideField.Discipline,
            batch.Discipline.ToString(), "Explicit manual item/source approval", batch.Engineer);
        RenriRio.Core.Classification.CanonicalMepItemEngine.ApplyIdentity(item);
    }

    /// <summary>
    /// Produces the new presentation state with the members placed in the requested family and
    /// context. Creating, ordering or rebuilding families as needed.
    /// </summary>
    private static RenriRio.Core.Domain.BreakdownPresentationState Place(
        RenriRio.Core.Domain.ProjectState project, RenriRio.Core.Domain.ManualItemBatch batch,
        IReadOnlyList<RenriRio.Core.Domain.BoqItem> members)
    {
        // Families and contexts are shallow-copied, but each context gets its own ItemIds list.
        // The in-place edits below therefore never alter the project's current presentation.
        var families = project.BreakdownPresentation?.Families
            .Select(f => f with { Contexts = f.Contexts.Select(c => c with { ItemIds = c.ItemIds.ToList() }).ToList() })
            .ToList() ?? [];
        var items = batch.Discipline == RenriRio.Core.Domain.MepDiscipline.Mechanical
            ? project.MechanicalItems : project.ElectricalItems;
        // When either the requested family or the relative family is not among the current
        // families, this discipline's families are regenerated from the pricing families.
        if (new[] { batch.Placement.FamilyId, batch.Placement.RelativeFamilyId }.Any(id =>
            id.Length > 0 && !families.Any(f => f.Id == id)))
        {
            var source = BreakdownPackagePresentation.PricingFamilies(
                CanonicalBreakdownOrganization.Bind(project, batch.Discipline, items, false), project);
            // Preserve visual edits already made around unchanged source membership.
            var saved = families
                .Where(f => f.Discipline == batch.Discipline)
                .ToDictionary(f => f.Id);
            // The regenerated families are appended, so this discipline's families move after
            // those of every other discipline.
            families.RemoveAll(f => f.Discipline == batch.Discipline);
            foreach (var group in source)
            {
                var first = group.Items.FirstOrDefault();
                var savedFamily = saved.GetValueOrDefault(group.Key);
                // A group with no items and no saved family has nothing to show.
                if (first is null && savedFamily is null)
                {
                    continue;
                }
                var package = first is null
                    ? null : BreakdownPackagePresentation.Resolve(first);
                // Package details come from the first item, or from the saved family when the
                // group is empty. A group with no contexts becomes its own single context.
                families.Add(new RenriRio.Core.Domain.BreakdownVisualFamily(
                    group.Key, batch.Discipline,
                    package?.Key ?? savedFamily!.PackageId, package?.Title ?? savedFamily!.PackageTitle,
                    group.Title, group.Description, group.System,
                    (group.Contexts.Count > 0 ? group.Contexts : [group]).Select(c =>
                    {
                        var oldContext = savedFamily?.Contexts.FirstOrDefault(old => old.Id == c.Key);
                        return new RenriRio.Core.Domain.BreakdownVisualContext(
                            c.Key, c.Description, c.Items.Select(i => i.Id).ToList(),
                            oldContext?.TransferOriginId);
                    }).ToList(), savedFamily?.TransferOriginId));
            }
        }

        // Members are grouped by package, because a family belongs to exactly one package.
        var groups = members.GroupBy(i => BreakdownPackagePresentation
            .Resolve(i).Key).ToArray();
        for (var groupIndex = 0; groupIndex < groups.Length; groupIndex++)
        {
            var group = groups[groupIndex];
            var package = BreakdownPackagePresentation.Resolve(group.First());
            // Single throws if the chosen family id matches no family or more than one.
            var family = batch.Placement.FamilyId.Length == 0
                ? null : families.Single(f => f.Id == batch.Placement.FamilyId);
            if (family is not null && (family.Discipline != batch.Discipline || family.PackageId != package.Key))
            {
                throw new InvalidOperationException(
                    "The selected family belongs to another package or discipline. Choose a new family for multiple packages.");
            }
            // With no chosen family, each package group gets its own new family containing one
            // empty context.
            if (family is null)
            {
                var id = "MANUAL-FAMILY:" + Guid.NewGuid().ToString("N");
                family = new RenriRio.Core.Domain.BreakdownVisualFamily(id, batch.Discipline, package.Key, package.Title,
                    batch.Placement.FamilyTitle, batch.Placement.FamilyDescription, batch.Placement.System,
                    [new(id + ":context", batch.Placement.FamilyDescription, [], null)], null);
                families.Add(family);
            }
            var memberIds = group.Select(i => i.Id).ToHashSet();
            // A BOQ family can be split across several visual families in one package
            // group and the scopes are allowed to overlap the same semantic cable.
            // Authoring a placement must not insert membership for every newly mapped
            // member into every split; removing all existing members of the package
            // group first would also move scopes that the engineer did not request.
            foreach (var visualContext in families.SelectMany(f => f.Contexts))
            {
                // Members are removed from every context in every family before being inserted, so
                // already-shown items are moved rather than duplicated.
                visualContext.ItemIds.RemoveAll(memberIds.Contains);
            }
            var anchor = batch.Placement.AnchorId;
            // SingleOrDefault throws if the anchor sits in two contexts of the family. Without an
            // anchor, the first context is used.
            var context = anchor is Guid anchorId ? family.Contexts.SingleOrDefault(c => c.ItemIds.Contains(anchorId))
                : family.Contexts.FirstOrDefault();
            if (context is null)
            {
                throw new InvalidOperationException("The insertion anchor no longer belongs to the selected family.");
            }
            // With ItemIds [a, b, c], anchor b and After set, the position is 2 and the group
            // lands between b and c. With no anchor, the group goes at the end when After is set
            // and at the start when it is not.
            var position = anchor is Guid anchorGuid ? context.ItemIds.IndexOf(anchorGuid) +
                (batch.Placement.After ? 1 : 0) : batch.Placement.After ? context.ItemIds.Count : 0;
            context.ItemIds.InsertRange(position, group.Select(i => i.Id));
        }
        // An empty family is created once per distinct destination package.
        if (groups.Length == 0)
        {
            if (batch.Destinations.Count == 0)
            {
                throw new ArgumentException("Select the package/source destination for the empty family.");
            }
            foreach (var destination in batch.Destinations.DistinctBy(d => d.PackageId))
            {
                var id = "MANUAL-FAMILY:" + Guid.NewGuid().ToString("N");
                families.Add(new RenriRio.Core.Domain.BreakdownVisualFamily(id, batch.Discipline, destination.PackageId,
                    destination.Package, batch.Placement.FamilyTitle, batch.Placement.FamilyDescription,
                    batch.Placement.System, [new(id + ":context", batch.Placement.FamilyDescription, [], null)], null));
            }
        }
        if (batch.Placement.RelativeFamilyId.Length > 0)
        {
            var relative = families.SingleOrDefault(f => f.Id == batch.Placement.RelativeFamilyId && f.Discipline == batch.Discipline)
                ?? throw new InvalidOperationException("The family order anchor is no longer available.");
            // Ids from the project's current presentation identify which MANUAL-FAMILY entries
            // were created in this call.
            var existingIds = project.BreakdownPresentation?.Families
                .Select(f => f.Id).ToHashSet() ?? [];
            // Only families created in this call that share the relative family's package are
            // reordered.
            var created = families.Where(f => f.Discipline == batch.Discipline &&
                    !existingIds.Contains(f.Id) && f.Id.StartsWith("MANUAL-FAMILY:") &&
                    f.PackageId == relative.PackageId)
                .ToArray();
            foreach (var family in created)
            {
                families.Remove(family);
            }
            // The index is read after the removals, so it points at the relative family's current
            // slot. The new families go just before it, or just after it when AfterFamily is set.
            families.InsertRange(families.IndexOf(relative) + (batch.Placement.AfterFamily ? 1 : 0), created);
        }
        return new RenriRio.Core.Domain.BreakdownPresentationState(families);
    }

    /// <summary>
    /// Commits either snapshot by copying each collection into a new list, so the snapshot arrays
    /// themselves are never edited. Presentation, tree and survey are assigned by reference.
    /// </summary>
    public static void Restore(RenriRio.Core.Domain.ProjectState project, ManualItemTransaction transaction, bool undo)
    {
        // Passing undo as true reverts the project to the state captured before Apply.
        var entry = undo ? transaction.Before : transaction.After;
        project.MechanicalItems = entry.Mechanical.ToList();
        project.ElectricalItems = entry.Electrical.ToList();
        project.ManualBoqAdditions = entry.Additions.ToList();
        project.BreakdownPresentation = entry.Presentation;
        project.BreakdownTree = entry.Tree;
        project.QuantitySurvey = entry.QuantitySurvey;
        project.UnclassifiedItems = entry.Review.ToList();
        project.MepRelevanceReview = entry.RelevanceReview.ToList();
    }
}
