/*
 * Spills a sequence of rows to a temporary file as Brotli-compressed JSON pages and returns a
 * read-only list that decompresses pages only when they are needed. Freeze splits the source into
 * pages sized from current memory headroom and appends them to one lazily opened file under a
 * shared lock. For each page it records the offset, length, row count and SHA-256 hash. Reads take
 * the same lock to seek and copy bytes, then check the hash and row count outside it. Once the
 * store is disposed, any further freeze or read throws ObjectDisposedException.
 */
using System.Buffers;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RenriRio.Infrastructure.Persistence;

internal sealed class TemporaryRowStore(bool shareRepeatedText = false) : IDisposable
{
    private static readonly JsonSerializerOptions Options = ScratchOptions();

    /// <summary>
    /// Interns strings of up to 512 characters in a fixed table keyed by ordinal hash, so identical
    /// values in the same store share one instance. When two different values land in one slot, the
    /// newer value replaces the older.
    /// </summary>
    private sealed class RepeatedSourceText : System.Text.Json.Serialization.JsonConverter<string>
    {
        /// <summary>
        /// The length must stay a power of two, because the slot index is the hash masked with
        /// length minus one.
        /// </summary>
        private readonly string[] slots = new string[8192];

        private string ReadValue(ref Utf8JsonReader reader)
        {
            var value = reader.GetString();
            if (value.Length == 0) return string.Empty;
            if (value.Length > 512) return value;
            // The mask keeps the index within 0..8191, even for negative hash codes.
            var slot = StringComparer.Ordinal.GetHashCode(value) & (slots.Length - 1);
            var current = slots[slot];
            // A hit returns the cached instance, so the string just read can be collected.
            if (string.Equals(current, value, StringComparison.Ordinal)) return current;
            slots[slot] = value;
            return value;
        }

        public override string Read(
            ref Utf8JsonReader reader,
            Type type,
            JsonSerializerOptions options) => ReadValue(ref reader);

        public override string ReadAsPropertyName(
            ref Utf8JsonReader reader,
            Type type,
            JsonSerializerOptions options) => ReadValue(ref reader);

        public override void Write(
            Utf8JsonWriter writer,
            string value,
            JsonSerializerOptions options) =>
            writer.WriteStringValue(value);

        public override void WriteAsPropertyName(
            Utf8JsonWriter writer,
            string value,
            JsonSerializerOptions options) =>
            writer.WritePropertyName(value);
    }

    private FileStream? file;
    private readonly object gate = new();
    /// <summary>
    /// Chosen once per store; with sharing on, each store gets its own options copy and therefore
    /// its own intern table.
    /// </summary>
    private readonly JsonSerializerOptions readOptions = CreateReadOptions(shareRepeatedText);
    private bool disposed;

    /// <summary>
    /// Begin creates the store on its first call and returns the same store after that.
    /// TransferToProject drops the reference without disposing it, so Dispose only closes a store
    /// that was never handed on.
    /// </summary>
    internal sealed class PendingHistory : IDisposable
    {
        private TemporaryRowStore? pending;

        public TemporaryRowStore Begin() => pending ??= new(false);

        public void TransferToProject() => pending = null;

        public void Dispose() => pending?.Dispose();
    }

