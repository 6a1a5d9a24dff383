// The engine's stand-in (see stubs/README.md): Godot's variant dictionary, keeping insertion order.
// Keys compare as the engine's do (Variant.Equals: same type and value, String equals StringName).
using System.Collections;
using System.Diagnostics.CodeAnalysis;

namespace Godot.Collections;

public partial class Dictionary : System.IDisposable, IReadOnlyDictionary<Variant, Variant>
{
    private readonly List<KeyValuePair<Variant, Variant>> _entries = new();
    private readonly System.Collections.Generic.Dictionary<Variant, int> _index = new();

    public Dictionary() { }
    public bool ContainsKey(Variant @key) => _index.ContainsKey(@key);
    public void Dispose() { }
    public int Count => _entries.Count;
    public IEnumerable<Variant> Keys => _entries.Select(entry => entry.Key);
    public IEnumerable<Variant> Values => _entries.Select(entry => entry.Value);

    public Variant this[Variant @key]
    {
        get => TryGetValue(@key, out Variant value) ? value : throw new KeyNotFoundException(@key.ToString());
        set
        {
            if (_index.TryGetValue(@key, out int index)) _entries[index] = new(_entries[index].Key, value);
            else
            {
                _index.Add(@key, _entries.Count);
                _entries.Add(new(@key, value));
            }
        }
    }

    public bool TryGetValue(Variant @key, [MaybeNullWhen(false)] out Variant @value)
    {
        bool found = _index.TryGetValue(@key, out int index);
        @value = found ? _entries[index].Value : default;
        return found;
    }

    /// <summary>The entries as str() writes them: { "a": 1, "b": 2 }.</summary>
    public override string ToString() => ((Variant)this).AsString();

    public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() => _entries.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
