// Stand-in for the Godot 4 engine (not the engine's code): Godot.Collections.Array and Dictionary as plain lists.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Godot.Collections;

public sealed class Array : IList<Variant>, System.IDisposable
{
    internal readonly List<Variant> Items = new();
    public Array() { }
    public Array(IEnumerable<Variant> items) { Items.AddRange(items); }
    public Variant this[int index] { get => Items[index]; set => Items[index] = value; }
    public int Count => Items.Count;
    public bool IsReadOnly => false;
    public Error Resize(int size)
    {
        if (size < Items.Count) Items.RemoveRange(size, Items.Count - size);
        while (Items.Count < size) Items.Add(default);
        return Error.Ok;
    }
    public void Add(Variant item) => Items.Add(item);
    public void Clear() => Items.Clear();
    public bool Contains(Variant item) => Items.Contains(item);
    public void CopyTo(Variant[] array, int arrayIndex) => Items.CopyTo(array, arrayIndex);
    public int IndexOf(Variant item) => Items.IndexOf(item);
    public void Insert(int index, Variant item) => Items.Insert(index, item);
    public bool Remove(Variant item) => Items.Remove(item);
    public void RemoveAt(int index) => Items.RemoveAt(index);
    public IEnumerator<Variant> GetEnumerator() => Items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    /// <summary>
    /// Dispose does nothing here, while Godot's frees the native array.
    /// </summary>
    public void Dispose() { }
}

public sealed class Array<T> : IList<T>, System.IDisposable
{
    readonly List<T> _items = new();
    public Array() { }
    public Array(IEnumerable<T> items) { _items.AddRange(items); }
    public T this[int index] { get => _items[index]; set => _items[index] = value; }
    public int Count => _items.Count;
    public bool IsReadOnly => false;
    public void Add(T item) => _items.Add(item);
    public void Clear() => _items.Clear();
    public bool Contains(T item) => _items.Contains(item);
    public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
    public int IndexOf(T item) => _items.IndexOf(item);
    public void Insert(int index, T item) => _items.Insert(index, item);
    public bool Remove(T item) => _items.Remove(item);
    public void RemoveAt(int index) => _items.RemoveAt(index);
    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public void Dispose() { }
    /// <summary>
    /// The conversion copies the items into a new Array, so edits to the result don't reach this
    /// Array&lt;T&gt;. Godot's conversion returns the same underlying array.
    /// </summary>
    public static implicit operator Array(Array<T> a) => new(a._items.Select(Variant.From));
}

public sealed class Dictionary : IDictionary<Variant, Variant>, System.IDisposable
{
    readonly Dictionary<Variant, Variant> _d = new();
    public Variant this[Variant key] { get => _d[key]; set => _d[key] = value; }
    public ICollection<Variant> Keys => _d.Keys;
    public ICollection<Variant> Values => _d.Values;
    public int Count => _d.Count;
    public bool IsReadOnly => false;
    public void Add(Variant key, Variant value) => _d.Add(key, value);
    public void Add(KeyValuePair<Variant, Variant> item) => _d.Add(item.Key, item.Value);
    public void Clear() => _d.Clear();
    public bool Contains(KeyValuePair<Variant, Variant> item) => _d.Contains(item);
    public bool ContainsKey(Variant key) => _d.ContainsKey(key);
    public void CopyTo(KeyValuePair<Variant, Variant>[] array, int arrayIndex) => ((ICollection<KeyValuePair<Variant, Variant>>)_d).CopyTo(array, arrayIndex);
    public bool Remove(Variant key) => _d.Remove(key);
    public bool Remove(KeyValuePair<Variant, Variant> item) => _d.Remove(item.Key);
    public bool TryGetValue(Variant key, out Variant value) => _d.TryGetValue(key, out value);
    public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() => _d.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public void Dispose() { }
}
