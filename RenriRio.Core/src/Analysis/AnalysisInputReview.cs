/*
 * Assess turns each calculated component into a status by checking, in order, recommendation
 * selection, electrical then mechanical scope evidence, inclusion, and finally quantity, rate and
 * source evidence. It then appends evidence-required rows for electrical length issues, template
 * mechanical missing inputs, and installation entries left uncovered in a build-up scoped to
 * something other than supply and install. AnalysisApproval uses the list for its known subtotal,
 * and the preview uses it for CanApply.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenriRio.Core.Analysis;

public sealed record AnalysisInputStatus(
    string ComponentId,
    AnalysisInputState State,
    bool QuantityKnown,
    bool RateKnown,
    string Detail);

public static class AnalysisInputReview
{
    public static IReadOnlyList<AnalysisInputStatus> Assess(
        AnalysisTemplateVersion template,
        ProjectAnalysisOverride inputs,
        AnalysisCalculation calculation,
        string currency)
    {
        var dependencies = new AnalysisQuantityDependencies(template);
        var rows = calculation.Components.Select(row =>
        {
            string id = row.Component.Id;
            // An unselected recommendation is checked before scope evidence, so it is excluded
            // without asking for evidence and reports both flags true.
            if (row.Component.IsRecommendation && !inputs.IncludedRecommendations.Contains(id))
                return new AnalysisInputStatus(id, AnalysisInputState.Excluded, true, true, "Optional recommendation not selected in this analysis");
            // Evidence is required when responsibility is not documented and either the component
            // needs a scope decision or an undocumented entry exists; with no entry and no scope
            // decision the row falls through.
            if (row.Component.Electrical &&
                inputs.ElectricalResponsibilities.GetValueOrDefault(id) is not { IsDocumented: true } &&
                (row.Component.RequiresScopeDecision || inputs.ElectricalResponsibilities.GetValueOrDefault(id) is { IsDocumented: false }))
            {
                return new AnalysisInputStatus(
                    id,
                    AnalysisInputState.EvidenceRequired,
                    false,
                    false,
                    "Confirm Electrical activity inclusion / separate BOQ / package / by-others responsibility with contract evidence.");
            }
            // Electrical is tested first, so a component flagged both electrical and mechanical
            // gets the electrical message.
            if (row.Component.Mechanical &&
                inputs.MechanicalResponsibilities.GetValueOrDefault(id) is not { IsDocumented: true } &&
                (row.Component.RequiresScopeDecision || inputs.MechanicalResponsibilities.GetValueOrDefault(id) is { IsDocumented: false }))
            {
                return new AnalysisInputStatus(
                    id,
                    AnalysisInputState.EvidenceRequired,
                    false,
                    false,
                    "Confirm inclusion, separate BOQ / package, supplier scope or exclusion with a contract reference.");
            }
            // Inclusion is checked after scope, so a not-included component with an open scope
            // decision still demands evidence.
            if (!row.Included)
                return new AnalysisInputStatus(id, AnalysisInputState.Excluded, true, true, "Not included in this analysis");
            // A zero-cost reason counts only when it is present and not blank.
            bool zeroCost = inputs.ZeroCostReasons.TryGetValue(id, out var reason) && !string.IsNullOrWhiteSpace(reason);
            string expression = dependencies.Expression(row.Component);
            // The quantity is known if it is non-negative with a unit and either overridden per
            // item or, when no per-BOQ override is required, derived from known dependencies with
            // a non-empty expression or a fixed quantity. Example: a fixed component with no
            // expression, FixedQuantity 0 and no template constant stays unknown until overridden.
            bool quantityKnown = row.Quantity >= 0 &&
                              row.Component.Unit.Length > 0 &&
                              (inputs.Quantities.ContainsKey(id) ||
                               !row.Component.RequiresPerBoqQuantityOverride &&
                               dependencies.Known(expression, inputs) &&
                               (expression.Length > 0 ||
                                row.Component.QuantityKind == AnalysisQuantityKind.Fixed &&
                                (template.Constants.ContainsKey(row.Component.QuantityCell) ||
                                 row.Component.FixedQuantity > 0)));
            // A rate entry must exist; a zero unit rate passes only with a zero-cost reason.
            bool rateKnown = inputs.Rates.ContainsKey(id) && (row.UnitRate > 0 || zeroCost);
            inputs.RateEvidence.TryGetValue(id, out var sourceEvidence);
            // Evidence needs non-blank source and engineer, a set timestamp, currency and unit
            // matching exactly, and ExcludesVat explicitly true; a null ExcludesVat counts as
            // false.
            bool sourceKnown = sourceEvidence is not null &&
                               sourceEvidence.Source.Trim().Length > 0 &&
                               sourceEvidence.Engineer.Trim().Length > 0 &&
                               sourceEvidence.AtUtc != default &&
                               sourceEvidence.Currency == currency &&
                               sourceEvidence.Unit == row.Component.Unit &&
                               (sourceEvidence.ExcludesVat ?? false);
            // The first failing check decides the state; a row with known quantity, rate and
            // evidence but zero cost becomes ConfirmedZero.
            var state = !quantityKnown
                ? AnalysisInputState.QuantityMissing
                : !rateKnown ? AnalysisInputState.RateMissing
                : !sourceKnown ? AnalysisInputState.EvidenceRequired
                : row.Cost == 0 ? AnalysisInputState.ConfirmedZero
                : AnalysisInputState.Priced;
            // ConfirmedZero shows the reason when one was given; Priced shows the evidence source.
            string detail = state switch
            {
                AnalysisInputState.QuantityMissing => row.Component.RequiresPerBoqQuantityOverride
                    ? "Formula basis differs from the BOQ unit; enter the actual component quantity per BOQ unit."
                    : "Confirm the quantity basis / dependent drivers per BOQ unit.",
                AnalysisInputState.RateMissing => "Enter a supported rate, or explicitly justify zero cost.",
                AnalysisInputState.EvidenceRequired => "Confirm source, date, currency, unit and VAT-exclusive pricing basis.",
                AnalysisInputState.ConfirmedZero => reason ?? "Confirmed zero engineering quantity.",
                _ => sourceEvidence?.Source ?? ""
            };
            // RateKnown is reported only with evidence, which is what keeps unevidenced costs out
            // of the known subtotal.
            return new AnalysisInputStatus(id, state, quantityKnown, rateKnown && sourceKnown, detail);
        }).ToList();
        // The current row count makes each appended id unique by position.
        foreach (var issue in ElectricalLengthAnalysis.Review(template))
            rows.Add(new AnalysisInputStatus("electrical-input:" + rows.Count, AnalysisInputState.EvidenceRequired, false, false, issue));
        foreach (var issue in template.MechanicalMissingInputs)
            // Indexed so duplicate/semantically identical evidence messages
            // remain countable and can never be hidden by row-key overwrite.
            rows.Add(new AnalysisInputStatus("mechanical-input:" + rows.Count, AnalysisInputState.EvidenceRequired, false, false, issue));
        // The property pattern binds the build-up only when it is present and its scope is not
        // "SupplyAndInstall", and only for templates with a scope revision above zero.
        if (template.UnitRateScopeRevision > 0 && template.BuildUp is { Scope: not "SupplyAndInstall" } scopedBook)
        {
            // Selects installation entries that are required or carry an amount and that no
            // included entry with a quotation line key lists as covered.
            foreach (var entry in scopedBook.Modes[scopedBook.Scope].Entries.Where(e =>
                         UnitRateScopePolicy.Scope(e) == UnitRateCostScope.Installation &&
                         (e.Required || e.Amount.HasValue) &&
                         !scopedBook.Modes[scopedBook.Scope].Entries.Any(owner =>
                             UnitRateScopePolicy.Included(scopedBook, owner) &&
                             owner.QuotationLineKey.Length > 0 &&
                             owner.QuotationCoveredEntries.Contains(e.Id))))
            {
                // Each uncovered entry gets a "scope:" id built from its entry id.
                rows.Add(new AnalysisInputStatus(
                    "scope:" + entry.Id,
                    AnalysisInputState.EvidenceRequired,
                    false,
                    false,
                    "Select and document supply or installation responsibility before applying this analysis."));
            }
        }
        // The list is returned as read-only; component rows come first, in calculation order,
        // followed by appended issue rows.
        return rows;
    }
}
