// The engine's stand-in (see stubs/README.md): Godot's variant dictionary, keeping insertion order.
using System.Collections;
using System.Diagnostics.CodeAnalysis;

namespace Godot.Collections;

public partial class Dictionary : System.IDisposable, IReadOnlyDictionary<Variant, Variant>
{
    private readonly List<KeyValuePair<Variant, Variant>> _entries = new();

    public Dictionary() { }
    public bool ContainsKey(Variant @key) => IndexOf(@key) >= 0;
    public void Dispose() { }
    public int Count => _entries.Count;
    public IEnumerable<Variant> Keys => _entries.Select(entry => entry.Key);
    public IEnumerable<Variant> Values => _entries.Select(entry => entry.Value);

    public Variant this[Variant @key]
    {
        get => TryGetValue(@key, out Variant value) ? value : throw new KeyNotFoundException(@key.ToString());
        set
        {
            int index = IndexOf(@key);
            if (index >= 0) _entries[index] = new(@key, value);
            else _entries.Add(new(@key, value));
        }
    }

    public bool TryGetValue(Variant @key, [MaybeNullWhen(false)] out Variant @value)
    {
        int index = IndexOf(@key);
        @value = index >= 0 ? _entries[index].Value : default;
        return index >= 0;
    }

    private int IndexOf(Variant key) => _entries.FindIndex(entry => entry.Key.Equals(key));

    public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() => _entries.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
