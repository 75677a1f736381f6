/*
 * Builds tender-scope recommendations for measured BOQ items, asking an analyzer only about items
 * that have neither a user-confirmed recommendation nor a cached result. PrepareAsync filters the
 * items, sends the rest in batches through a one-at-a-time gate, caches each result per sheet and
 * row, and holds failed batches back for 30 seconds. It then assembles one recommendation per
 * item, preferring confirmed ones, then cached ones, then a pending exclusion, and returns a copy
 * of the configuration with those recommendations, a count summary and a review preview. Cache and
 * holds live on the instance, so later calls reuse earlier results.
 */
using System.Diagnostics;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;

namespace RenriRio.Infrastructure.Import;

public sealed class TenderScopePreparation(IBoqSemanticAnalyzer analyzer)
{
    /// <summary>
    /// Results by Key persist across PrepareAsync calls, so an analyzed item is not sent again by
    /// this instance.
    /// </summary>
    private readonly Dictionary<string, TenderScopeRecommendation> cache =
        new();

    /// <summary>
    /// Earliest time each failed key may be retried; a key is removed on success.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> retryAfter =
        new();

    /// <summary>
    /// Although two batches may run in parallel, only one holds this slot, so analyzer calls, cache
    /// writes and Requests updates happen one at a time.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    /// <summary>
    /// The second constructor replaces system time, which also drives the retry holds and the
    /// post-confirmation wait.
    /// </summary>
    private readonly TimeProvider clock = TimeProvider.System;

    public TenderScopePreparation(
        IBoqSemanticAnalyzer analyzer,
        TimeProvider clock) : this(analyzer) =>
        this.clock = clock;

    /// <summary>
    /// Requests counts analyzer calls of the latest PrepareAsync, reset at its start; Milliseconds
    /// is that call's elapsed time, recorded even when it throws.
    /// </summary>
    public int Requests { get; private set; }
    public double Milliseconds { get; private set; }

