using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;
using RenriRio.Core.Diagnostics;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Persistence;

namespace RenriRio.Infrastructure.Packaging;

/// <summary>
/// Import-scoped row spill.
/// </summary>
internal sealed class ImportRowStaging : IDisposable
{
    /// <summary>
    /// Start is the ordinal of the first row in Rows; Codes and Source are set only for paged
    /// single-document blocks.
    /// </summary>
    private sealed record Block(
        int Start,
        IReadOnlyList<BoqItem> Rows,
        HashSet<string> Documents,
        string[]? Codes = null,
        string? Source = null);
    private readonly List<Block> blocks = [];
    /// <summary>
    /// Edits are keyed by ordinal because frozen rows are read back as new objects that would lose
    /// in-place changes.
    /// </summary>
    private readonly Dictionary<int,
        (ImportSemanticEvidence Semantics, WorkStage Stage)> edits = [];
    private TemporaryRowStore? store;
    private readonly string root;
    private readonly int spillAfter;
    private int pagedWorkbooks;

    public ImportRowStaging(string root, int spillAfter)
    {
        this.root = root;
        this.spillAfter = spillAfter;
    }

    public int Count { get; private set; }

    public void Add(IReadOnlyList<BoqItem> items, CancellationToken token)
    {
        if (items.Count == 0)
        {
            return;
        }
        var documentKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Every file and path a row or its occurrences cite adds a routing key, so a row can join
        // several documents.
        var membershipSources = new HashSet<(string File, string Path)>();
        // Whole-document membership is a routing fact, even when an adapter
        // represents a row as a set of spatially masked occurrences.
        foreach (var item in items)
        {
            membershipSources.Add((item.SourceFile, item.SourceRelativePath));
            foreach (var occurrence in item.SourceOccurrences)
            {
                // An occurrence with an empty file inherits its row's file.
                var file = occurrence.SourceFile.Length == 0
                    ? item.SourceFile : occurrence.SourceFile;
                membershipSources.Add((file, occurrence.SourceRelativePath));
            }
        }
        foreach (var source in membershipSources)
        {
            documentKeys.Add(MepProductionImportBridge.RoutingDocument(
                root, source.File, source.Path));
        }
        var previousCount = Count;
        // Checked arithmetic turns an int overflow of the running total into an exception rather
        // than wrapping.
        Count = checked(Count + items.Count);
        // Once the row count reaches the spill threshold, move the blocks
        // held so far into a durable temporary row store.
        if (Count >= spillAfter && store is null)
        {
            store = new TemporaryRowStore(true);
            for (var index = 0; index < blocks.Count; index++)
            {
                blocks[index] = blocks[index] with
                {
                    Rows = store.Freeze(blocks[index].Rows, token)
                };
            }
        }

        // Keep a strongly key-routed document bounded in more than one
        // cancellation block. The disposable TemporaryRowStore contract owns
        // cancellation and leaves authoritative persistence untouched.
        var documentPageRows = TemporaryRowStore.PageCapacity() * 4;
        if (store is not null && items.Count > documentPageRows
            && documentKeys.Count == 1 && membershipSources.Count == 1
            && documentKeys.Single().StartsWith("DOCUMENT|", StringComparison.Ordinal)
            // A prose row with several numbered paragraphs becomes one persisted
            // consolidated row after grouping. Only an all-sub-item section has
            // stable row ordinals while the paginator is reading; the terminal
            // prose group for mixed sections still assembles in this helper.
            && items.All(item => item.SourceOccurrences.Count == 1
                && !string.IsNullOrWhiteSpace(item.SourceOccurrences[0].ItemNumber)
                && (item.Unit.Length > 0 || !item.HasUnresolvedSourceQuantity)))
        {
            var source = membershipSources.Single().File;
            foreach (var page in items.Chunk(documentPageRows))
            {
                token.ThrowIfCancellationRequested();
                // Decimal and lettered siblings share a broad numeric prefix,
                // so the page key is the exact trimmed item number.
                var pageCodes = page.Select(item =>
                    item.SourceOccurrences[0].ItemNumber.Trim().ToUpperInvariant())
                    .Distinct(StringComparer.Ordinal).ToArray();
                // Contiguous rows in one source file keep a sub-item section
                // together without retaining its immutable row body again.
                blocks.Add(new Block(previousCount, store.Freeze(page, token), documentKeys,
                    pageCodes, source));
                previousCount += page.Length;
            }
            return;
        }
        // Below the threshold rows stay in memory as given.
        blocks.Add(new Block(Count - items.Count, store?.Freeze(items, token) ?? items,
            documentKeys));
    }

