// The engine's stand-in (see stubs/README.md): Godot's variant array as a plain list.
using System.Collections;

namespace Godot.Collections;

public partial class Array : System.IDisposable, IEnumerable<Variant>
{
    private readonly List<Variant> _items = new();

    public Array() { }
    public void Add(Variant @item) => _items.Add(@item);
    public int Count => _items.Count;
    /// <summary>
    /// Dispose does nothing here. The engine's Array frees its native storage on Dispose, but this
    /// list holds no native memory.
    /// </summary>
    public void Dispose() { }

    public Error Resize(int @newSize)
    {
        if (@newSize < _items.Count) _items.RemoveRange(@newSize, _items.Count - @newSize);
        while (_items.Count < @newSize) _items.Add(default);
        return Error.Ok;
    }

    public Variant this[int @index] { get => _items[@index]; set => _items[@index] = value; }

    public static Godot.Collections.Array operator +(Godot.Collections.Array @left, Godot.Collections.Array @right)
    {
        var sum = new Godot.Collections.Array();
        sum._items.AddRange(@left._items);
        sum._items.AddRange(@right._items);
        return sum;
    }

    /// <summary>The items as str() writes them: [1, "two", 3.0].</summary>
    public override string ToString() => ((Variant)this).AsString();

    public IEnumerator<Variant> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
