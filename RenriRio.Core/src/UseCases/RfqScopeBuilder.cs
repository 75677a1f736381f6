/*
 * Turns a project's selected BOQ items for one discipline into a draft RFQ record, creates
 * numbered revisions of an RFQ, and checks RFQs for problems. Build filters the items, rejects
 * selections it cannot use, and has BuildItem make one RFQ line per item, with a per-source
 * quantity breakdown and review issues. NormalizeReviewIssues keeps those issues deduplicated and
 * puts the automatic-routing message first. CreateRevision runs Build again and compares technical
 * identities with the earlier RFQ. Validate and ValidateForExportOrSend list problems, and the two
 * blocking-message methods reduce those lists to at most six bullets plus a count.
 */
using RenriRio.Core.Domain;
using System.Collections.Generic;
using System.Linq;

namespace RenriRio.Core.UseCases;

public sealed class RfqScopeBuilder
{
    /// <summary>
    /// NormalizeReviewIssues replaces every routing-related issue text with this exact message. The
    /// message itself matches IsAutomaticRoutingReview, so normalizing again gives the same result.
    /// </summary>
    public const string AutomaticRoutingReviewMessage = "Automatic RFQ routing requires review; the selected item is retained for manual routing.";

    /// <summary>
    /// When selectedIds is null, items marked SelectedForRfq are used; otherwise only the listed
    /// ids, so an empty collection selects nothing and throws. A workStage filters items and
    /// becomes the RFQ stage. allowUnvalidatedPreview lets MEP-unvalidated items through, marked
    /// for review. identity falls back to state.OutputIdentity.
    /// </summary>
    public RfqRecord Build(ProjectState state, MepDiscipline discipline, string package, string currency, DateTimeOffset? dueDate = null, IReadOnlyCollection<Guid>? selectedIds = null, WorkStage? workStage = null, bool allowUnvalidatedPreview = false, EngineerIdentity? identity = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Any discipline value other than the two allowed ones is rejected before any items are
        // read.
        if (discipline is not MepDiscipline.Mechanical and not MepDiscipline.Electrical) throw new InvalidOperationException("An RFQ must have a valid Mechanical or Electrical discipline.");
        var hiddenIds = SourcePartitionRegistry.HiddenIds(state);
        // An item with no source occurrences passes the last filter. An item with occurrences
        // needs at least one that is export-eligible given the hidden partition ids.
        var selected = (discipline == MepDiscipline.Mechanical ? state.MechanicalItems : state.ElectricalItems)
            .Where(item => selectedIds is null ? item.SelectedForRfq : selectedIds.Contains(item.Id)).Where(item => !workStage.HasValue || item.WorkStage == workStage).Where(item => item.SourceOccurrences.Count == 0 || item.SourceOccurrences.Any(occurrence => SourcePartitionRegistry.ExportEligible(occurrence, hiddenIds))).ToArray();
        if (selected.Length == 0) throw new InvalidOperationException("Select at least one BOQ item before creating an RFQ.");
        // Checks each item's own Discipline, even though the list was taken from the collection
        // for the requested discipline.
        if (selected.Any(item => item.Discipline != discipline)) throw new InvalidOperationException("RFQ discipline conflict detected.");
        // Only items with a non-empty MepEngineVersion are subject to MEP validation. The error
        // joins their distinct blocking reasons, compared ordinally.
        var unreadyValidatedItems = selected.Where(item => item.MepEngineVersion.Length > 0 && !item.MepRfqValidated).ToArray();
        if (unreadyValidatedItems.Length > 0 && !allowUnvalidatedPreview) throw new InvalidOperationException("RFQ creation is blocked by validated MEP Family rules: " + string.Join("; ", unreadyValidatedItems.SelectMany(item => item.MepRfqBlockingReasons).Distinct(StringComparer.Ordinal)) + ".");

        // A blank package falls back to the discipline name, and a blank currency falls back to
        // "EGP"; " usd " becomes "USD". Without a workStage, CommonStage gives the single shared
        // stage or Mixed. Status stays Draft until all review issues are in.
        var rfq = new RfqRecord
        {
            ProjectId = state.ProjectId,
            Project = state.ProjectName,
            Discipline = discipline,
            Package = string.IsNullOrWhiteSpace(package) ? discipline.ToString() : package.Trim(),
            Currency = string.IsNullOrWhiteSpace(currency) ? "EGP" : currency.Trim().ToUpperInvariant(),
            DueDate = dueDate,
            Reference = RfqReferenceGenerator.Next(state, discipline, package),
            Status = RfqStatus.Draft,
            WorkStage = workStage ?? CommonStage(selected),
            CreatedBy = (identity ?? state.OutputIdentity).FullName,
            Company = (identity ?? state.OutputIdentity).CompanyName
        };
        // Every selected item is resolved against the project's QS profile and pricing currency.
        // If any item should not get a supply RFQ, the whole build throws and lists those item
        // numbers, so no partial RFQ is returned.
        var pricingContext = new PricingIntelligence.GlobalMepPricingContextEngine(state.QsProfile, state.PricingCurrency);
        var supplyExcluded = selected.Where(i => !pricingContext.Resolve(i).ShouldRequestSupplyRfq).ToArray();
        if (supplyExcluded.Length>0) throw new InvalidOperationException("Supply RFQ excludes client-supplied / installation-only items. Review selected procurement responsibility: "+string.Join(", ", supplyExcluded.Select(i=>i.ItemNumber)));
        // SourceItemIdentity adds the BOQ item id to the identity, and each call gets a
        // one-element list. The RFQ therefore has exactly one line per selected item, and two
        // items never merge.
        foreach (var item in selected) rfq.Items.Add(BuildItem(SourceItemIdentity(item), [item], discipline, hiddenIds));
        if (unreadyValidatedItems.Length > 0)
        {
            // RFQ lines are matched to blocked items through their BoqItemIds.
            var blockedIds = unreadyValidatedItems.Select(item => item.Id).ToHashSet();
            foreach (var rfqItem in rfq.Items.Where(item => item.BoqItemIds.Any(blockedIds.Contains)))
            {
                rfqItem.ReviewIssues.Add(AutomaticRoutingReviewMessage);
                rfqItem.ReviewIssues = NormalizeReviewIssues(rfqItem.ReviewIssues);
            }
            // The count uses N0 formatting, so 1200 is shown with a thousands separator.
            rfq.AuditTrail.Add(new QuotationAuditEntry { Action = "RFQ_PREVIEW_REQUIRES_MEP_REVIEW", User = rfq.CreatedBy, Details = $"{unreadyValidatedItems.Length:N0} source item(s) retained in a non-sendable preview." });
        }
        // Every line is normalized, not only the blocked ones, so blank and duplicate issues are
        // removed everywhere.
        foreach (var item in rfq.Items) item.ReviewIssues = NormalizeReviewIssues(item.ReviewIssues);
        // Read only after every review issue has been added and normalized, so the status reflects
        // the final issue lists.
        rfq.Status = rfq.RequiresReview ? RfqStatus.ReviewRequired : RfqStatus.Draft;
        rfq.AuditTrail.Add(new QuotationAuditEntry { Action = "RFQ_CREATED", User = rfq.CreatedBy, Details = $"{rfq.Items.Count:N0} consolidated procurement item(s) from {selected.Length:N0} BOQ item(s)." });
        return rfq;
    }

