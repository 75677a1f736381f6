/*
 * Carries the preview's rates, fingerprint, readiness and component statuses, and derives whether
 * Apply is allowed.
 */
using System.Collections.Generic;
using System.Linq;

namespace RenriRio.Core.Analysis;

public sealed record AnalysisApprovalPreview(
    decimal CurrentRate,
    decimal ProposedRate,
    decimal KnownSubtotal,
    string Currency,
    string Fingerprint,
    Dynamic.EngineeringReadinessAssessment Readiness,
    IReadOnlyList<AnalysisInputStatus> Components)
{
    public decimal Difference => ProposedRate - CurrentRate;

    /// <summary>
    /// Requires Tender readiness, at least one row, and every row priced, confirmed zero or
    /// excluded; any appended evidence row blocks Apply.
    /// </summary>
    public bool CanApply =>
        Readiness.TenderReady &&
        Components.Count > 0 &&
        Components.All(c => c.State is AnalysisInputState.Priced or AnalysisInputState.ConfirmedZero or AnalysisInputState.Excluded);
}
