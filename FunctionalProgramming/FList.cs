using System.Collections;

namespace FunctionalProgramming;

/// <summary>
/// An immutable singly linked list.
/// </summary>
public sealed class FList<T> : IEnumerable<T>
{
    private static readonly FList<T> Empty = new(default!, null);

    private readonly T _head;

    /// <summary>The rest of the list; null only for the empty list.</summary>
    private readonly FList<T>? _tail;

    private FList(T head, FList<T>? tail)
    {
        _head = head;
        _tail = tail;
    }

    /// <summary>Returns a new list with the item in front of this one.</summary>
    public FList<T> AddFirst(T item) => new(item, this);

    /// <inheritdoc />
    public IEnumerator<T> GetEnumerator()
    {
        for (var list = this; list._tail != null; list = list._tail)
            yield return list._head;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>Converts <see cref="FList.Empty"/> to the empty list.</summary>
    public static implicit operator FList<T>(FList.EmptyList _) => Empty;
}

/// <summary>
/// Constructors of <see cref="FList{T}"/>.
/// </summary>
public static class FList
{
    /// <summary>The empty list, which converts to an empty <see cref="FList{T}"/> of any type.</summary>
    public static EmptyList Empty => default;

    /// <summary>A list of the items, in their order.</summary>
    public static FList<T> CreateRange<T>(params T[] items) =>
        Enumerable.Reverse(items).Aggregate((FList<T>)Empty, (list, item) => list.AddFirst(item));

    /// <summary>The type of <see cref="Empty"/>.</summary>
    public readonly struct EmptyList;
}