    /// <summary>
    /// Reuses the earlier RFQ's discipline, package, currency and due date. A Mixed stage is passed
    /// as null so no stage filter applies. Preview is forced off, so unvalidated MEP items make the
    /// revision throw.
    /// </summary>
    public RfqRecord CreateRevision(ProjectState state, RfqRecord original, IReadOnlyCollection<Guid>? selectedIds = null, EngineerIdentity? identity = null)
    {
        // Build generates a fresh reference; it is replaced on the next line so every revision
        // shares the earlier reference.
        var revised = Build(state, original.Discipline, original.Package, original.Currency, original.DueDate, selectedIds, original.WorkStage == WorkStage.Mixed ? null : original.WorkStage, false, identity);
        revised.Reference = original.Reference;
        // The revision is the highest revision stored under the same reference (case-insensitive)
        // plus one. With stored revisions 0, 1 and 2 the result is 3. With none stored, it is the
        // earlier RFQ's revision plus one.
        revised.Revision = state.Rfqs.Where(item => item.Reference.Equals(original.Reference, StringComparison.OrdinalIgnoreCase)).Select(item => item.Revision).DefaultIfEmpty(original.Revision).Max() + 1;
        revised.ParentRfqId = original.Id;
        // ToDictionary throws if two lines share an identity under this case-insensitive comparer.
        var previous = original.Items.ToDictionary(item => item.TechnicalIdentity, StringComparer.OrdinalIgnoreCase);
        var current = revised.Items.ToDictionary(item => item.TechnicalIdentity, StringComparer.OrdinalIgnoreCase);
        // Identities include the BOQ item id and the normalized unit, so a changed unit or a
        // replaced item counts as one deletion plus one addition, not as a quantity or description
        // change.
        var added = current.Keys.Count(a => !previous.ContainsKey(a));
        var deleted = previous.Keys.Count(h => !current.ContainsKey(h));
        // Quantity and description changes are counted only for identities present in both RFQs;
        // descriptions are compared case-sensitively.
        var quantityChanged = current.Keys.Count(r => previous.TryGetValue(r, out var old) && old.Quantity != current[r].Quantity);
        var descriptionChanged = current.Keys.Count(s => previous.TryGetValue(s, out var old) && !old.ExportDescription.Equals(current[s].ExportDescription, StringComparison.Ordinal));
        // The 00 format pads revisions to two digits, as in "Revision 03".
        revised.AuditTrail.Add(new QuotationAuditEntry { Action = "RFQ_REVISION_CREATED", User = revised.CreatedBy, Details = $"Revision {revised.Revision:00}; historical revision {original.Revision:00} retained; added={added}; deleted={deleted}; quantity changes={quantityChanged}; description changes={descriptionChanged}." });
        return revised;
    }

