/*
 * Shows a worksheet with a known row count in WPF item controls without loading every row. Each
 * row starts as a placeholder token and is swapped for a BoqItem once a block of rows around the
 * latest requested position has been read from the store. GetItemAt and enumeration return only
 * what is cached. Realized, called as rows appear, drives Request, which merges calls into one
 * dispatcher-queued loop that reads a block, fills the cache, raises Replace notifications and
 * trims rows outside the block. The async helpers read the store directly for single rows and
 * pricing lists, and the file also holds an attachment row control and a text-direction converter.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using RenriRio.Infrastructure.Persistence;

namespace RenriRio.Wpf.Controls;

/// <summary>
/// Stands for a row that is not loaded yet. One instance per position is kept in tokens so IndexOf
/// can recognise it by reference, and its QsViewportKind of 3 equals EmptyKind.
/// </summary>
internal sealed record QsRowToken(int Position) { public int QsViewportKind => 3; }

internal sealed class QsWorksheetView : CollectionView, IEditableCollectionView, IDisposable
{
    private readonly QsWorksheetStore store;
    private readonly Func<Guid, BoqItem?> resolve;
    private readonly Dispatcher dispatcher;
    private readonly int count;
    private readonly QsRowToken[] tokens;
    private readonly CancellationTokenSource lifetime = new();
    private readonly Dictionary<int, BoqItem> cache = new();
    private readonly Dictionary<Guid, int> itemPositions = new();
    /// <summary>
    /// Positions whose token has been realized by a container. Only these get a Replace
    /// notification when their row loads, so rows that were never shown are filled silently.
    /// </summary>
    private readonly HashSet<int> placeholders = new();
    /// <summary>
    /// Stamped on every row this instance tags, so IndexOf accepts a non-item row only if this view
    /// produced it.
    /// </summary>
    private readonly Guid generation = Guid.NewGuid();
    /// <summary>
    /// queued means a load callback is waiting on the dispatcher and loading means one is running;
    /// together they keep at most one load loop alive. requested holds the newest wanted row, and
    /// windowStart and windowEnd hold the last block applied.
    /// </summary>
    private bool queued, loading, disposed;
    private int requested, windowStart, windowEnd;
    private const int PageSize = 80;
    private const int ItemKind = 0;
    private const int EmptyKind = 3;

    public int ResidentRows => cache.Count;
    public int BatchReads { get; private set; }
    public long ItemRequests { get; private set; }
    public long EnumeratedRows { get; private set; }
    public event Action<Exception>? LoadFailed;

    public QsWorksheetView(QsWorksheetStore store, int count, Func<Guid, BoqItem?> resolve, Dispatcher dispatcher) : base(Array.Empty<BoqItem>())
    {
        this.store = store; this.count = count; this.resolve = resolve; this.dispatcher = dispatcher;
        // Tokens are created up front, so GetItemAt returns the same placeholder object for a
        // position on every call until that row is cached.
        tokens = Enumerable.Range(0, count).Select(i => new QsRowToken(i)).ToArray();
    }
    public override bool MoveCurrentTo(object? item) => MoveCurrentToPosition(item == null ? -1 : IndexOf(item));
    public override bool MoveCurrentToPosition(int position)
    {
        // position equal to count is accepted and, like -1, leaves no current item.
        if (position < -1 || position > count) throw new ArgumentOutOfRangeException(nameof(position));
        object? item = position >= 0 && position < count ? GetItemAt(position) : null;
        // Selecting the same position and object again raises no events.
        if (CurrentPosition == position && ReferenceEquals(CurrentItem, item)) return item != null;
        var e = new CurrentChangingEventArgs(); OnCurrentChanging(e); if (e.Cancel) return false;
        SetCurrent(item, position, count); OnCurrentChanged();
        OnPropertyChanged(new(nameof(CurrentItem))); OnPropertyChanged(new(nameof(CurrentPosition)));
        OnPropertyChanged(new(nameof(IsCurrentBeforeFirst))); OnPropertyChanged(new(nameof(IsCurrentAfterLast)));
        return item != null;
    }
    public override int Count => count; public override bool IsEmpty => count == 0;
    public override bool CanFilter => false; public override bool CanGroup => false; public override bool CanSort => false;
    public override object GetItemAt(int index)
    {
        // Counted before the range check, so out-of-range calls are counted too.
        ItemRequests++;
        if (index < 0 || index >= count) throw new ArgumentOutOfRangeException(nameof(index));
        return cache.TryGetValue(index, out var item) ? item : tokens[index];
    }
    public void Realized(object item)
    {
        if (item is QsRowToken token) { placeholders.Add(token.Position); Request(token.Position); return; }
        // A loaded row asks for more only when it is within 32 rows of the block end, or of the
        // block start when the block does not begin at 0. For block 160..399, rows 368 and above
        // or below 192 trigger a request, so the next block loads before tokens show.
        if (item is BoqItem b && IndexOf(b) is var i && i >= 0 && (i >= windowEnd - 32 || (windowStart > 0 && i < windowStart + 32))) Request(i);
    }

    /// <summary>
    /// Tokens match by reference to this view's array entry. Item rows match through itemPositions
    /// only while resolve still returns the same object, and other rows match by generation and
    /// their stored position.
    /// </summary>
    public override int IndexOf(object? item) =>
        disposed ? -1 :
        item is QsRowToken t && t.Position >= 0 && t.Position < count && ReferenceEquals(tokens[t.Position], t) ? t.Position :
        item is BoqItem b && b.QsViewportKind == ItemKind && itemPositions.TryGetValue(b.Id, out var i) && ReferenceEquals(resolve(b.Id), b) ? i :
        item is BoqItem b2 && b2.QsViewportKind != ItemKind && b2.QsViewportGeneration == generation ? b2.QsViewportPosition : -1;
    public override bool Contains(object? item) => IndexOf(item) >= 0;
    /// <summary>
    /// Yields cached rows or tokens and never starts a load, so enumerating the whole view reads
    /// nothing from the store.
    /// </summary>
    protected override System.Collections.IEnumerator GetEnumerator()
    {
        for (int i = 0; i < count; i++)
        {
            EnumeratedRows++;
            yield return cache.TryGetValue(i, out var item) ? item : tokens[i];
        }
    }
    protected override void RefreshOverride()
    {
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        OnPropertyChanged(new(nameof(Count))); OnPropertyChanged(new(nameof(IsEmpty)));
    }

    private void Request(int index)
    {
        if (disposed) return;
        // Only the newest index is kept; a request made while a load is queued or running replaces
        // the earlier one instead of queuing another.
        requested = index;
        if (queued || loading) return;
        queued = true;
        dispatcher.BeginInvoke(async () =>
        {
            queued = false;
            if (disposed) return;
            loading = true;
            try
            {
                do
                {
                    int center = requested;
                    // The block starts one page before the requested row's page and spans three
                    // pages. For center 250: 250/80*80 = 240, minus 80 gives 160, so rows 160..399
                    // are read. For center 50, the start is clamped to 0.
                    int start = Math.Max(0, center /PageSize*PageSize - PageSize);
                    var page = await store.ReadAsync(start, PageSize * 3, lifetime.Token);
                    BatchReads++;
                    if (disposed) return;
                    // If the target moved while reading, the page is dropped; continue jumps to
                    // the while test, so a block around the newer row is read next.
                    if (requested < start || requested >= start + PageSize * 3) continue;
                    windowStart = start; windowEnd = start + PageSize * 3;
                    int notifications = 0;
                    foreach (var r in page)
                    {
                        // The previous object must be captured before the cache entry is
                        // overwritten, because the Replace notification needs both.
                        object? old = cache.TryGetValue(r.Position, out var value) ? value : tokens[r.Position];
                        // Non-item rows get a fresh BoqItem that only carries the row's title and
                        // description. Item rows that resolve to null are skipped and stay tokens.
                        BoqItem? item = r.Kind == ItemKind ? resolve(r.ItemId) : new BoqItem();
                        if (item == null) continue;
                        item.QsViewportKind = r.Kind; item.QsViewportPosition = r.Position; item.QsViewportGeneration = generation;
                        item.QsViewportFamilyKey = r.FamilyKey; item.QsViewportTitle = r.Title; item.QsViewportDescription = r.Description; item.TenderSequence = r.Number;
                        cache[r.Position] = item; if (r.Kind == ItemKind) itemPositions[item.Id] = r.Position;
                        if (placeholders.Remove(r.Position))
                        {
                            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, item, old, r.Position));
                            // Yields to the dispatcher after every fourth notification so the UI
                            // stays responsive; disposal during the yield is checked right after.
                            if (++notifications % 4 == 0) await Dispatcher.Yield(DispatcherPriority.Background);
                            if (disposed) return;
                        }
                    }
                    // Trims around requested, which can be newer than the center used for this
                    // read.
                    Trim(requested);
                    // The loop ends once the latest requested row falls inside the block just
                    // read. A newer request outside it keeps it reading.
                    if (requested >= start && requested < start + PageSize * 3) break;
                } while (!disposed);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (!disposed) LoadFailed?.Invoke(ex); }
            finally { loading = false; }
        }, DispatcherPriority.Background);
    }
    private void Trim(int center)
    {
        // Uses the same block formula as the load loop. The item being edited is never evicted, so
        // an edit in progress keeps its object.
        int start = Math.Max(0, center / PageSize * PageSize - PageSize), end = start + PageSize * 3;
        foreach (int key in cache.Keys.Where(k => k < start || k >= end).ToArray())
        {
            if (!ReferenceEquals(cache[key], CurrentEditItem)) { cache.Remove(key); placeholders.Remove(key); }
        }
    }
    public IReadOnlyList<BoqItem> LoadedItems => cache.Where(p => p.Value.QsViewportKind == ItemKind).OrderBy(p => p.Key).Select(p => p.Value).ToArray();
    public async Task<BoqItem?> ItemAtAsync(int position, CancellationToken token = default)
    {
        if (disposed || position < 0 || position >= count) return null;
        // A cached row is reused unless it is an EmptyKind row, which is read again.
        if (cache.TryGetValue(position, out var cached) && cached.QsViewportKind != EmptyKind) return cached;
        // Linked so that either the caller's token or Dispose cancels the read.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
        var page = await store.ReadAsync(position, 1, linked.Token);
        if (disposed) return null;
        var record = page.FirstOrDefault();
        if (record == null) return null;
        var item = record.Kind == ItemKind ? resolve(record.ItemId) : new BoqItem();
        if (item == null) return null;
        item.QsViewportKind = record.Kind;
        item.QsViewportPosition = position;
        item.QsViewportGeneration = generation;
        item.QsViewportFamilyKey = record.FamilyKey;
        item.QsViewportTitle = record.Title;
        item.QsViewportDescription = record.Description;
        item.TenderSequence = record.Number;
        object old = cache.TryGetValue(position, out var value) ? value : tokens[position];
        cache[position] = item;
        placeholders.Remove(position);
        // Trimming around this position can evict the block currently shown by scrolling.
        Trim(position);
        if (record.Kind == ItemKind) itemPositions[item.Id] = position;
        // Raised even when the row was never realized, unlike the load loop.
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, item, old, position));
        return item;
    }
    public async Task<BoqItem?> EnsureItemAsync(Guid id)
    {
        int? position = await store.FindPositionAsync(id, lifetime.Token);
        return position == null ? null : await ItemAtAsync(position.Value, lifetime.Token);
    }
    public async Task<List<BoqItem>> PricingRowsAsync(int start, int required, CancellationToken token = default)
    {
        var result = new List<BoqItem>(); int offset = start;
        // Reads the store in 240-row blocks from start and ignores the cache. Non-item rows and
        // rows that resolve to null are skipped until required items are found or the row count is
        // passed.
        while (offset < count && result.Count < required)
        {
            var page = await store.ReadAsync(offset, PageSize * 3, token);
            foreach (var r in page)
            {
                if (r.Kind == ItemKind && resolve(r.ItemId) is { } item) result.Add(item);
                // This break leaves only the inner loop; the while condition then ends the outer
                // one.
                if (result.Count == required) break;
            }
            offset += PageSize * 3;
        }
        return result;
    }
    public async Task<List<BoqItem>> PricingRowsAtAsync(int[] positions)
    {
        var rows = new List<BoqItem>();
        if (disposed || positions.Length == 0) return rows;
        var wanted = positions.ToHashSet();
        // Each distinct page is read once, in ascending order. Positions 5, 170 and 90 read pages
        // 0, 1 and 2, so results follow store order rather than input order, and duplicate
        // positions yield one row.
        foreach (var chunk in positions.Select(i => i / PageSize).Distinct().Order())
        {
            foreach (var r in await store.ReadAsync(chunk * PageSize, PageSize, lifetime.Token))
                if (wanted.Contains(r.Position) && r.Kind == ItemKind && resolve(r.ItemId) is { } item) rows.Add(item);
        }
        return rows;
    }

    public bool CanAddNew => false; public bool CanCancelEdit => true; public bool CanRemove => false;
    public object? CurrentAddItem => null;
    public object? CurrentEditItem { get; private set; }
    public bool IsAddingNew => false; public bool IsEditingItem => CurrentEditItem != null;
    public NewItemPlaceholderPosition NewItemPlaceholderPosition { get; set; }
    public object AddNew() => throw new NotSupportedException();
    public void CancelNew() { }
    public void CommitNew() { }
    public void EditItem(object item)
    {
        // Only item rows can become the edit item; any other object is ignored and IsEditingItem
        // stays false.
        if (item is BoqItem poolItem && poolItem.QsViewportKind == ItemKind) CurrentEditItem = item;
    }
    public void CancelEdit() => CurrentEditItem = null;
    public void CommitEdit() => CurrentEditItem = null;
    public void Remove(object item) => throw new NotSupportedException();
    public void RemoveAt(int index) => throw new NotSupportedException();
    public void Dispose()
    {
        // Repeated calls do nothing. After the first call, IndexOf returns -1 and pending loads
        // stop at their next disposed check or cancellation.
        if (disposed) return;
        disposed = true;
        lifetime.Cancel();
        cache.Clear(); placeholders.Clear(); itemPositions.Clear();
    }
}

public sealed class QuotationAttachmentRow : Border
{
    public static readonly RoutedEvent ActionsRequestedEvent = EventManager.RegisterRoutedEvent(
        "ActionsRequested", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(QuotationAttachmentRow));

    public QuotationAttachmentRow()
    {
        HorizontalAlignment = HorizontalAlignment.Stretch;
        Margin = new Thickness(0, 3, 0, 3);
        Padding = new Thickness(8);
        CornerRadius = new CornerRadius(7);
        BorderThickness = new Thickness(1);
        BorderBrush = new SolidColorBrush(Color.FromRgb(213, 223, 236));
        Background = Brushes.White;
        // The content is rebuilt from scratch each time the DataContext changes.
        DataContextChanged += (_, _) => Build();
    }

    private void Build()
    {
        // When the new DataContext is not an RfqAttachment, the previously built content stays in
        // place.
        if (DataContext is not RfqAttachment attachment) return;
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(35) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(31) });
        // For example, "report.xlsx" gives "XLSX", and a file name without an extension gives an
        // empty badge.
        string extension = Path.GetExtension(attachment.FileName).TrimStart('.').ToUpperInvariant();
        var badge = new Border
        {
            CornerRadius = new CornerRadius(4),
            Background = new SolidColorBrush(extension == "PDF" ? Color.FromRgb(225, 65, 65)
                : extension.StartsWith("XLS") ? Color.FromRgb(28, 157, 93) : Color.FromRgb(58, 112, 201)),
            Width = 27,
            Height = 34,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = extension.Length > 4 ? extension.Substring(0, 4) : extension,
                Foreground = Brushes.White,
                FontWeight = FontWeights.SemiBold,
                FontSize = 8,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        grid.Children.Add(badge);

        var meta = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5, 0, 7, 0), FlowDirection = FlowDirection.LeftToRight };
        meta.Children.Add(new TextBlock
        {
            Text = attachment.FileName,
            ToolTip = attachment.Path,
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 34,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold
        });
        meta.Children.Add(new TextBlock
        {
            Text = (attachment.FileSizeBytes >= 1048576
                ? $"{attachment.FileSizeBytes / 1048576.0:0.0} MB"
                : $"{attachment.FileSizeBytes / 1024.0:0.#} KB") + " · " + extension,
            FontSize = 10,
            Foreground = new SolidColorBrush(Color.FromRgb(89, 106, 133)),
            Margin = new Thickness(0, 3, 0, 0)
        });
        Grid.SetColumn(meta, 1);
        grid.Children.Add(meta);

        var menu = new Button
        {
            Content = "···",
            Style = TryFindResource("QcMailTool") as Style,
            Tag = "QcKeepStyle",
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(3),
            ToolTip = "Attachment actions / إجراءات المرفق"
        };
        // The event bubbles up from this row with the row as its source, so a parent can handle
        // every attachment row in one place.
        menu.Click += (_, _) => RaiseEvent(new RoutedEventArgs(ActionsRequestedEvent, this));
        Grid.SetColumn(menu, 2);
        grid.Children.Add(menu);
        Child = grid;
    }
}

public sealed class QuotationTextDirection : System.Windows.Data.IValueConverter
{
    public static readonly QuotationTextDirection Instance = new();
    /// <summary>
    /// Only the first letter decides. Digits, spaces and punctuation are skipped, and text with no
    /// letters is left-to-right.
    /// </summary>
    public static FlowDirection Of(string? text)
    {
        string value = text ?? "";
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (!char.IsLetter(c)) continue;
            // These ranges cover right-to-left scripts such as Hebrew and Arabic, including the
            // Arabic presentation forms.
            bool right = c is >= '\u0590' and <= '\u08FF' or >= '\uFB1D' and <= '\uFEFF';
            if (right) return FlowDirection.RightToLeft;
            return FlowDirection.LeftToRight;
        }
        return FlowDirection.LeftToRight;
    }
    public object Convert(object? value, Type type, object? parameter, System.Globalization.CultureInfo culture) => Of(value?.ToString());
    /// <summary>
    /// Binding.DoNothing makes WPF skip any update back to the source.
    /// </summary>
    public object ConvertBack(object? value, Type type, object? parameter, System.Globalization.CultureInfo culture) => System.Windows.Data.Binding.DoNothing;
}
