/*
 * A read-only list over its own copy of the given values, so later changes to the caller's array
 * do not show through.
 */
using System.Collections;

namespace RenriRio.Core.Domain;

/// <summary>A fixed, read-only list over the values it was given.</summary>
public sealed class EngineeringCollectionView<T> : IReadOnlyList<T>
{
    private readonly T[] _items;

    public EngineeringCollectionView(params T[] items) => _items = [.. items];

    public int Count => _items.Length;
    public T this[int index] => _items[index];
    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
}
