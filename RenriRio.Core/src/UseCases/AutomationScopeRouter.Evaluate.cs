/*
 * Decides, item by item, whether extracted BOQ items stay in automation or move to review rows,
 * and carries out that move. RouteToReview walks a snapshot of the caller's item list. It first
 * splits off source occurrences that fall outside the selected package scope or match an engineer
 * exclusion key. It then passes the remaining item to Evaluate, which checks, in a fixed order, an
 * existing understanding review reason, the work-stage selection, and the MEP system that
 * ResolveSystem derives against the included systems. Rejected items are removed from the caller's
 * list and expanded by ToReviewRows into review rows that are added to the caller's review
 * collection.
 */
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

public static class AutomationScopeRouter
{
    /// <summary>
    /// Returns a disposition, a detected system and a reason, and the first matching rule wins. An
    /// item with an understanding review reason therefore goes to review even when its stage and
    /// system are selected.
    /// </summary>
    public static AutomationScopeDecision Evaluate(BoqItem item, TenderAutomationConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(configuration);
        if (item.UnderstandingReviewReason.Length > 0)
        {
            return new(AutomationScopeDisposition.NeedsReview, ResolveSystem(item), item.UnderstandingReviewReason);
        }

        // When the engineer has reduced the selected work stages, items with an uncertain
        // or unselected stage are routed to review.
        if (!AutomationWorkStageCatalog.All.All(configuration.SelectedWorkStages.Contains))
        {
            // Stages are checked only when at least one catalog stage is deselected. With every
            // stage selected, Unclassified and Mixed items go straight on to the system checks.
            if (item.WorkStage is WorkStage.Unclassified or WorkStage.Mixed)
            {
                return new(AutomationScopeDisposition.NeedsReview, ResolveSystem(item), "WORK_STAGE_REVIEW: the item stage is uncertain under the selected work stages.");
            }

            if (!configuration.SelectedWorkStages.Contains(item.WorkStage))
            {
                return new(AutomationScopeDisposition.NeedsReview, ResolveSystem(item), $"WORK_STAGE_EXCLUDED: {item.WorkStage} is not selected; original quantity retained without contribution.");
            }
        }

        // When every catalog system is included, the item is accepted without a mapped system, so
        // ResolveSystem may return an empty string here and the result is still Included.
        if (MepAutomationSystemCatalog.All.All(system => configuration.IncludedSystems.Contains(system, StringComparer.OrdinalIgnoreCase)))
        {
            return new(AutomationScopeDisposition.Included, ResolveSystem(item), "The item is included by the active project scope.");
        }

        var detail = ResolveSystem(item);
        // An empty result means no mapping came from the subdiscipline, the family or the System
        // code. Such an item cannot be matched against a partial selection.
        if (detail.Length == 0)
        {
            return new(AutomationScopeDisposition.NeedsReview, string.Empty,
                "Automation scope review: the existing classification is MEP, but its system could not be mapped safely to the engineer-selected scope.");
        }

        if (configuration.IncludedSystems.Contains(detail, StringComparer.OrdinalIgnoreCase))
        {
            return new(AutomationScopeDisposition.Included, detail, "Included by the selected " + detail + " scope.");
        }

        return new(AutomationScopeDisposition.NeedsReview, detail,
            $"Automation scope review: detected {detail}, which is not selected in the active {ScopeName(configuration.ProjectScope)} setup.");
    }

