/*
 * Enriches imported BOQ rows with semantic context from an analyzer. It runs in three passes over
 * the same items: queue eligible rows, send deduplicated batches, then apply confident results.
 * The first pass skips manual, overridden, protected or already-matched rows and builds one
 * request per identical context, each with its rows as owners. The second pass reads a
 * per-instance cache, calls the analyzer under a shared 30-second budget and records a review
 * status per source row. The third pass writes evidence back and publishes metrics and per-sheet
 * summaries.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Persistence;

namespace RenriRio.Infrastructure.Import;

/// <summary>
/// Sends bounded, batched BOQ context requests to the configured semantic
/// analyzer and keeps only validated, confident results.
/// </summary>
public sealed class BoqImportContextEnricher(IBoqSemanticAnalyzer analyzer)
{
    /// <summary>
    /// Keyed by inputs whose SourceId is blanked, so any row with the same context reuses a result;
    /// it lives across runs and is emptied once it holds more than 1,000 entries.
    /// </summary>
    private readonly ConcurrentDictionary<BoqContextInput, (BoqContextResult Result, string Provider)> cache = new();
    private IBoqSemanticAnalyzer analyzer = analyzer;

    public SourcePartitionEnricher SourcePartitions { get; } = new(analyzer);
    public BoqEquivalenceResolver Equivalence { get; } = new(analyzer);
    public BreakdownHierarchyPlanner Hierarchy { get; } = new(analyzer);
    /// <summary>
    /// Starts with all counts zero; each finished run replaces it.
    /// </summary>
    public Metrics LastRun { get; private set; } = new(0, 0, 0, 0, 0, 0);

    public Task EnrichAsync(
        IReadOnlyList<BoqItem> items,
        WorkbookData workbook,
        CancellationToken token,
        IEnumerable<BoqItem>? previousItems = null)
        => EnrichPackageAsync(items, [workbook], token, previousItems);

    public Task EnrichPackageAsync(
        IReadOnlyList<BoqItem> items,
        IReadOnlyList<WorkbookData> workbooks,
        CancellationToken token,
        IEnumerable<BoqItem>? previousItems = null,
        Action<SemanticProgress>? progress = null)
        => EnrichRowsAsync(items, items.Count, workbooks, token, previousItems, progress);

    // Reports semantic validation progress per row and per sheet. A stopped or
    // failed session keeps partial results; such sheets never report as fully validated.
    internal async Task EnrichRowsAsync(
        IEnumerable<BoqItem> items, int count, IReadOnlyList<WorkbookData> workbooks,
        CancellationToken token, IEnumerable<BoqItem>? previousItems,
        Action<SemanticProgress>? progress, Action<int, BoqItem>? changed = null)
    {
        // Maps each source path, compared case-insensitively, to its workbook; with duplicate
        // paths the last workbook wins.
        var memberships = workbooks.GroupBy(w => w.SourcePath, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Last(), StringComparer.OrdinalIgnoreCase);
        var multiSheetPackage = workbooks.Any(w => w.Sheets.Count > 1);
        // Collects source locations of earlier items that carry user pricing or overrides, keyed
        // by upper-cased file, sheet and row so file names match case-insensitively.
        var protectedSources = (previousItems ?? [])
            .Where(static x => x.HasEnteredRate || x.HasEngineeringOverrides || x.MaterialSupplyRate != 0 ||
                x.InstallationLabour != 0 || x.PricingSource.Length > 0 || x.PricingContextOverrides.Count > 0)
            .SelectMany(static i => i.SourceOccurrences.Select(s => (Item: i, Source: s)))
            .ToLookup(static x => (x.Source.SourceFile.ToUpperInvariant(), x.Source.SourceSheet, x.Source.SourceRow));
        // A row counts as protected only when a stored occurrence at the same location also has
        // the same description, unit, section, hierarchy and item specification, so user work on
        // an unchanged row is not re-analyzed.
        bool IsProtected(BoqItem item) => item.SourceOccurrences.Any(s =>
            protectedSources[(s.SourceFile.ToUpperInvariant(), s.SourceSheet, s.SourceRow)].Any(old =>
                old.Source.OriginalDescription == s.OriginalDescription && old.Source.OriginalUnit == s.OriginalUnit &&
                old.Source.SourceSection == s.SourceSection && old.Item.Specification == item.Specification &&
                (old.Source.OriginalHierarchy ?? Array.Empty<string>()).SequenceEqual(s.OriginalHierarchy ?? Array.Empty<string>())));
        var timer = Stopwatch.StartNew();
        var pending = new Dictionary<BoqContextInput, Request>();
        // Keyed by file, sheet and row, so a later status for the same location replaces the
        // earlier one.
        var review = new Dictionary<(string File, string Sheet, int Row), SourceReview>();
        // Maps an item's position in the enumeration to its confident result for the apply pass.
        var desired = new Dictionary<int, BoqContextResult>();
        int queued = 0, row = 0, sent = 0, requests = 0, cacheHits = 0, validated = 0, completed = 0;
        double requestMilliseconds = 0; string failure = "";
        void Report(string state) => progress?.Invoke(new(completed, queued, requests, timer.Elapsed.TotalSeconds, state));
        void Review(Owner owner, string status, string provider, BoqContextResult? result) =>
            review[(owner.File, owner.Sheet, owner.Row)] = new(owner.File, owner.Sheet, owner.Row, owner.Column,
                owner.SourceId, status, provider, result);
        WorkbookData? lastBook = null;
        string? lastSheet = null;
        Func<int, WorkbookRow?>? rows = null;
        foreach (var item in items)
        {
            token.ThrowIfCancellationRequested();
            var index = row++;
            // Exceptional rows whose stored evidence no longer matches their signature lose it;
            // with the evidence null the row then falls through and is queued again.
            if (item.RequiresExceptionalRowReview && item.ImportSemantics is { } stale &&
                !stale.MatchesExceptionalSource(item))
            {
                item.ImportSemantics = null;
                changed?.Invoke(index, item);
            }
            if (item.IsManual || item.HasEngineeringOverrides || item.PricingContextOverrides.Count > 0 ||
                item.ImportSemantics?.Matches(item.Description, item.Unit, item.GeneralDescription, item.Section) == true ||
                IsProtected(item))
                continue;
            // Measured rows skip the firewall shortcut in multi-sheet packages and are sent first
            // within their sheet.
            var measured = HasMeasuredSource(item);
            // Keep an exact deterministic routing verdict local for ordinary rows.
            if (ItemDisciplineFirewall.Resolve(item).IsResolved && !item.RequiresExceptionalRowReview &&
                !(multiSheetPackage && measured))
                continue;
            // An item whose file is not in the package still resolves when the package holds
            // exactly one workbook.
            var membership = memberships.GetValueOrDefault(item.SourceFile) ??
                (workbooks.Count == 1 ? workbooks[0] : null);
            // The neighbour lookup is rebuilt only when the workbook reference or sheet name
            // changes, so consecutive rows from one sheet share it.
            if (membership != lastBook || lastSheet != item.SourceSheet)
            {
                var sheet = membership?.Sheets.FirstOrDefault(s => s.Name == item.SourceSheet);
                rows = sheet is null ? null : NeighborLookup(sheet.Rows, token);
                lastBook = membership;
                lastSheet = item.SourceSheet;
            }
            // Null means the row breaks a length limit and is left without a request.
            var input = Context(item, rows);
            if (input is null) continue;
            // Blanking SourceId makes rows with identical text share one request; each owner keeps
            // its own id.
            var key = input with { SourceId = "" };
            if (!pending.TryGetValue(key, out var request)) pending.Add(key, request = new(key, input, measured, []));
            var source = item.SourceOccurrences.FirstOrDefault();
            request.Owners.Add(new(index, item.SourceFile, item.SourceSheet, item.SourceRow,
                source?.SourceDescriptionColumn ?? 0, input.SourceId));
            // Every queued owner starts as Queued; later statuses overwrite this entry.
            Review(request.Owners[^1], "Queued", analyzer.ContextProvider, null);
            queued++;
        }
        // The count must match the enumerated rows, because the apply pass re-enumerates the items
        // and uses positions as keys.
        if (row != count) throw new InvalidDataException("The staged semantic row count changed.");
        // Drops the last neighbour lookup before the network phase.
        rows = null;
        Report("Queued for semantic validation");
        using var sessionBudget = CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
            // The 30 seconds cover all batches together and are linked to the caller's token.
            sessionBudget.CancelAfter(TimeSpan.FromSeconds(30));
            // Batches are cut from the fairness order, so each batch mixes sheets.
            foreach (var batch in Batches(BalancedQueue(pending.Values)))
            {
                token.ThrowIfCancellationRequested();
                var results = new Dictionary<BoqContextInput, (BoqContextResult Result, string Provider, bool Cached)>();
                foreach (var request in batch)
                    if (cache.TryGetValue(request.Key, out var cached)) results[request.Key] = (cached.Result, cached.Provider, true);
                // Counts requests served from cache, not owner rows.
                cacheHits += results.Count;
                var missing = batch.Where(r => !results.ContainsKey(r.Key)).ToArray();
                if (missing.Length > 0)
                {
                    var inputs = missing.Select(static r => r.Input).ToArray();
                    foreach (var r in missing) foreach (var o in r.Owners) Review(o, "Requested", analyzer.ContextProvider, null);
                    // requests counts analyzer calls; sent counts inputs across them.
                    requests++;
                    sent += inputs.Length;
                    var timed = Stopwatch.StartNew();
                    IReadOnlyList<BoqContextResult> parsed;
                    try
                    {
                        Report("Waiting for semantic response");
                        // The handler has no per-batch timeout after accepting the parent
                        // cancellation token. Bound the entire cancellable session here so
                        // one stalled provider cannot traverse every remaining batch.
                        var enrichment = analyzer.AnalyzeContextAsync(inputs, sessionBudget.Token)
                            .WaitAsync(sessionBudget.Token);
                        // The provider sends no intermediate notification. Keep the progress message
                        // current while the external wait is in flight.
                        while (progress is not null && !enrichment.IsCompleted)
                        {
                            // Wakes every second while waiting so progress is re-reported; this
                            // loop runs only when a callback exists.
                            var finished = await Task.WhenAny(enrichment, Task.Delay(1000)).ConfigureAwait(false);
                            if (!ReferenceEquals(finished, enrichment))
                                Report("Waiting for semantic response");
                        }
                        parsed = await enrichment.ConfigureAwait(false);
                    }
                    finally { requestMilliseconds += timed.Elapsed.TotalMilliseconds; }
                    // Response objects are unordered and authoritative only by stable identity.
                    var byId = SemanticContextValidation.ParseContext(
                            JsonSerializer.Serialize(new { classifications = parsed }, new JsonSerializerOptions(JsonSerializerDefaults.Web)),
                            inputs).ToDictionary(static r => r.SourceId);
                    validated += byId.Count;
                    // Clearing before inserting keeps the cache from growing far past 1,000
                    // entries.
                    if (cache.Count > 1_000) cache.Clear();
                    foreach (var request in missing)
                    {
                        // Looks up by the first owner's SourceId, since that input is the one
                        // sent.
                        var result = byId[request.Input.SourceId];
                        cache[request.Key] = (result, analyzer.ContextProvider);
                        results[request.Key] = (result, analyzer.ContextProvider, false);
                    }
                }
                foreach (var request in batch)
                {
                    var resolved = results[request.Key];
                    foreach (var owner in request.Owners)
                    {
                        // Each owner gets the shared result stamped with its own SourceId.
                        var stableResult = resolved.Result with { SourceId = owner.SourceId };
                        Review(owner, resolved.Cached ? "Cached" : "Validated",
                            resolved.Provider, stableResult);
                        // Only results at or above this confidence may influence a
                        // fixed rate. Weak model signals remain unresolved.
                        if (stableResult.Confidence >= 0.9)
                            desired[owner.Index] = stableResult;
                        // Counts every owner handled, including results below the confidence
                        // threshold.
                        completed++;
                    }
                }
                Report("Semantic batch validated");
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or
            InvalidDataException or JsonException or InvalidOperationException or ArgumentException or
            KeyNotFoundException)
        {
            // Lost endpoint/key/limit or malformed response must never stop import
            // or touch a cached source. Keep every item explicitly awaiting review.
            token.ThrowIfCancellationRequested();
            // Caller cancellation was rethrown above, so a cancelled session budget here means the
            // 30 seconds ran out.
            failure = sessionBudget.IsCancellationRequested ? "Budget exhausted" : "Unavailable or invalid response";
            // Only rows in the failed batch move to the failure status; rows in later batches stay
            // Queued, and results of earlier batches stay in desired.
            foreach (var pair in review.Where(static p => p.Value.Status == "Requested").ToArray())
                review[pair.Key] = pair.Value with { Status = failure };
            Report(failure + "; unresolved items retained for review");
        }
        // Confident results are already in desired, so requests are no longer needed.
        pending.Clear();
        // Apply confident evidence only where it agrees with a resolved routing verdict.
        if (desired.Count > 0)
        {
            var index = 0;
            foreach (var item in items)
            {
                token.ThrowIfCancellationRequested();
                var current = index++;
                if (!desired.TryGetValue(current, out var result)) continue;
                // The routing verdict is computed again because it may differ from the one seen
                // during queuing.
                var decision = ItemDisciplineFirewall.Resolve(item);
                // Resolved ordinary rows, such as measured rows sent from multi-sheet packages,
                // accept evidence only when it calls them PricedItem in the same discipline, for
                // example "Electrical" against a verdict of Electrical.
                if (decision.IsResolved && !item.RequiresExceptionalRowReview &&
                    (result.RowKind != "PricedItem" || result.Discipline != decision.FinalDiscipline.ToString()))
                    continue;
                // The stored hash and exceptional signature let the next run detect an unchanged
                // row and skip it.
                item.ImportSemantics = new(ImportSemanticEvidence.Hash(item.Description,
                    item.Unit, item.GeneralDescription, item.Section), result,
                    ImportSemanticEvidence.ExceptionalSignature(item));
                // Work stage is filled only when still Unclassified and the text parses exactly as
                // a WorkStage name.
                if (result.RowKind == "PricedItem" && item.WorkStage == WorkStage.Unclassified &&
                    Enum.TryParse<WorkStage>(result.WorkStage, out var stage))
                    item.WorkStage = stage;
                changed?.Invoke(current, item);
            }
            // A different count shows the item sequence changed between the two passes.
            if (index != count) throw new InvalidDataException("The semantic source changed during review.");
        }
        // Considered is every staged row, including those skipped before queuing.
        LastRun = new(count, sent, requests, cacheHits, requestMilliseconds, timer.Elapsed.TotalMilliseconds, validated);
        LastSourceReview = review.Values.ToArray();
        // Grouped by the item's exact file and sheet text, so a workbook path differing only in
        // case finds no rows.
        var reviewedSheets = LastSourceReview.ToLookup(static r => (r.File, r.Sheet));
        LastWorksheetReview = workbooks.SelectMany(book => book.Sheets.Select(sheet =>
        {
            var source = reviewedSheets[(book.SourcePath, sheet.Name)].ToArray();
            // Attempted counts rows that reached the analyzer, whether validated or failed; Queued
            // and Cached rows are excluded.
            var attempted = source.Count(static r => r.Status is not "Queued" and not "Cached");
            var validatedRows = source.Count(static r => r.Status == "Validated");
            // Example: rows Validated, Cached and Queued with no failure give "Partial / pending";
            // with a failure the failure text is used.
            var sheetStatus = source.Length == 0 ? "Not requested (no new reviewable source rows)" :
                source.All(static r => r.Status is "Validated" or "Cached") ? "Validated / cached evidence" :
                failure.Length > 0 ? failure : "Partial / pending";
            return new WorksheetReview(book.SourcePath, sheet.Name, source.Length, attempted, validatedRows,
                sheetStatus, string.Join("; ", source.Select(static r => r.Provider).Distinct()));
        })).ToArray();
    }
    /// <summary>
    /// Completed and Total count owner rows; Requests counts analyzer calls so far.
    /// </summary>
    public sealed record SemanticProgress(int Completed, int Total, int Requests,
        double ElapsedSeconds, string State);

    /// <summary>
    /// Only the constructor-time default supplies ValidatedResponses as zero; every run passes it
    /// explicitly.
    /// </summary>
    public sealed record Metrics(int Considered, int Sent, int Requests, int CacheHits,
        double RequestMilliseconds, double TotalMilliseconds, int ValidatedResponses = 0);
    // Requests are capped at 10 rows and about 28 KB. Identical contexts share
    // one request, while every owner keeps its own stable SourceId.
    private sealed record Owner(int Index, string File, string Sheet, int Row, int Column, string SourceId);
    /// <summary>
    /// Key is the SourceId-free context shared by owners; Input is the first owner's full input and
    /// the one sent.
    /// </summary>
    private sealed record Request(BoqContextInput Key, BoqContextInput Input, bool Measured, List<Owner> Owners);
    /// <summary>
    /// Example: inputs serializing to 2,998 bytes weigh 3,000 each; nine reach 27,100 bytes, the
    /// tenth would reach 30,100, so nine are emitted and a new batch starts.
    /// </summary>
    private static IEnumerable<Request[]> Batches(IEnumerable<Request> pending)
    {
        var batch = new List<Request>(10);
        // The shared 28 KB byte budget counts the serialized inputs plus a fixed overhead.
        var bytes = 100;
        foreach (var row in pending)
        {
            var size = Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(row.Input)) + 2;
            // A batch is never empty, so one input above the budget is still sent alone.
            if (batch.Count > 0 && (batch.Count == 10 || bytes + size > 28_000))
            {
                yield return batch.ToArray();
                batch.Clear();
                bytes = 100;
            }
            batch.Add(row);
            bytes += size;
        }
        // Emits the remaining partial batch.
        if (batch.Count > 0) yield return [.. batch];
    }

    /// <summary>
    /// Maps a sheet row number to a row, for reading a row's neighbours by row number rather than
    /// list position.
    /// </summary>
    private static Func<int, WorkbookRow?> NeighborLookup(IReadOnlyList<WorkbookRow> rows, CancellationToken token)
    {
        var positions = new Dictionary<int, int>(rows.Count);
        var position = 0;
        foreach (var row in rows)
        {
            // Checks for cancellation once every 256 rows.
            if ((position & 255) == 0) token.ThrowIfCancellationRequested();
            // With duplicate row numbers the first position is kept.
            positions.TryAdd(row.RowIndex, position++);
        }
        var read = TemporaryRowStore.WorkbookReader(rows);
        // Row numbers absent from the sheet yield null, which the caller treats as an empty
        // neighbour.
        return address => positions.TryGetValue(address, out var index) ? read(index) : null;
    }

    /// <summary>
    /// Builds the analyzer input for one item, or returns null when any text exceeds its limit.
    /// </summary>
    private static BoqContextInput? Context(BoqItem item, Func<int, WorkbookRow?>? rows)
    {
        var source = item.SourceOccurrences.FirstOrDefault();
        var column = source?.SourceDescriptionColumn ?? 0;
        // Yields empty text when there is no description column, no lookup, no such row or no
        // value.
        string Nearby(int delta) => column <= 0 ? "" : rows?.Invoke(item.SourceRow + delta)?.ValueAt(column) ?? "";
        var previous = Nearby(-1);
        var next = Nearby(1);
        // Limits use the item's own general description before the exceptional prefix is added.
        if (item.Description.Length is 0 or > 2000 || item.Unit.Length > 40 || item.Section.Length > 600 ||
            item.GeneralDescription.Length > 2000 || previous.Length > 600 || next.Length > 600)
            return null;
        var general = item.GeneralDescription;
        // Exceptional rows carry their code, mapped quantity and unit plus an instruction limiting
        // the analyzer to item-versus-structure.
        if (item.RequiresExceptionalRowReview)
        {
            var quantity = source?.QuantityUnresolved == true
                ? "unresolved / " + source.OriginalQuantityText
                : source?.OriginalQuantityText ?? "";
            general = "Exceptional source row; item code: " + item.ItemNumber + "; mapped quantity: " + quantity +
                "; mapped unit: " + item.Unit +
                ". Identify item versus structural row only; never infer missing quantities, units or prices. " + general;
        }
        // The added prefix can push the text past 2,000 characters, so it is cut back.
        if (general.Length > 2000) general = general[..2000];
        // Joined with the unit-separator character so fields cannot run into each other.
        var identity = string.Join("\u001F", item.SourceFile, item.SourceSheet,
            item.SourceRow.ToString(CultureInfo.InvariantCulture), column.ToString(CultureInfo.InvariantCulture),
            ImportSemanticEvidence.Hash(item.Description, item.Unit, item.GeneralDescription, item.Section));
        // The first 16 bytes of the SHA-256 digest become a 32-hex-digit id, stable for the same
        // location and content across runs.
        var sourceId = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(identity)).AsSpan(0, 16)).ToString("N");
        return new(sourceId, item.Description, item.Unit, item.Section, general, previous, next);
    }

    public sealed record SourceReview(string File, string Sheet, int Row, int DescriptionColumn, string SourceId,
        string Status, string Provider, BoqContextResult? Result);

    // Interleave requests round-robin across source sheets.
    // This is a fairness scheduler only; it never changes which requests are sent.
    private static IEnumerable<Request> BalancedQueue(IEnumerable<Request> pending)
    {
        // Within a sheet, measured rows come first, then source row order.
        var sheets = new Queue<Queue<Request>>(pending.GroupBy(r => (r.Owners[0].File, r.Owners[0].Sheet))
            .Select(g => new Queue<Request>(g.OrderByDescending(r => r.Measured)
                .ThenBy(r => r.Owners[0].Row))));
        // Example: sheet A with a1, a2, a3 and sheet B with b1 yield a1, b1, a2, a3; a sheet is
        // requeued only while it has requests left.
        while (sheets.TryDequeue(out var sheet))
        {
            yield return sheet.Dequeue();
            if (sheet.Count > 0) sheets.Enqueue(sheet);
        }
    }

    /// <summary>
    /// Replaced only at the end of a run that completes; a run that throws leaves the previous
    /// values.
    /// </summary>
    public IReadOnlyList<SourceReview> LastSourceReview { get; private set; } = [];
    public IReadOnlyList<WorksheetReview> LastWorksheetReview { get; private set; } = [];
    /// <summary>
    /// Queued is the number of reviewed source rows on the sheet, whatever their final status.
    /// </summary>
    public sealed record WorksheetReview(string File, string Sheet, int Queued, int Attempted,
        int Validated, string Status, string Provider);

    // True when a captured source occurrence has a mapped unit or a resolved quantity.
    private static bool HasMeasuredSource(BoqItem item) =>
        item.SourceOccurrences.Any(static source =>
            source.SourceEvidenceCaptured && source.SourceRow > 0 &&
            source.SourceDescriptionColumn > 0 &&
            ((source.SourceUnitColumn > 0 && !string.IsNullOrWhiteSpace(source.OriginalUnit)) ||
             (source.SourceQuantityColumn > 0 && !source.QuantityUnresolved && !string.IsNullOrWhiteSpace(source.OriginalQuantityText))));
}
