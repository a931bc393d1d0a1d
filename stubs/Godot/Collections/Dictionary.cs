// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
using System.Collections;

namespace Godot.Collections;

/// <summary>A Variant-to-Variant map that keeps insertion order.</summary>
public sealed class Dictionary : IEnumerable<KeyValuePair<Variant, Variant>>
{
    private readonly List<Variant> _order = new();
    private readonly System.Collections.Generic.Dictionary<Variant, Variant> _map = new();

    public Variant this[Variant key]
    {
        get => _map[key];
        set
        {
            if (!_map.ContainsKey(key)) _order.Add(key);
            _map[key] = value;
        }
    }

    public int Count => _map.Count;
    public ICollection<Variant> Keys => _order.ToList();
    public ICollection<Variant> Values => _order.Select(k => _map[k]).ToList();

    public bool ContainsKey(Variant key) => _map.ContainsKey(key);
    public bool TryGetValue(Variant key, out Variant value) => _map.TryGetValue(key, out value);
    public void Add(Variant key, Variant value) { _map.Add(key, value); _order.Add(key); }
    public bool Remove(Variant key) => _map.Remove(key) && _order.Remove(key);
    public void Clear() { _map.Clear(); _order.Clear(); }

    public Dictionary Duplicate(bool deep = false)
    {
        var copy = new Dictionary();
        foreach (var k in _order)
        {
            var v = _map[k];
            copy[k] = deep && v.Obj is Array a ? a.Duplicate(true) : deep && v.Obj is Dictionary d ? d.Duplicate(true) : v;
        }
        return copy;
    }

    public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator()
    {
        foreach (var k in _order) yield return new KeyValuePair<Variant, Variant>(k, _map[k]);
    }
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
