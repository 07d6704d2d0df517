// Stand-in for the Godot engine's C# API: the real engine cannot run here (GodotSharp's types call
// into the native engine, and `new Godot.Collections.Dictionary()` from GodotSharp 4.4.1 ends the
// process with a segfault). Own code written from the callers in src/.
using System.Collections;
using System.Text;

namespace Godot.Collections;

/// <summary>Godot's key comparison: String and StringName are equal by text, other keys are type-strict.</summary>
internal sealed class VariantKeyComparer : IEqualityComparer<Variant>
{
    public static readonly VariantKeyComparer Instance = new();
    public bool Equals(Variant x, Variant y) => x.KeyEquals(y);
    public int GetHashCode(Variant obj) => obj.KeyHash();
}

/// <summary>The shared, insertion-ordered store behind every wrapper of one dictionary.</summary>
internal sealed class DictionaryStore : OrderedDictionary<Variant, Variant>
{
    public DictionaryStore() : base(VariantKeyComparer.Instance) { }
}

internal static class Stringify
{
    internal static string Item(Variant v) => v.VariantType is Variant.Type.String or Variant.Type.StringName ? "\"" + v.AsString() + "\"" : v.ToString();
}

/// <summary>A Godot Dictionary: wrappers share one store, so a change shows through every holder.</summary>
public sealed class Dictionary : IDictionary<Variant, Variant>, IReadOnlyDictionary<Variant, Variant>, IDisposable
{
    internal readonly DictionaryStore Store;
    public Dictionary() => Store = new DictionaryStore();
    internal Dictionary(DictionaryStore store) => Store = store;

    public Variant this[Variant key]
    {
        get => Store.TryGetValue(key, out var value) ? value : throw new KeyNotFoundException($"Key not found: {key}");
        set => Store[key] = value;
    }
    public int Count => Store.Count;
    public bool IsReadOnly => false;

    /// <summary>A new Array holding the keys at the time of the call.</summary>
    public Array Keys { get { var a = new Array(); foreach (var k in Store.Keys) a.Add(k); return a; } }
    public Array Values { get { var a = new Array(); foreach (var v in Store.Values) a.Add(v); return a; } }
    ICollection<Variant> IDictionary<Variant, Variant>.Keys => Keys;
    ICollection<Variant> IDictionary<Variant, Variant>.Values => Values;
    IEnumerable<Variant> IReadOnlyDictionary<Variant, Variant>.Keys => Keys;
    IEnumerable<Variant> IReadOnlyDictionary<Variant, Variant>.Values => Values;

    public void Add(Variant key, Variant value)
    {
        if (!Store.TryAdd(key, value)) throw new ArgumentException("An element with the same key already exists.", nameof(key));
    }
    public void Add(KeyValuePair<Variant, Variant> item) => Add(item.Key, item.Value);
    public void Clear() => Store.Clear();
    public bool ContainsKey(Variant key) => Store.ContainsKey(key);
    public bool Contains(KeyValuePair<Variant, Variant> item) => Store.TryGetValue(item.Key, out var v) && v.KeyEquals(item.Value);
    public bool Remove(Variant key) => Store.Remove(key);
    public bool Remove(KeyValuePair<Variant, Variant> item) => Contains(item) && Store.Remove(item.Key);
    public bool TryGetValue(Variant key, out Variant value) => Store.TryGetValue(key, out value);
    public void CopyTo(KeyValuePair<Variant, Variant>[] array, int arrayIndex) { foreach (var pair in this) array[arrayIndex++] = pair; }

    /// <summary>Shallow copies share nested dictionaries and arrays; deep copies duplicate them.</summary>
    public Dictionary Duplicate(bool deep = false)
    {
        var copy = new Dictionary();
        foreach (var (key, value) in this) copy.Store.Add(key, deep ? Deep(value) : value);
        return copy;
    }
    internal static Variant Deep(Variant value) => value.VariantType switch
    {
        Variant.Type.Dictionary => value.AsGodotDictionary().Duplicate(true),
        Variant.Type.Array => value.AsGodotArray().Duplicate(true),
        _ => value,
    };

    /// <summary>Walks by index, so changing the dictionary while iterating does not throw.</summary>
    public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator()
    {
        for (int i = 0; i < Store.Count; i++) yield return Store.GetAt(i);
    }
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    /// <summary>
    /// Dispose does nothing in this stub, so the dictionary stays usable afterwards, unlike
    /// GodotSharp, whose Dispose releases the native dictionary behind the wrapper.
    /// </summary>
    public void Dispose() { }