    /// <summary>
    /// Moves source rows outside the active package scope or explicitly excluded by the engineer,
    /// and items not included by the selected scope, from the extracted items into review rows.
    /// </summary>
    public static AutomationScopeRoutingReport RouteToReview(
        IList<BoqItem> extractedItems,
        ICollection<UnclassifiedSourceItem> reviewItems,
        TenderAutomationConfiguration configuration,
        Guid importSessionId,
        IReadOnlyCollection<string>? engineerExcludedSources = null)
    {
        ArgumentNullException.ThrowIfNull(extractedItems);
        ArgumentNullException.ThrowIfNull(reviewItems);
        ArgumentNullException.ThrowIfNull(configuration);
        int itemCount = 0;
        int reviewCount = 0;
        // Counts review rows per detected system, only for items that Evaluate rejects; rows
        // produced by source exclusions are not tallied. Keys compare ignoring case.
        var systemCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Enumerate a stable snapshot rather than the live caller-owned collection.
        foreach (var original in extractedItems.ToArray())
        {
            var source = original;
            // Selects occurrences whose sheet and section place them in the other package mode, or
            // whose file, sheet and row key is in the engineer exclusion set. A null set excludes
            // nothing.
            var candidateOccurrences = source.SourceOccurrences.Where(source =>
                OutsidePackageScope(source, configuration.ProjectScope)
                || engineerExcludedSources?.Contains(ProjectEligibilityReevaluation.SourceKey(source.SourceFile, source.SourceSheet, source.SourceRow)) == true).ToArray();
            if (candidateOccurrences.Length > 0)
            {
                // The split is allowed only when the item's quantity equals the sum of its counted
                // occurrences, because an edited total cannot be apportioned; otherwise the whole
                // call throws. Example: counted occurrences of 4 and 6 require a Quantity of 10.
                if (source.Quantity != source.SourceOccurrences.Where(source => source.MepQuantityCounted).Sum(source => source.Quantity))
                {
                    throw new InvalidOperationException("Scope re-evaluation requires review of an engineer-edited quantity; no quantity was guessed.");
                }

                // Review rows are built from a clone that holds only the excluded occurrences, so
                // each excluded occurrence becomes one row.
                var confidentReview = CanonicalItemConsolidator.CloneWithOccurrences(source, candidateOccurrences);
                var confidentRows = ToReviewRows(confidentReview,
                    "SOURCE_EXCLUDED: alternative project scope or preserved explicit engineer exclusion; no quantity contribution.",
                    importSessionId);
                foreach (var row in confidentRows)
                {
                    reviewItems.Add(row);
                }
                reviewCount += confidentRows.Count;
                itemCount++;
                // The original is removed from the caller's list. If occurrences remain, a rebuilt
                // clone is appended to the end of the list, and the snapshot loop does not revisit
                // it.
                extractedItems.Remove(original);

                var remaining = source.SourceOccurrences.Except(candidateOccurrences).ToArray();
                if (remaining.Length == 0)
                {
                    continue;
                }

                source = CanonicalItemConsolidator.CloneWithOccurrences(source, remaining);
                // Example: occurrences of 4 (counted), 6 (excluded) and 2 (not counted) leave a
                // Quantity of 4.
                source.Quantity = remaining.Where(source => source.MepQuantityCounted).Sum(source => source.Quantity);
                extractedItems.Add(source);
            }

            // The reduced clone goes through the same evaluation, so one original item can add to
            // itemCount twice: once for its excluded occurrences and once if the remainder is also
            // rejected.
            var decision = Evaluate(source, configuration);
            if (decision.Disposition == AutomationScopeDisposition.Included)
            {
                continue;
            }

            var rows = ToReviewRows(source, decision.Reason, importSessionId);
            foreach (var row in rows)
            {
                reviewItems.Add(row);
            }
            extractedItems.Remove(source);
            itemCount++;
            reviewCount += rows.Count;
            // Items whose system could not be resolved are tallied under a fixed label instead of
            // an empty key.
            var key = decision.DetectedSystem.Length == 0 ? "Unclassified System" : decision.DetectedSystem;
            systemCounts[key] = systemCounts.GetValueOrDefault(key) + rows.Count;
        }

        return new(itemCount, reviewCount, systemCounts);
    }

    private static bool OutsidePackageScope(SourceOccurrence source, PackageMode selected)
    {
        string context = TextNormalizer.Normalize(source.SourceSheet + " " + source.SourceSection);
        bool core = ContainsAny(context, "core and shell", "core shell", "core & shell", "عظم وواجهات");
        bool finished = ContainsAny(context, "fully finished", "fully finish", "تشطيب كامل");
        // A context that names both packages is excluded whatever mode is selected. For modes
        // other than the two named ones, this is the only case that excludes an occurrence.
        if (core && finished)
        {
            return true;
        }
        // Example: with CoreAndShell selected, a sheet marked fully finished is excluded, while a
        // sheet with neither phrase is kept.
        return (selected == PackageMode.CoreAndShell && finished)
            || (selected == PackageMode.FullyFinished && core);
    }

    public static string ResolveSystem(BoqItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        var subdiscipline = item.ClassificationSubdiscipline.Trim();
        var family = item.ClassificationFamily.Trim();
        var context = TextNormalizer.Normalize(string.Join(' ', [item.Section, item.Group, item.GeneralDescription, item.Description, subdiscipline, family]));
        // Tenant fit-out takes precedence over every subdiscipline, so an HVAC item under a tenant
        // fit-out section resolves to Tenant Fit-Out.
        if (IsTenantFitOutContext(item, context))
        {
            return "Tenant Fit-Out";
        }

        // Subdiscipline names are matched exactly, ignoring case, in this order. Medical Gas folds
        // into Plumbing, and Infrastructure splits by its family text.
        if (subdiscipline.Equals("HVAC", StringComparison.OrdinalIgnoreCase)) return "HVAC";
        if (subdiscipline.Equals("Fire Fighting", StringComparison.OrdinalIgnoreCase)) return "Fire Fighting";
        if (subdiscipline.Equals("Plumbing", StringComparison.OrdinalIgnoreCase))
            return IsDrainage(item, family, context) ? "Drainage" : "Plumbing";
        if (subdiscipline.Equals("Medical Gas", StringComparison.OrdinalIgnoreCase)) return "Plumbing";
        if (subdiscipline.Equals("Power", StringComparison.OrdinalIgnoreCase)) return "Electrical Power";
        if (subdiscipline.Equals("Lighting", StringComparison.OrdinalIgnoreCase)) return "Lighting";
        if (subdiscipline.Equals("ELV", StringComparison.OrdinalIgnoreCase)) return "ELV";
        if (subdiscipline.Equals("Infrastructure", StringComparison.OrdinalIgnoreCase))
            return family.Contains("Lighting", StringComparison.OrdinalIgnoreCase) ? "Lighting" : "Electrical Power";

        // Testing is matched as a substring of either field, and only after every exact
        // subdiscipline name has failed.
        if (subdiscipline.Contains("Testing", StringComparison.OrdinalIgnoreCase)
            || family.Contains("Testing", StringComparison.OrdinalIgnoreCase))
            return "Testing & Commissioning";

        // The fallback uses the item's System code, with Plumbing and Electrical refined by the
        // context text. Any unlisted code yields an empty string, which Evaluate treats as
        // unmapped.
        return item.System.Trim().ToUpperInvariant() switch
        {
            "HVAC" => "HVAC",
            "FIRE_FIGHTING" => "Fire Fighting",
            "PLUMBING" => IsDrainage(item, family, context) ? "Drainage" : "Plumbing",
            "LOW_CURRENT" => "ELV",
            "ELECTRICAL" => ContainsAny(context, "lighting", "luminaire", "light fixture", "انارة", "اضاءة") ? "Lighting" : "Electrical Power",
            _ => string.Empty
        };
    }

