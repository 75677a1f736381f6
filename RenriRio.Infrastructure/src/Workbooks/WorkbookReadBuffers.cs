using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Persistence;

namespace RenriRio.Infrastructure.Workbooks;

/// <summary>
/// Shared strings of one workbook package. A large table (8 MiB or more of XML) pools repeated
/// strings so equal texts share one instance.
/// </summary>
internal sealed class SharedStringTable(bool large) : IReadOnlyList<string>, IDisposable
{
    private List<string> values = new();
    private Dictionary<string, string>? pool = large ? new(StringComparer.Ordinal) : null;

    public int Count => values.Count;
    public string this[int index] => values[index];

    public void Add(string value)
    {
        if (pool is not null)
        {
            if (pool.TryGetValue(value, out var existing)) value = existing;
            else pool[value] = value;
        }
        values.Add(value);
    }

    public IEnumerator<string> GetEnumerator() => values.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose()
    {
        values = new();
        pool = null;
    }
}

/// <summary>
/// Collects the rows of each sheet read. A sheet that grows past the in-memory limit is moved page
/// by page into a temporary row store; the store lives on with the returned rows once the read is
/// completed and is deleted when a failed read disposes the buffer.
/// </summary>
internal sealed class WorkbookRowBuffer : IDisposable
{
    private readonly int spillAfter = TemporaryRowStore.PageCapacity() * 16;
    private TemporaryRowStore? store;
    private bool completed;

    public SheetRows StartSheet(CancellationToken token) => new(this, token);

    public void Complete() => completed = true;

    public void Dispose()
    {
        if (!completed) store?.Dispose();
    }

    internal sealed class SheetRows(WorkbookRowBuffer owner, CancellationToken token)
    {
        private readonly List<WorkbookRow> pending = new();
        private readonly List<IReadOnlyList<WorkbookRow>> frozen = new();

        public void Add(WorkbookRow row)
        {
            pending.Add(row);
            if (pending.Count < owner.spillAfter) return;
            owner.store ??= new TemporaryRowStore(true);
            frozen.Add(owner.store.Freeze(pending, token));
            pending.Clear();
        }

        public IReadOnlyList<WorkbookRow> Finish()
        {
            if (frozen.Count == 0) return pending.ToArray();
            if (pending.Count > 0) frozen.Add(owner.store!.Freeze(pending, token));
            return frozen.Count == 1 ? frozen[0] : owner.store!.Freeze(frozen.SelectMany(rows => rows), token);
        }
    }
}