    public override string ToString()
    {
        if (Store.Count == 0) return "{  }";
        var text = new StringBuilder("{ ");
        bool first = true;
        foreach (var (key, value) in this)
        {
            if (!first) text.Append(", ");
            first = false;
            text.Append(Stringify.Item(key)).Append(": ").Append(Stringify.Item(value));
        }
        return text.Append(" }").ToString();
    }
}

/// <summary>A Godot Array: wrappers share one list.</summary>
public sealed class Array : IList<Variant>, IReadOnlyList<Variant>, IDisposable
{
    internal readonly List<Variant> Store;
    public Array() => Store = new List<Variant>();
    public Array(IEnumerable<Variant> items) => Store = new List<Variant>(items);
    public Array(Span<Variant> items) => Store = new List<Variant>(items.ToArray());
    internal Array(List<Variant> store) => Store = store;

    public Variant this[int index]
    {
        get => (uint)index < (uint)Store.Count ? Store[index] : throw new ArgumentOutOfRangeException(nameof(index));
        set { if ((uint)index >= (uint)Store.Count) throw new ArgumentOutOfRangeException(nameof(index)); Store[index] = value; }
    }
    public int Count => Store.Count;
    public bool IsReadOnly => false;
    public void Add(Variant item) => Store.Add(item);
    public void AddRange(IEnumerable<Variant> items) => Store.AddRange(items);
    public void Clear() => Store.Clear();
    public bool Contains(Variant item) => IndexOf(item) >= 0;
    public int IndexOf(Variant item)
    {
        for (int i = 0; i < Store.Count; i++) if (Store[i].KeyEquals(item)) return i;
        return -1;
    }
    public void Insert(int index, Variant item) => Store.Insert(index, item);
    public bool Remove(Variant item) { int i = IndexOf(item); if (i < 0) return false; Store.RemoveAt(i); return true; }
    public void RemoveAt(int index) => Store.RemoveAt(index);
    public void CopyTo(Variant[] array, int arrayIndex) => Store.CopyTo(array, arrayIndex);

    /// <summary>Grows with Nil entries or cuts the tail.</summary>
    public Error Resize(int newSize)
    {
        if (newSize < 0) return Error.InvalidParameter;
        if (newSize < Store.Count) Store.RemoveRange(newSize, Store.Count - newSize);
        else while (Store.Count < newSize) Store.Add(default);
        return Error.Ok;
    }
    public Array Duplicate(bool deep = false) => new(Store.Select(v => deep ? Dictionary.Deep(v) : v));

    public IEnumerator<Variant> GetEnumerator()
    {
        for (int i = 0; i < Store.Count; i++) yield return Store[i];
    }
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    /// <summary>
    /// Dispose does nothing in this stub, so the array stays usable afterwards, unlike GodotSharp,
    /// whose Dispose releases the native array behind the wrapper.
    /// </summary>
    public void Dispose() { }
    public override string ToString() => "[" + string.Join(", ", Store.Select(Stringify.Item)) + "]";
}

/// <summary>A typed view over a Godot Array.</summary>
public sealed class Array<T> : IList<T>, IReadOnlyList<T>, IDisposable
{
    private readonly Array _array;
    public Array() => _array = new Array();
    public Array(Array array) => _array = array;
    public Array(IEnumerable<T> items) : this() { foreach (var item in items) Add(item); }

    public T this[int index] { get => (T)_array[index].ToObject(typeof(T))!; set => _array[index] = Variant.FromObject(value); }
    public int Count => _array.Count;
    public bool IsReadOnly => false;
    public void Add(T item) => _array.Add(Variant.FromObject(item));
    public void Clear() => _array.Clear();
    public bool Contains(T item) => _array.Contains(Variant.FromObject(item));
    public int IndexOf(T item) => _array.IndexOf(Variant.FromObject(item));
    public void Insert(int index, T item) => _array.Insert(index, Variant.FromObject(item));
    public bool Remove(T item) => _array.Remove(Variant.FromObject(item));
    public void RemoveAt(int index) => _array.RemoveAt(index);
    public void CopyTo(T[] array, int arrayIndex) { foreach (var item in this) array[arrayIndex++] = item; }
    public IEnumerator<T> GetEnumerator()
    {
        for (int i = 0; i < _array.Count; i++) yield return this[i];
    }
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public void Dispose() { }
    public static explicit operator Array(Array<T> from) => from._array;
    public static implicit operator Variant(Array<T> from) => from._array;
    public override string ToString() => _array.ToString();
}
