using RenriRio.Core.Diagnostics;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;

namespace RenriRio.Infrastructure.Import;

/// <summary>Keeps an imported source visible if a diverse historical library exceeds bounded local consolidation limits.</summary>
public static class SafePostImportConsolidation
{
    /// <summary>
    /// Record-aligns history while preserving current source identities. Failures other than out-of-memory and stack overflow restore the
    /// original identities and leave new rows unreconciled for cold review; cancellation is still rethrown.
    /// </summary>
    public static async Task<GenericReuseReport> AlignAsync(IReadOnlyList<BoqItem> incoming, IEnumerable<BoqItem> previous, BoqEquivalenceResolver equivalence, CancellationToken token)
    {
        // Identity fields are captured before alignment because GenericBoqReuse and the resolver
        // change incoming items in place.
        using var timing = PipelineTiming.Measure("Duplicate candidate creation and validation");
        var snapshots = incoming.Select(item => new
        {
            Item = item,
            item.CanonicalKey,item.TechnicalFingerprint,item.MepCanonicalIdentity,
            item.EngineeringUnderstanding,item.UnderstandingReviewReason
        }).ToArray();
        try
        {
            // History is materialized once so alignment and equivalence see the same set of rows.
            var retainedHistory = previous.ToArray();
            var report = GenericBoqReuse.Align(incoming, retainedHistory);
            await equivalence.ResolveAsync(incoming, retainedHistory, token).ConfigureAwait(false);
            return report;
        }
        // A multi-source library can exceed bounded unit/engineering/field comparison limits. Preserve the import and leave
        // identities unreconciled for cold review rather than converting a successful import into an error.
        catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
        {
            // Restoring runs before the cancellation check so cancelled work also leaves items in
            // their pre-alignment state.
            foreach (var snapshot in snapshots)
            {
                snapshot.Item.CanonicalKey=snapshot.CanonicalKey;snapshot.Item.TechnicalFingerprint=snapshot.TechnicalFingerprint;
                snapshot.Item.MepCanonicalIdentity=snapshot.MepCanonicalIdentity;
                snapshot.Item.EngineeringUnderstanding=snapshot.EngineeringUnderstanding;
                snapshot.Item.UnderstandingReviewReason=snapshot.UnderstandingReviewReason;
            }
            token.ThrowIfCancellationRequested();
            // Only the exception type is logged, keeping file names and bid codes out of the
            // trace.
            System.Diagnostics.Trace.TraceWarning("Post-import consolidation retained original identities: {0}", exception.GetType().Name);
            // All incoming items are reported as unmatched so they reach cold review.
            return new GenericReuseReport(0, 0, incoming.Count, 0);
        }
    }
}