    public async Task<TenderAutomationConfiguration> PrepareAsync(
        TenderSourceSummary summary,
        TenderAutomationConfiguration current,
        ConfirmedTenderContext confirmed,
        CancellationToken token)
    {
        var stopwatch = Stopwatch.StartNew();

        try
        {
            var entries = summary.BoqEntries
                .Where(item => item.Category.Equals("BOQ Item", StringComparison.OrdinalIgnoreCase)
                    && item.MeasurementState.Equals("Measured", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(item.Description))
                .ToArray();

            // Two rows without a row number on the same sheet with the same description share a
            // key and abort preparation.
            var keys = entries.Select(Key).ToArray();

            if (keys.Distinct(StringComparer.OrdinalIgnoreCase).Count() != keys.Length)
                throw new InvalidOperationException(
                    "Duplicate protected BOQ source identities were detected.");

            var supported = entries.Select(entry => entry.ReferenceCode ?? entry.Description)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Confirmed recommendations are matched by reference code, or description when there
            // is none, and kept only if that reference still exists among measured items; the
            // first per reference wins.
            var retained = current.ScopeRecommendations
                .Where(item => item.ConfirmedByUser && supported.Contains(item.ItemReferenceOrDescription))
                .DistinctBy(item => item.ItemReferenceOrDescription, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(item => item.ItemReferenceOrDescription, StringComparer.OrdinalIgnoreCase);

            var pending = entries.Where(entry =>
                !retained.ContainsKey(entry.ReferenceCode ?? entry.Description) &&
                !cache.ContainsKey(Key(entry))).ToArray();

            var now = clock.GetUtcNow();
            // Keys still under a failed batch's hold are skipped and get the pending placeholder
            // below.
            var ready = pending.Where(entry => !retryAfter.TryGetValue(Key(entry), out var hold) || hold <= now).ToArray();

            Requests = 0;

            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The 60-second limit covers the whole analysis pass, on top of the caller's token.
            cancellation.CancelAfter(TimeSpan.FromSeconds(60));

            // 12 ready items form batches of 5, 5 and 2.
            await Parallel.ForEachAsync(
                ready.Chunk(5),
                new ParallelOptions { MaxDegreeOfParallelism = 2, CancellationToken = cancellation.Token },
                async (chunk, innerToken) =>
                {
                    await gate.WaitAsync(innerToken);

                    try
                    {
                        // No request is sent until 1.1 seconds after the context was confirmed;
                        // the loop polls every 50 ms while holding the gate.
                        while (clock.GetUtcNow() - confirmed.ConfirmedAtUtc < TimeSpan.FromMilliseconds(1100))
                            await Task.Delay(50, innerToken);

                        Requests++;

                        var input = chunk.Select(entry => new TenderScopeInput(
                            Key(entry), entry.Description, entry.Unit, entry.Quantity)).ToArray();

                        var inspection = BuildingInfrastructureInspection.Create(
                            input.Select(item => item.Description),
                            summary.Project.BuildingInfrastructureType,
                            summary.Project.OtherBuildingInfrastructureType);

                        var result = await analyzer.AnalyzeBoqAndRecommendAsync(
                            input,
                            confirmed,
                            inspection,
                            innerToken).ConfigureAwait(false);

                        // Duplicate result ids or a missing key throw here, which the catch below
                        // turns into a hold for the whole chunk.
                        var byKey = result.ToDictionary(item => item.SourceEntityId, StringComparer.OrdinalIgnoreCase);

                        foreach (var entry in chunk)
                        {
                            var candidate = byKey[Key(entry)];
                            var evidence = string.Concat(candidate.EvidenceCodes, " ", candidate.Reason)
                                .ToUpperInvariant();

                            // An inclusion whose codes and reason mention MEP and BUILDING but not
                            // DIRECT is turned into an exclusion with a prefixed reason; the
                            // analyzer's object is changed before caching.
                            if (candidate.IncludeInTenderScope && !evidence.Contains("DIRECT") &&
                                evidence.Contains("MEP") && evidence.Contains("BUILDING"))
                            {
                                candidate.IncludeInTenderScope = false;
                                candidate.Reason =
                                    "DIRECT_MEP_EVIDENCE_REQUIRED: " + candidate.Reason;
                            }

                            cache[Key(entry)] = candidate;
                            retryAfter.Remove(Key(entry));
                        }
                    }
                    catch
                    {
                        // Any failure after the gate is taken, including cancellation, is
                        // swallowed here and holds every item of the chunk for 30 seconds.
                        var retry = clock.GetUtcNow().AddSeconds(30);

                        foreach (var entry in chunk)
                            retryAfter[Key(entry)] = retry;
                    }
                    finally
                    {
                        // Reached only after the gate was acquired, since WaitAsync sits outside
                        // the try.
                        gate.Release();
                    }
                }).ConfigureAwait(false);

            // One recommendation per entry in entry order, so prepared[index] lines up with
            // entries in the preview rows.
            var prepared = new List<TenderScopeRecommendation>(entries.Length);

            foreach (var entry in entries)
            {
                var reference = entry.ReferenceCode ?? entry.Description;

                // A confirmed recommendation by reference wins, then a cached result by key, then
                // a pending exclusion placeholder.
                prepared.Add(retained.TryGetValue(reference, out var preserved)
                    ? preserved
                    : cache.GetValueOrDefault(Key(entry)) ?? new TenderScopeRecommendation
                    {
                        ItemReferenceOrDescription = reference,
                        SourceEntityId = Key(entry),
                        IncludeInTenderScope = false,
                        Reason = "DIRECT_MEP_EVIDENCE_REQUIRED",
                        UserFacingRationale =
                            "Preparation requires direct MEP and building or infrastructure evidence.",
                        CostGroup = "Unclassified",
                        ConfirmedByUser = false,
                        EvidenceSource = "BoqPreparationPending",
                        ConfidenceLabel = "Pending"
                    });
            }

            // Row falls back to the 1-based position among filtered entries when the source row
            // number is missing.
            var rows = entries.Select((entry, index) => new
            {
                Profile = entry.SourceProfile ?? SourceImportProfiles.UnknownScopedWorkbook,
                Row = entry.RowNumber ?? index + 1,
                entry.Sheet,
                Type = "BOQ Item",
                entry.Category,
                entry.ReferenceCode,
                entry.Description,
                entry.Unit,
                entry.Quantity,
                entry.ScopeStatus,
                Decision = prepared[index].IncludeInTenderScope
                    ? "INCLUDE_PENDING_REVIEW"
                    : "EXCLUDE_PENDING_REVIEW",
                prepared[index].ConfidenceScore,
                prepared[index].Reason,
                prepared[index].EvidenceCodes
            });

            // Included plus excluded equals the item count; pending counts unconfirmed items
            // whatever their decision, so 10 items with 4 included and 3 confirmed read 4, 6 and
            // 7.
            var summaryText =
                $"INCLUDED_FOR_TENDER_SCOPE: " +
                $"{prepared.Count(item => item.IncludeInTenderScope)}; " +
                $"EXCLUDED_FROM_TENDER_SCOPE: " +
                $"{prepared.Count(item => !item.IncludeInTenderScope)}; " +
                $"PENDING_CONFIRMATION: " +
                $"{prepared.Count(item => !item.ConfirmedByUser)}";

            // Returns a modified copy; current is not altered.
            return current with
            {
                OutputMetadata = current.OutputMetadata with
                {
                    TenderWorkbookType =
                        TenderOutputWorkbookTypes.BoqScopeRecommendation
                },

                ScopeRecommendations = prepared,
                ScopeRecommendationsSummary = summaryText,

                TenderWorkbookPreview =
                    TenderWorkbookPreview.FromRows(
                        "BOQ Scope Recommendation Review",
                        "Prepared BOQ items, primary classification, confidence, source evidence, and pending review " +
                        "status. No BOQ, item, quantity, code, or rate has been changed.",
                        rows,
                        summaryText)
            };
        }
        finally
        {
            Milliseconds = stopwatch.Elapsed.TotalMilliseconds;
        }
    }

    /// <summary>
    /// Joins sheet with row number, or with description when the row number is missing, giving e.g.
    /// "Mechanical|42".
    /// </summary>
    private static string Key(BoqWorkbookRowSummary entry) =>
        string.Join(
            '|',
            entry.Sheet,
            entry.RowNumber?.ToString() ?? entry.Description);
}