    /// <summary>Persist a streaming row replacement, not only imported rows.</summary>
    public void SaveSemanticChange(int ordinal, BoqItem item)
    {
        // Without a store rows are live objects, so changes made to them persist without a record.
        if (store is not null && ordinal < Count)
        {
            edits[ordinal] = (item.ImportSemantics, item.WorkStage);
        }
    }

    private IEnumerable<BoqItem> Read(Block block)
    {
        var index = block.Start;
        foreach (var item in block.Rows)
        {
            // Saved semantics overwrite what the store returns, keyed by the row's position across
            // all blocks.
            if (edits.TryGetValue(index++, out var saved))
            {
                item.ImportSemantics = saved.Semantics;
                item.WorkStage = saved.Stage;
            }
            yield return item;
        }
    }

    public IEnumerable<BoqItem> ReadAll() => blocks.SelectMany(Read);

    /// <summary>Page commercial rows before any document-level neighbor analysis.</summary>
    public void PageNeighborRows(List<WorkbookData> workbooks,
        CancellationToken token)
    {
        if (store is null) return;
        // The counter persists across calls, so each workbook is frozen only once even as the list
        // grows.
        for (; pagedWorkbooks < workbooks.Count; pagedWorkbooks++)
        {
            var workbook = workbooks[pagedWorkbooks];
            workbooks[pagedWorkbooks] = workbook with
            {
                Sheets = workbook.Sheets.Select(sheet => sheet with
                {
                    Rows = sheet.Rows is ITemporaryRows
                        ? sheet.Rows
                        : store.Freeze(sheet.Rows, token)
                }).ToArray()
            };
        }
    }

    /// <summary>Routing groups retain all blocks of a key without flattening.</summary>
    public IEnumerable<List<BoqItem>> TakeRoutingGroups(
        CancellationToken token)
    {
        // Without spilling, everything forms a single group and blocks are cleared.
        if (store is null)
        {
            var only = ReadAll().ToList();
            blocks.Clear();
            yield return only;
            yield break;
        }
        var wholeDocuments = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var sources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var lastDocument = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var lastCode = new Dictionary<(string Document, string Code), int>();
        // The first pass records the last block of each document, or of each document and item
        // code for paged blocks.
        for (var block = 0; block < blocks.Count; block++)
        {
            var item = blocks[block];
            foreach (var document in item.Documents)
            {
                var normal = document.ToUpperInvariant();
                lastDocument[document] = block;
                if (item.Codes is null || item.Source is null)
                {
                    wholeDocuments.Add(document);
                    continue;
                }
                if (sources.TryGetValue(document, out var existing)
                    && !string.Equals(existing, item.Source,
                        StringComparison.OrdinalIgnoreCase))
                {
                    // A document paged from two source files is grouped whole, since item codes
                    // cannot join across files.
                    wholeDocuments.Add(document);
                }
                sources[document] = item.Source!;
                foreach (var code in item.Codes)
                {
                    lastCode[(normal, code)] = block;
                }
            }
        }
        for (var start = 0; start < blocks.Count;)
        {
            var end = start;
            var group = new List<BoqItem>();
            // End can grow while the group is scanned, pulling in every block up to the last one
            // sharing a document or code with any block already in it.
            for (var block = start; block <= end; block++)
            {
                token.ThrowIfCancellationRequested();
                var item = blocks[block];
                foreach (var document in item.Documents)
                {
                    if (wholeDocuments.Contains(document))
                    {
                        end = Math.Max(end, lastDocument[document]);
                    }
                    else
                    {
                        var normal = document.ToUpperInvariant();
                        // Codes is non-null here because a document with any unpaged block is in
                        // wholeDocuments.
                        foreach (var code in item.Codes!)
                        {
                            end = Math.Max(end, lastCode[(normal, code)]);
                        }
                    }
                }
                foreach (var row in Read(item))
                {
                    // Connects the imported graph cardinality to cancellation
                    // without rereading every committed row.
                    if ((group.Count & 255) == 0) OperationExecution.Checkpoint(token);
                    group.Add(row);
                }
            }
            yield return group;
            start = end + 1;
        }
    }

    public void Dispose()
    {
        store?.Dispose();
        blocks.Clear();
        edits.Clear();
    }
}
