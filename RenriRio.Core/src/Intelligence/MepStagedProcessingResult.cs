/*
 * Holds the outcome of a four-stage processing run: each stage's outputs and canonicalization
 * report, plus counters and per-stage timings from which a cache hit ratio and total time are
 * derived.
 */
using System;
using System.Collections.Generic;
using RenriRio.Core;

namespace RenriRio.Core.Intelligence
{
    public sealed record MepStagedProcessingMetrics(
        int FilesScanned,
        int WorkbooksParsed,
        int SheetsAnalyzed,
        int RowsExamined,
        int DeepClassificationCount,
        int CacheHits,
        int CacheMisses,
        int PdfSourcesSkippedWithoutOcr,
        TimeSpan StageOneDuration,
        TimeSpan StageTwoDuration,
        TimeSpan StageThreeDuration,
        TimeSpan StageFourDuration)
    {
        /// <summary>
        /// With no lookups (0 hits, 0 misses) this reports 1.0 instead of dividing by zero; 3 hits
        /// and 1 miss give 0.75.
        /// </summary>
        public double CacheEffectiveness => (CacheHits + CacheMisses) == 0
            ? 1.0
            : (double)CacheHits / (CacheHits + CacheMisses);

        /// <summary>
        /// Plain sum of the four stage timings.
        /// </summary>
        public TimeSpan TotalDuration => StageOneDuration + StageTwoDuration + StageThreeDuration + StageFourDuration;
    }

    public sealed record MepStagedProcessingResult(
        IReadOnlyList<MepStageOneScan> StageOne,
        IReadOnlyList<MepStageTwoSample> StageTwo,
        MepCanonicalizationReport Canonicalization,
        MepStagedProcessingMetrics Metrics);
}
