/*
 * Preview rebuilds an analysis from proposed inputs and returns the current rate, the proposed
 * rate, a subtotal of fully evidenced components and per-component statuses, plus a SHA-256
 * fingerprint of everything the comparison rests on. Validate is the later gate: it rejects when
 * the fingerprint the user confirmed no longer matches a fresh preview, and then requires the
 * preview's CanApply. SaveDraft checks the inputs with the same calculator and stores them on the
 * project, keyed by item id, without pricing the item.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Domain;
using RenriRio.Core.PricingIntelligence;

namespace RenriRio.Core.Analysis;

/// <summary>
/// Builds the Tender-ready review-and-apply preview. It reuses the same
/// calculator, profile fingerprint, engineering readiness roll-up and
/// existing cost writer used by the production Apply path, but leaves the
/// original BOQ item unchanged. Only a current fingerprint can approve a
/// proposed replacement of the entire existing analysis.
/// </summary>
public static class AnalysisApproval
{
    public static AnalysisApprovalPreview Preview(
        ProjectState project,
        BoqItem item,
        ProjectAnalysisInstance instance,
        AnalysisTemplateVersion template,
        ProjectAnalysisOverride inputs)
    {
        // Any mismatch in project id or currency, or an instance that does not source this item,
        // throws before any calculation runs.
        if (instance.ProjectId != project.ProjectId || instance.Currency != project.PricingCurrency || !instance.SourceBoqIds.Contains(item.Id))
            throw new InvalidOperationException("Project, currency or source item changed; reopen the analysis.");
        // The item is resolved afresh against the current QS profile, so the family and pricing
        // context reflect project state now, not when the instance was created.
        var originalResolved = new DynamicAnalysisTemplatesEngine(null).Resolve(item, project.QsProfile);
        // The pricing context takes the project's currency, so readiness is assessed in the same
        // currency the guard above enforced.
        var pricing = originalResolved.PricingContext with { Currency = project.PricingCurrency };
        // Only templates whose SourceHash starts with "dynamic:" are tied to a resolved family;
        // for those, a different family id throws rather than carrying inputs across families.
        if (template.SourceHash.StartsWith("dynamic:", StringComparison.Ordinal) &&
            template.TemplateId != originalResolved.Family.Id)
            throw new InvalidOperationException("Family changed; reopen the analysis without transferring unrelated component inputs.");
        var calculation = QsAnalysisCalculator.Calculate(template, inputs);
        // The `with` copy puts the proposed overrides on a new record; the passed instance keeps
        // its own overrides.
        var candidate = instance with { Overrides = inputs };
        var generated = new DynamicGeneratedAnalysis(candidate, originalResolved, template, calculation, Array.Empty<DynamicRateApplication>(), Array.Empty<string>(), "");
        var readiness = EngineeringCompletenessEngine.Assess(item, pricing, generated);

        // A JSON round-trip gives an independent copy, so Apply below writes only to candidateBoq
        // and item.FinalUnitRate still reports the current rate.
        var candidateBoq = JsonSerializer.Deserialize<BoqItem>(JsonSerializer.Serialize(item));
        QsCostApplication.Apply(candidateBoq!, candidate, template, calculation);
        // The hash covers project id, profile fingerprint, the whole item, instance id and
        // revision, template, inputs and readiness fingerprint; a change to any of them yields a
        // different value and Validate then rejects.
        var fingerprint = Hash(new { project.ProjectId, profile = QsProjectAnalysisService.ProfileFingerprint(project), item, instance.Id, instance.Revision, template, inputs, readinessFingerprint = readiness.Fingerprint });
        var inputsStatus = AnalysisInputReview.Assess(template, inputs, calculation, project.PricingCurrency);
        // Excluded rows report both flags true, so their calculated cost counts; a row with a rate
        // but no evidence reports RateKnown false. Example: A priced at 100 and B missing evidence
        // at 50 give a subtotal of 100.
        var known = inputsStatus.Where(c => c.QuantityKnown && c.RateKnown).Select(c => c.ComponentId).ToHashSet(StringComparer.Ordinal);
        var subtotal = calculation.Components.Where(c => known.Contains(c.Component.Id)).Sum(c => c.Cost);
        return new AnalysisApprovalPreview(item.FinalUnitRate, candidateBoq.FinalUnitRate, subtotal, project.PricingCurrency, fingerprint, readiness, inputsStatus);
    }

    /// <summary>
    /// The fingerprint check comes first, so a stale review is reported before completeness.
    /// </summary>
    public static void Validate(AnalysisApprovalPreview actual, string confirmedFingerprint)
    {
        if (actual.Fingerprint != confirmedFingerprint)
            throw new InvalidOperationException("The item, analysis or pricing basis changed after review. Review the exact price comparison again.");
        if (!actual.CanApply)
            throw new InvalidOperationException("Analysis is incomplete or unapproved. Save Draft; resolve the listed engineering and pricing evidence before Apply.");
    }

    /// <summary>
    /// Stores a workbook-backed work in progress without changing the BOQ Rate
    /// or line total. Missing engineering/commercial evidence is allowed; the
    /// final Tender-ready preview and approval remain mandatory.
    /// </summary>
    public static ProjectAnalysisDraft SaveDraft(
        ProjectState project,
        BoqItem item,
        ProjectAnalysisInstance instance,
        AnalysisTemplateVersion template,
        ProjectAnalysisOverride inputs)
    {
        // The item must be the same object held in the project's mechanical or electrical list; an
        // equal copy, such as a deserialized one, fails this reference check.
        if (!project.MechanicalItems.Concat(project.ElectricalItems).Any(i => ReferenceEquals(i, item)) ||
            instance.ProjectId != project.ProjectId ||
            instance.Currency != project.PricingCurrency)
            throw new InvalidOperationException("Selected project or item changed.");
        // Validates bounds/fields without calculating a BOQ Rate.
        _ = QsAnalysisCalculator.Calculate(template, inputs);
        // The draft records the item's source fingerprint, the profile fingerprint and the UTC
        // save time alongside the inputs.
        var draft = new ProjectAnalysisDraft(
            item.Id,
            instance with { Overrides = inputs },
            template,
            FamilyResolution.SourceFingerprint(item),
            QsProjectAnalysisService.ProfileFingerprint(project),
            DateTimeOffset.UtcNow);
        // Removing every draft for this item id before adding leaves exactly one draft for the
        // item.
        project.QsAnalysisDrafts.RemoveAll(d => d.ItemId == item.Id);
        project.QsAnalysisDrafts.Add(draft);
        return draft;
    }

    /// <summary>
    /// Serializes to JSON, hashes the UTF-8 bytes with SHA-256 and returns 64 uppercase hex
    /// characters.
    /// </summary>
    private static string Hash<T>(T value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))));
}
