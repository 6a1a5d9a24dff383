// The engine's stand-in (see stubs/README.md): Godot's typed array as a plain list.
using System.Collections;

namespace Godot.Collections;

public partial class Array<T> : IEnumerable<T>
{
    private readonly List<T> _items = new();

    public Array() { }
    public Array(IEnumerable<T> @collection) => _items.AddRange(@collection);
    public void Add(T @item) => _items.Add(@item);
    public int Count => _items.Count;
    public T this[int @index] { get => _items[@index]; set => _items[@index] = value; }

    public static explicit operator Godot.Collections.Array(Godot.Collections.Array<T> @from)
    {
        var array = new Godot.Collections.Array();
        foreach (T item in @from._items) array.Add(Variant.From(item));
        return array;
    }

    public static explicit operator Godot.Collections.Array<T>(Variant @from) => @from.AsGodotArray<T>();
    public static Godot.Collections.Array<T> operator +(Godot.Collections.Array<T> @left, Godot.Collections.Array<T> @right) => new(@left._items.Concat(@right._items));
    public static implicit operator Variant(Godot.Collections.Array<T> @from) => (Godot.Collections.Array)@from;

    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
