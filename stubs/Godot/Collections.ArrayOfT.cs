// The engine's stand-in (see stubs/README.md): Godot's typed array, a typed view of an untyped
// Godot array that it shares, as in the engine (converting to Array or Variant gives that array).
using System.Collections;

namespace Godot.Collections;

/// <summary>What a typed array shares with Variant: its untyped array.</summary>
internal interface IGodotTypedArray
{
    Godot.Collections.Array Untyped { get; }
}

public partial class Array<[MustBeVariant] T> : IEnumerable<T>, IGodotTypedArray
{
    private readonly Godot.Collections.Array _underlying;

    public Array() => _underlying = new Godot.Collections.Array();

    public Array(IEnumerable<T> @collection) : this()
    {
        System.ArgumentNullException.ThrowIfNull(@collection);
        foreach (T item in @collection) Add(item);
    }

    /// <summary>A typed view of <paramref name="array"/>, sharing its items.</summary>
    public Array(Godot.Collections.Array @array) => _underlying = @array ?? throw new System.ArgumentNullException(nameof(@array));

    Godot.Collections.Array IGodotTypedArray.Untyped => _underlying;

    public void Add(T @item) => _underlying.Add(Variant.From(@item));
    public int Count => _underlying.Count;
    public T this[int @index] { get => _underlying[@index].As<T>(); set => _underlying[@index] = Variant.From(value); }

    public static explicit operator Godot.Collections.Array(Godot.Collections.Array<T> @from) => @from?._underlying!;
    public static explicit operator Godot.Collections.Array<T>(Variant @from) => @from.AsGodotArray<T>();
    public static Godot.Collections.Array<T> operator +(Godot.Collections.Array<T> @left, Godot.Collections.Array<T> @right) =>
        new(@left._underlying + @right._underlying);
    public static implicit operator Variant(Godot.Collections.Array<T> @from) => (Godot.Collections.Array)@from;

    public override string ToString() => _underlying.ToString();

    public IEnumerator<T> GetEnumerator()
    {
        for (int i = 0; i < _underlying.Count; i++) yield return _underlying[i].As<T>();
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
