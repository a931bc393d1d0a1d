// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
using System.Collections;

namespace Godot.Collections;

/// <summary>A list of Variants.</summary>
public sealed class Array : IList<Variant>, IReadOnlyList<Variant>
{
    private readonly List<Variant> _items;

    public Array() => _items = new List<Variant>();
    public Array(IEnumerable<Variant> collection) => _items = new List<Variant>(collection);

    public Variant this[int index]
    {
        get => _items[index];
        set => _items[index] = value;
    }

    public int Count => _items.Count;
    /// <summary>
    /// Always false in this stub, which has no read-only mode; Godot's arrays report true after
    /// MakeReadOnly.
    /// </summary>
    public bool IsReadOnly => false;

    public Error Resize(int newSize)
    {
        if (newSize < 0) return Error.InvalidParameter;
        if (newSize < _items.Count) _items.RemoveRange(newSize, _items.Count - newSize);
        while (_items.Count < newSize) _items.Add(default);
        return Error.Ok;
    }

    public Array Duplicate(bool deep = false)
    {
        var copy = new Array();
        foreach (var v in _items)
            copy.Add(deep && v.Obj is Array a ? a.Duplicate(true) : deep && v.Obj is Dictionary d ? d.Duplicate(true) : v);
        return copy;
    }

    public void Add(Variant item) => _items.Add(item);
    public void Clear() => _items.Clear();
    public bool Contains(Variant item) => _items.Contains(item);
    public void CopyTo(Variant[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
    public int IndexOf(Variant item) => _items.IndexOf(item);
    public void Insert(int index, Variant item) => _items.Insert(index, item);
    public bool Remove(Variant item) => _items.Remove(item);
    public void RemoveAt(int index) => _items.RemoveAt(index);
    public IEnumerator<Variant> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A typed list, as the node tree hands out children.</summary>
public sealed class Array<T> : IList<T>, IReadOnlyList<T>
{
    private readonly List<T> _items;

    public Array() => _items = new List<T>();
    public Array(IEnumerable<T> collection) => _items = new List<T>(collection);

    public T this[int index]
    {
        get => _items[index];
        set => _items[index] = value;
    }

    public int Count => _items.Count;
    public bool IsReadOnly => false;

    public void Add(T item) => _items.Add(item);
    public void AddRange(IEnumerable<T> collection) => _items.AddRange(collection);
    public Error Resize(int newSize)
    {
        if (newSize < 0) return Error.InvalidParameter;
        if (newSize < _items.Count) _items.RemoveRange(newSize, _items.Count - newSize);
        while (_items.Count < newSize) _items.Add(default!);
        return Error.Ok;
    }
    public void Clear() => _items.Clear();
    public bool Contains(T item) => _items.Contains(item);
    public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
    public int IndexOf(T item) => _items.IndexOf(item);
    public void Insert(int index, T item) => _items.Insert(index, item);
    public bool Remove(T item) => _items.Remove(item);
    public void RemoveAt(int index) => _items.RemoveAt(index);
    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