    private static IReadOnlyList<UnclassifiedSourceItem> ToReviewRows(BoqItem item, string reason, Guid importSessionId)
    {
        // An item without occurrences gives a single row from its own fields. An empty import
        // batch id is replaced by the current session id.
        if (item.SourceOccurrences.Count == 0)
        {
            return [new(
                item.SourceFile,
                item.SourceRelativePath,
                item.SourceSheet,
                item.SourceRow,
                item.ItemNumber,
                item.Description,
                item.Unit,
                item.Quantity,
                reason,
                   item.ImportBatchId == Guid.Empty ? importSessionId : item.ImportBatchId,
                   item.Discipline,
                   item.ClassificationConfidence,
                   item.NormalizedDescription,
                   item.Section,
                item.ClassifierVersion,
                importSessionId,
                item.OriginalUnitRate,
                item.OriginalAmount,
                   item.WorkStage)];
        }

        // Builds one row per occurrence, using the occurrence's own quantity whether or not it was
        // counted. An empty description, unit or section falls back to the item's value. The
        // occurrence's discipline is kept only for Power or PowerOverEthernet, and an Unclassified
        // occurrence stage takes the item's stage.
        return item.SourceOccurrences.Select(source => new UnclassifiedSourceItem(
            source.SourceFile,
            source.SourceRelativePath,
            source.SourceSheet,
            source.SourceRow,
            source.ItemNumber,
            source.OriginalDescription.Length > 0 ? source.OriginalDescription : item.Description,
            source.OriginalUnit.Length > 0 ? source.OriginalUnit : item.Unit,
            source.Quantity,
            reason,
               source.ImportBatchId == Guid.Empty ? importSessionId : source.ImportBatchId,
               source.SourceDiscipline is MepDiscipline.Power or MepDiscipline.PowerOverEthernet
                   ? source.SourceDiscipline
                   : item.Discipline,
               item.ClassificationConfidence,
               item.NormalizedDescription,
               source.SourceSection.Length > 0 ? source.SourceSection : item.Section,
               item.ClassifierVersion,
               importSessionId,
               source.OriginalUnitRate,
               source.OriginalAmount,
               source.SourceWorkStage == WorkStage.Unclassified ? item.WorkStage : source.SourceWorkStage))
            .ToArray();
    }

    /// <summary>
    /// A Plumbing item whose family or context mentions storm water resolves to Drainage even when
    /// its application code is blank.
    /// </summary>
    private static bool IsDrainage(BoqItem item, string family, string context) =>
        item.Application.Equals("DRAINAGE", StringComparison.OrdinalIgnoreCase)
        || ContainsAny(family, "drainage", "storm water")
        || ContainsAny(context, "drainage", "storm water", "rainwater", "soil pipe", "waste pipe", "صرف", "امطار");

    private static bool IsTenantFitOutContext(BoqItem item, string context)
    {
        // Both conditions must hold: the section, group or classification fields carry a fit-out
        // heading, and the wider context, which also includes the descriptions, mentions tenant or
        // fit out.
        var source = TextNormalizer.Normalize($"{item.Section} {item.Group} {item.ClassificationSubdiscipline} {item.ClassificationFamily}");
        return (ContainsAny(source, "tenant fit out", "tenant fitout", "fit out works", "تشطيبات المستاجر", "تجهيزات المستاجر")
                && ContainsAny(context, "tenant", "fit out", "fitout", "المستاجر"));
    }

    /// <summary>
    /// Each term is tested with TextNormalizer.ContainsPhrase, stopping at the first hit.
    /// </summary>
    private static bool ContainsAny(string value, params string[] terms) => terms.Any(term => TextNormalizer.ContainsPhrase(value, term));

    /// <summary>
    /// Used only in review reason text; any mode other than the two named ones reads as Custom
    /// Scope.
    /// </summary>
    private static string ScopeName(PackageMode scope) => scope switch
    {
        PackageMode.FullyFinished => "Fully Finished",
        PackageMode.CoreAndShell => "Core & Shell",
        _ => "Custom Scope"
    };
}