    /// <summary>
    /// Taking the gate means the file cannot be closed in the middle of a page write or read.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            disposed = true;
            file?.Dispose();
        }
    }

    /// <summary>
    /// A GUID name with CreateNew gives each store its own file. DeleteOnClose removes the file
    /// when the stream is disposed.
    /// </summary>
    private static FileStream Open()
    {
        var path = Path.Combine(
            Path.GetTempPath(),
            $"mepx-rows-{Guid.NewGuid():N}.tmp");
        return new FileStream(
            path,
            FileMode.CreateNew,
            FileAccess.ReadWrite,
            FileShare.None,
            4096,
            FileOptions.DeleteOnClose | FileOptions.RandomAccess);
    }

    /// <summary>
    /// Uses the smaller of two margins: remaining managed-heap headroom and the distance to the
    /// high-load threshold. For example, 1 GiB free gives 256 rows per page, 3 GiB gives 512, and
    /// anything under 512 MiB, including a negative margin, gives 64.
    /// </summary>
    internal static int PageCapacity()
    {
        var memory = GC.GetGCMemoryInfo();
        var available = Math.Min(
            memory.TotalAvailableMemoryBytes - GC.GetTotalMemory(false),
            memory.HighMemoryLoadThresholdBytes - memory.MemoryLoadBytes);
        if (available >= 512L * 1024 * 1024)
            return available < 2048L * 1024 * 1024 ? 256 : 512;
        return 64;
    }

    public IReadOnlyList<T> Freeze<T>(
        IEnumerable<T> source,
        CancellationToken token)
    {
        var pages = new List<Page>();
        var count = 0;
        // Chunk fills every page except the last to exactly this size, which lets Rows locate a
        // row by division.
        var capacity = PageCapacity();
        token.ThrowIfCancellationRequested();
        foreach (var pageItems in source.Chunk(capacity))
        {
            token.ThrowIfCancellationRequested();
            using var memory = new MemoryStream();
            // leaveOpen keeps the memory stream usable after the Brotli stream is disposed, and
            // that dispose flushes the final compressed block.
            using (var brotli = new BrotliStream(
                memory,
                CompressionLevel.Fastest,
                true))
                JsonSerializer.Serialize(brotli, pageItems, Options);
            // GetBuffer avoids a copy; the span is cut to Length because the buffer can be larger
            // than the data.
            var bytes = memory.GetBuffer().AsSpan(0, checked((int)memory.Length));
            lock (gate)
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                file ??= Open();
                // Reads move the position, so it must be reset to the end before each append.
                file.Position = file.Length;
                pages.Add(new(
                    file.Position,
                    bytes.Length,
                    pageItems.Length,
                    SHA256.HashData(bytes)));
                file.Write(bytes);
            }
            // checked makes a total above int.MaxValue throw instead of wrapping.
            count = checked(count + pageItems.Length);
        }
        // The list keeps a reference to this store and works only while the store is undisposed.
        return new Rows<T>(this, [.. pages], count, capacity);
    }

    /// <summary>
    /// Only the seek and copy happen under the lock. Hashing and decompression run outside it, so
    /// concurrent readers overlap.
    /// </summary>
    private T[] Read<T>(Page page)
    {
        var compressed = new byte[page.Bytes];
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // file is non-null here because a page exists only after a write has opened the file.
            file!.Position = page.Offset;
            file.ReadExactly(compressed);
        }
        if (!CryptographicOperations.FixedTimeEquals(
            SHA256.HashData(compressed),
            page.Hash))
            throw new InvalidDataException(
                "Temporary BOQ storage failed its integrity check.");
        using var memory = new MemoryStream(compressed, false);
        using var brotli = new BrotliStream(
            memory,
            CompressionMode.Decompress);
        var items = JsonSerializer.Deserialize<T[]>(brotli, readOptions);
        // A page must decode to exactly as many rows as were written into it.
        if (items is null || items.Length != page.Count)
            throw new InvalidDataException(
                "Temporary BOQ storage returned an incomplete page.");
        return items;
    }

    /// <summary>
    /// For BoqItem only, the resolver first adds "_runtime_" properties for auto-properties marked
    /// JsonIgnore Always, so those values survive the round trip. It then omits settable properties
    /// whose value is an empty string or empty list when a fresh BoqItem has that same empty
    /// default. Finally it stores the attribute dictionaries' comparers as a bitmask.
    /// </summary>
    private static JsonSerializerOptions ScratchOptions()
    {
        var resolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver();
        resolver.Modifiers.Add(info =>
        {
            if (info.Type != typeof(RenriRio.Core.Domain.BoqItem)) return;
            var template = new RenriRio.Core.Domain.BoqItem();
            foreach (var property in typeof(RenriRio.Core.Domain.BoqItem).GetProperties()
                .Where(p => p.GetMethod?.IsPublic == true &&
                    p.SetMethod?.IsPublic == true &&
                    Attribute.IsDefined(p.GetMethod, typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute)) &&
                    Attribute.GetCustomAttribute(p, typeof(System.Text.Json.Serialization.JsonIgnoreAttribute))
                        is System.Text.Json.Serialization.JsonIgnoreAttribute { Condition: System.Text.Json.Serialization.JsonIgnoreCondition.Always }))
            {
                var shadow = info.CreateJsonPropertyInfo(
                    property.PropertyType, "_runtime_" + property.Name);
                shadow.Get = property.GetValue;
                shadow.Set = property.SetValue;
                var initial = property.GetValue(template);
                // A value equal to a new BoqItem's default is skipped; reading it back leaves that
                // same default in place.
                shadow.ShouldSerialize = (_, value) => !Equals(initial, value);
                info.Properties.Add(shadow);
            }
            foreach (var property in info.Properties.Where(
                p => p.Get is not null && p.Set is not null && p.ShouldSerialize is null))
            {
                var value = property.Get!(template);
                // Omitting the value is safe because deserialization starts from a new BoqItem,
                // which already holds the empty value.
                if (value is string empty && empty.Length == 0)
                    property.ShouldSerialize = (_, value) => value is not string text || text.Length != 0;
                else if (value is System.Collections.IList emptyList && emptyList.Count == 0)
                    property.ShouldSerialize = (_, value) => value is not System.Collections.IList list || list.Count != 0;
            }
            // The comparer is not written to JSON, so this stores 1 for a case-insensitive
            // KnowledgeAttributes and 2 for a case-insensitive MepTechnicalAttributes; both
            // together give 3.
            var comparerShadow = info.CreateJsonPropertyInfo(
                typeof(int), "_attributeComparers");
            comparerShadow.Get = owner =>
            {
                var item = (RenriRio.Core.Domain.BoqItem)owner;
                int mode = 0;
                if (Equals(item.KnowledgeAttributes.Comparer, StringComparer.OrdinalIgnoreCase)) mode |= 1;
                if (Equals(item.MepTechnicalAttributes.Comparer, StringComparer.OrdinalIgnoreCase)) mode |= 2;
                return mode;
            };
            // This property is added last, so it is written after the dictionaries and read after
            // their entries are filled. The copies therefore keep every entry under the restored
            // comparer.
            comparerShadow.Set = (owner, value) =>
            {
                var item = (RenriRio.Core.Domain.BoqItem)owner;
                var mode = (int)value!;
                if ((mode & 1) != 0)
                    item.KnowledgeAttributes = new Dictionary<string, string>(item.KnowledgeAttributes, StringComparer.OrdinalIgnoreCase);
                if ((mode & 2) != 0)
                    item.MepTechnicalAttributes = new Dictionary<string, string>(item.MepTechnicalAttributes, StringComparer.OrdinalIgnoreCase);
            };
            info.Properties.Add(comparerShadow);
        });
        return new() { TypeInfoResolver = resolver };
    }

    /// <summary>
    /// Row i lives on page i / capacity at slot i % capacity. For example, with capacity 256, row
    /// 600 is on page 2 at slot 88. Each indexer call decompresses a whole page.
    /// </summary>
    private sealed class Rows<T>(
        TemporaryRowStore owner,
        Page[] pages,
        int count,
        int capacity) : IReadOnlyList<T>, ITemporaryRows
    {
        public int Count => count;
        public T this[int index] => index < 0 || index >= count ?
            throw new ArgumentOutOfRangeException(nameof(index)) :
            owner.Read<T>(pages[index / capacity])[index % capacity];

        /// <summary>
        /// The delegate caches the last decoded page, so a sequential scan decompresses each page
        /// once. Each call returns a separate cache.
        /// </summary>
        internal Func<int, T> OpenReader()
        {
            var pageIndex = -1;
            T[] current = [];
            return index =>
            {
                // The unsigned cast rejects negative indexes and indexes past the end in one
                // comparison.
                if ((uint)index >= (uint)count)
                    throw new ArgumentOutOfRangeException(nameof(index));
                var nextPage = index / capacity;
                if (nextPage != pageIndex)
                {
                    current = owner.Read<T>(pages[nextPage]);
                    pageIndex = nextPage;
                }
                return current[index % capacity];
            };
        }

        /// <summary>
        /// Only one decoded page is held at a time while enumerating.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            foreach (var page in pages)
                foreach (var row in owner.Read<T>(page))
                    yield return row;
        }
        System.Collections.IEnumerator
            System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Hash covers the compressed bytes exactly as stored in the file.
    /// </summary>
    private readonly record struct Page(
        long Offset,
        int Bytes,
        int Count,
        byte[] Hash);

    /// <summary>
    /// Stored rows get the page-caching reader; any other list falls back to its own indexer.
    /// </summary>
    internal static Func<int, RenriRio.Core.Domain.WorkbookRow> WorkbookReader(
        IReadOnlyList<RenriRio.Core.Domain.WorkbookRow> rows) =>
        rows is Rows<RenriRio.Core.Domain.WorkbookRow> values
            ? values.OpenReader()
            : index => rows[index];

    /// <summary>
    /// With sharing off, the store uses the static options directly, without making a copy.
    /// </summary>
    private static JsonSerializerOptions CreateReadOptions(bool shareRepeatedText)
    {
        if (!shareRepeatedText) return Options;
        var shared = new JsonSerializerOptions(Options);
        shared.Converters.Add(new RepeatedSourceText());
        return shared;
    }
}