    /// <summary>
    /// Checks the stored Quantity and ExportDescription and includes every review issue, so any
    /// open review issue makes the list non-empty. The breakdown must sum exactly to Quantity.
    /// </summary>
    public static IReadOnlyList<string> Validate(RfqRecord rfq)
    {
        var issues = new List<string>();
        if (string.IsNullOrWhiteSpace(rfq.Reference)) issues.Add("RFQ reference is missing.");
        if (string.IsNullOrWhiteSpace(rfq.Project)) issues.Add("Project is missing.");
        if (rfq.Items.Count == 0) issues.Add("RFQ has no items.");
        foreach (var item in rfq.Items)
        {
            if (item.BoqItemIds.Count == 0) issues.Add($"Item {item.ItemNumber}: source identity is unresolved.");
            if (string.IsNullOrWhiteSpace(item.ExportDescription)) issues.Add($"Item {item.ItemNumber}: description is missing.");
            if (string.IsNullOrWhiteSpace(item.Unit)) issues.Add($"Item {item.ItemNumber}: unit is missing.");
            if (item.Quantity <= 0) issues.Add($"Item {item.ItemNumber}: quantity must be greater than zero.");
            if (item.Discipline != rfq.Discipline) issues.Add($"Item {item.ItemNumber}: discipline conflict.");
            issues.AddRange(item.ReviewIssues.Select(issue => $"Item {item.ItemNumber}: {issue}"));
            var lineQuantity = item.QuantityBreakdown.Sum(line => line.Quantity);
            if (lineQuantity != item.Quantity) issues.Add($"Item {item.ItemNumber}: quantity breakdown {lineQuantity} does not reconcile to RFQ quantity {item.Quantity}.");
        }
        return issues.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Uses the effective description and quantity, leaves out review issues, and checks the
    /// breakdown sum only when no quantity override is set.
    /// </summary>
    public static IReadOnlyList<string> ValidateForExportOrSend(RfqRecord rfq)
    {
        var issues = new List<string>();
        if (string.IsNullOrWhiteSpace(rfq.Reference)) issues.Add("RFQ reference is missing.");
        if (string.IsNullOrWhiteSpace(rfq.Project)) issues.Add("Project is missing.");
        if (rfq.Items.Count == 0) issues.Add("RFQ has no items.");
        foreach (var item in rfq.Items)
        {
            if (item.BoqItemIds.Count == 0) issues.Add($"Item {item.ItemNumber}: source identity is unresolved.");
            if (string.IsNullOrWhiteSpace(item.EffectiveRfqDescription)) issues.Add($"Item {item.ItemNumber}: description is missing.");
            if (string.IsNullOrWhiteSpace(item.Unit)) issues.Add($"Item {item.ItemNumber}: unit is missing.");
            if (item.EffectiveRfqQuantity <= 0) issues.Add($"Item {item.ItemNumber}: quantity must be greater than zero.");
            if (item.Discipline != rfq.Discipline) issues.Add($"Item {item.ItemNumber}: discipline conflict.");
            var lineQuantity = item.QuantityBreakdown.Sum(line => line.Quantity);
            if (item.RfqQuantityOverride is null && lineQuantity != item.Quantity) issues.Add($"Item {item.ItemNumber}: quantity breakdown {lineQuantity} does not reconcile to RFQ quantity {item.Quantity}.");
        }
        return issues.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Drops blank issues, trims the rest and removes case-insensitive duplicates, keeping
    /// first-seen order. ["Family requires review", " Unit is missing. "] becomes
    /// [AutomaticRoutingReviewMessage, "Unit is missing."].
    /// </summary>
    public static List<string> NormalizeReviewIssues(IEnumerable<string> issues)
    {
        var normalized = issues.Where(issue => !string.IsNullOrWhiteSpace(issue)).Select(issue => issue.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (!normalized.Any(IsAutomaticRoutingReview)) return normalized;
        normalized.RemoveAll(IsAutomaticRoutingReview);
        normalized.Insert(0, AutomaticRoutingReviewMessage);
        return normalized;
    }

    /// <summary>
    /// Shows the first six distinct issues across all records. Nine issues give six bullets plus "•
    /// 3 additional issue(s).". With no issues a generic review-required message is returned.
    /// </summary>
    public static string ExportOrSendBlockingMessage(IEnumerable<RfqRecord> records)
    {
        var issues = records.SelectMany(ValidateForExportOrSend).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (issues.Length == 0) return "Review required: RFQ validation is incomplete.";
        var shown = issues.Take(6).Select(issue => "• " + issue).ToList();
        if (issues.Length > shown.Count) shown.Add($"• {issues.Length - shown.Count} additional issue(s).");
        return "Review required:" + Environment.NewLine + string.Join(Environment.NewLine, shown);
    }

    /// <summary>
    /// Same layout as the export message, but built from Validate, so review issues are included.
    /// </summary>
    public static string ReviewBlockingMessage(IEnumerable<RfqRecord> records)
    {
        var issues = records.SelectMany(Validate).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (issues.Length == 0) return "Review required: RFQ validation is incomplete.";
        var shown = issues.Take(6).Select(issue => "• " + issue).ToList();
        if (issues.Length > shown.Count) shown.Add($"• {issues.Length - shown.Count} additional issue(s).");
        return "Review required:" + Environment.NewLine + string.Join(Environment.NewLine, shown);
    }

    /// <summary>
    /// Matching is by case-insensitive substring, except for the last phrase, which must equal the
    /// whole issue.
    /// </summary>
    private static bool IsAutomaticRoutingReview(string issue) =>
        issue.Contains("automatic RFQ routing", StringComparison.OrdinalIgnoreCase)
        || issue.Contains("MEP validation requires engineer confirmation", StringComparison.OrdinalIgnoreCase)
        || issue.Contains("validated MEP identity", StringComparison.OrdinalIgnoreCase)
        || issue.Contains("RFQ canonical family requires engineer review", StringComparison.OrdinalIgnoreCase)
        || issue.Contains("procurement family requires engineer review", StringComparison.OrdinalIgnoreCase)
        || issue.Equals("Family requires review", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The first item supplies every descriptive field. Quantity is the sum of each item's export
    /// quantity for the hidden partition ids.
    /// </summary>
    private static RfqItemRecord BuildItem(string identity, IReadOnlyList<BoqItem> items, MepDiscipline discipline, IReadOnlySet<string> hiddenIds)
    {
        var source = items[0];
        var rfq = new RfqItemRecord
        {
            BoqItemIds = items.Select(item => item.Id).Distinct().ToList(),
            Discipline = discipline,
            WorkStage = CommonStage(items),
            TechnicalIdentity = identity,
            ItemNumber = string.Join(", ", items.Select(item => item.ItemNumber).Where(value => value.Length > 0).Distinct()),
            OriginalDescription = source.Description,
            SizeOrCapacity = source.SizeOrCapacity,
            PressureOrRating = source.PressureOrRating,
            Material = source.Material,
            Specification = string.IsNullOrWhiteSpace(source.Specification) ? Attribute(source, "Specification", "Spec") : source.Specification,
            System = source.System,
            Unit = source.Unit,
            Quantity = items.Sum(item => SourcePartitionRegistry.ExportQuantity(item, hiddenIds)),
            TechnicalNotes = source.Notes,
            CommercialStatus = source.Engineering?.CommercialStatus ?? CommercialStatus.BaseScope
        };
        rfq.ExportDescription = BuildDescription(source);
        foreach (var item in items)
        {
            // Units are compared with the first item's unit; only lists with more than one item
            // can conflict.
            if (!item.Unit.Equals(source.Unit, StringComparison.OrdinalIgnoreCase)) rfq.ReviewIssues.Add("Unit conflict requires review.");
            // Only occurrences that are both MEP-counted and export-eligible become breakdown
            // lines. A blank sheet is replaced by the source file name without its extension.
            var eligibleOccurrences = item.SourceOccurrences.Where(source => source.MepQuantityCounted && SourcePartitionRegistry.ExportEligible(source, hiddenIds)).ToArray();
            foreach (var occurrence in eligibleOccurrences)
                rfq.QuantityBreakdown.Add(new RfqQuantityBreakdownLine
                {
                    BoqItemId = item.Id,
                    SourceFile = occurrence.SourceFile,
                    SourceRelativePath = occurrence.SourceRelativePath,
                    SourceSheet = occurrence.SourceSheet,
                    SourceRow = occurrence.SourceRow,
                    Location = string.IsNullOrWhiteSpace(occurrence.SourceSheet) ? Path.GetFileNameWithoutExtension(occurrence.SourceFile) : occurrence.SourceSheet,
                    BoqItemNumber = string.IsNullOrWhiteSpace(occurrence.ItemNumber) ? item.ItemNumber : occurrence.ItemNumber,
                    Unit = string.IsNullOrWhiteSpace(occurrence.OriginalUnit) ? item.Unit : occurrence.OriginalUnit,
                    Quantity = occurrence.Quantity,
                    Remarks = occurrence.SourceRelativePath
                });
            // With no counted eligible occurrence, one fallback line carries the item's own
            // Quantity, and its source fields come from the first eligible occurrence or from the
            // item. The reconciliation check below flags any gap between that quantity and the
            // summed export quantity.
            if (eligibleOccurrences.Length == 0)
            {
                var occurrence = item.SourceOccurrences.FirstOrDefault(occurrence => SourcePartitionRegistry.ExportEligible(occurrence, hiddenIds));
                rfq.QuantityBreakdown.Add(new RfqQuantityBreakdownLine
                {
                    BoqItemId = item.Id,
                    SourceFile = occurrence?.SourceFile ?? item.SourceFile,
                    SourceRelativePath = occurrence?.SourceRelativePath ?? item.SourceRelativePath,
                    SourceSheet = occurrence?.SourceSheet ?? item.SourceSheet,
                    SourceRow = occurrence?.SourceRow ?? item.SourceRow,
                    Location = occurrence?.Location ?? item.Location,
                    BoqItemNumber = string.IsNullOrWhiteSpace(occurrence?.ItemNumber) ? item.ItemNumber : occurrence.ItemNumber,
                    Unit = string.IsNullOrWhiteSpace(occurrence?.OriginalUnit) ? item.Unit : occurrence.OriginalUnit,
                    Quantity = item.Quantity,
                    Remarks = occurrence?.SourceRelativePath ?? item.SourceRelativePath
                });
            }
        }
        if (string.IsNullOrWhiteSpace(rfq.OriginalDescription)) rfq.ReviewIssues.Add("Description is missing.");
        if (string.IsNullOrWhiteSpace(rfq.Unit)) rfq.ReviewIssues.Add("Unit is missing.");
        if (rfq.Quantity <= 0) rfq.ReviewIssues.Add("Quantity is missing or zero.");
        var text = source.Description.ToLowerInvariant();
        // Flags descriptions containing a size-critical term when no size is set and no dimension
        // is found. "Gate valve" is flagged, "Gate valve 50mm" is not.
        if (SizeCriticalTerms.Any(text.Contains) && string.IsNullOrWhiteSpace(rfq.SizeOrCapacity) && !ContainsTechnicalDimension(source.Description)) rfq.ReviewIssues.Add("SIZE / SPECIFICATION REQUIRES REVIEW");
        if (rfq.QuantityBreakdown.Sum(line => line.Quantity) != rfq.Quantity) rfq.ReviewIssues.Add("Quantity breakdown does not reconcile with the BOQ quantity.");
        return rfq;
    }

    /// <summary>
    /// The description comes first. Each labeled attribute is added only if it is non-blank and its
    /// value is not already inside the description; for "Copper pipe", Material "Copper" is
    /// skipped. Lines are also deduplicated case-insensitively.
    /// </summary>
    private static string BuildDescription(BoqItem item)
    {
        var lines = new List<string>();
        Add(lines, item.Description);
        AddLabeled(lines, "Size", item.SizeOrCapacity, item.Description);
        AddLabeled(lines, "Material", item.Material, item.Description);
        AddLabeled(lines, "Rating", item.PressureOrRating, item.Description);
        AddLabeled(lines, "Specification", Attribute(item, "Specification", "Spec"), item.Description);
        AddLabeled(lines, "Voltage", Attribute(item, "Voltage"), item.Description);
        AddLabeled(lines, "Power", Attribute(item, "Power"), item.Description);
        AddLabeled(lines, "Capacity", Attribute(item, "Capacity"), item.Description);
        AddLabeled(lines, "Technical notes", item.TechnicalQualifiers, item.Description);
        if (!string.IsNullOrWhiteSpace(item.GeneralDescription) && !item.GeneralDescription.Equals(item.Description, StringComparison.OrdinalIgnoreCase)) Add(lines, item.GeneralDescription);
        if (!item.IsBaseTenderScope) Add(lines, $"Commercial status: {item.Engineering?.CommercialStatus} — outside base tender");
        // Uses the same scope filter as TechnicalIdentity, so the description and the identity
        // reflect the same add-ons.
        foreach (var scope in item.ScopeAddOns?.Items ?? [])
            if (scope.Accepted || scope.Status is ScopeAddOnStatus.AlternateDeclined or ScopeAddOnStatus.RequestedDeductNotFullyCounted or ScopeAddOnStatus.TemporaryDeferred)
                Add(lines, $"Scope: {scope.DisplayName} — {scope.Status}; {scope.Decision?.SourceNote}");
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// The scope part holds the stage, commercial scope and status, and the qualifying add-ons
    /// ordered by key. With a fingerprint, the identity is discipline, fingerprint, unit and scope.
    /// Otherwise it is built from normalized attributes, with the family taken from CanonicalKey,
    /// then NormalizedDescription, then Description.
    /// </summary>
    private static string TechnicalIdentity(BoqItem item)
    {
        var scopeIdentity = $"{item.WorkStage}|{item.Engineering?.CommercialScope}|{item.Engineering?.CommercialStatus}|" + string.Join(";", (item.ScopeAddOns?.Items ?? [])
            .Where(scope => scope.Accepted || scope.Status is ScopeAddOnStatus.AlternateDeclined or ScopeAddOnStatus.RequestedDeductNotFullyCounted or ScopeAddOnStatus.TemporaryDeferred)
            .OrderBy(scope => scope.ScopeKey)
            .Select(scope => $"{scope.ScopeKey}:{scope.Status}:{scope.Accepted}:{scope.FinalQuantity}:{scope.FinalUnit}"));
        if (!string.IsNullOrWhiteSpace(item.TechnicalFingerprint))
            return $"{item.Discipline}|{item.TechnicalFingerprint}|{Normalize(item.Unit)}|{scopeIdentity}";

        var family = string.IsNullOrWhiteSpace(item.CanonicalKey) ? (string.IsNullOrWhiteSpace(item.NormalizedDescription) ? item.Description : item.NormalizedDescription) : item.CanonicalKey;
        return string.Join('|', item.Discipline, item.WorkStage, Normalize(family), Normalize(item.SizeOrCapacity), Normalize(item.PressureOrRating), Normalize(item.Material), Normalize(item.TechnicalQualifiers), Normalize(item.Unit), Normalize(item.System), scopeIdentity);
    }
    private static string SourceItemIdentity(BoqItem item) => $"{TechnicalIdentity(item)}|SOURCE:{item.Id:N}";
    /// <summary>
    /// Take(2) is enough to tell one stage from several. An empty sequence also yields Mixed.
    /// </summary>
    private static WorkStage CommonStage(IEnumerable<BoqItem> items) { var stages = items.Select(item => item.WorkStage).Distinct().Take(2).ToArray(); return stages.Length != 1 ? WorkStage.Mixed : stages[0]; }
    /// <summary>
    /// Splitting on an empty separator array splits on whitespace, so "  Copper   Pipe " becomes
    /// "copper pipe" and null becomes "".
    /// </summary>
    private static string Normalize(string? value) => string.Join(' ', (value ?? string.Empty).Trim().ToLowerInvariant().Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries));
    /// <summary>
    /// The first name with a non-blank value wins and is returned trimmed; otherwise the result is
    /// empty.
    /// </summary>
    private static string Attribute(BoqItem item, params string[] names) { foreach (var name in names) if (item.KnowledgeAttributes.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value)) return value.Trim(); return string.Empty; }
    /// <summary>
    /// Trims each line and skips blanks and case-insensitive repeats.
    /// </summary>
    private static void Add(List<string> lines, string value) { if (!string.IsNullOrWhiteSpace(value) && !lines.Contains(value.Trim(), StringComparer.OrdinalIgnoreCase)) lines.Add(value.Trim()); }
    private static void AddLabeled(List<string> lines, string label, string value, string description) { if (!string.IsNullOrWhiteSpace(value) && !description.Contains(value, StringComparison.OrdinalIgnoreCase)) Add(lines, label + ": " + value.Trim()); }
    private static readonly string[] SizeCriticalTerms = ["pipe", "cable", "duct", "valve", "panel", "unit", "pump", "fan", "grille", "diffuser", "heater", "fixture"];
    /// <summary>
    /// Needs at least one digit plus "mm", "DN", "×" or "x"; the "mm" and "DN" checks ignore case.
    /// </summary>
    private static bool ContainsTechnicalDimension(string value) => value.Any(char.IsDigit) && (value.Contains("mm", StringComparison.OrdinalIgnoreCase) || value.Contains("DN", StringComparison.OrdinalIgnoreCase) || value.Contains('×') || value.Contains('x'));
}
