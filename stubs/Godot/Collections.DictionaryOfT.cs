namespace Godot.Collections;

public partial class Dictionary<TKey, TValue>
{
    public static explicit operator Godot.Collections.Dictionary(Godot.Collections.Dictionary<TKey, TValue> @from) => default!;
    public static explicit operator Godot.Collections.Dictionary<TKey, TValue>(Variant @from) => default!;
    public static implicit operator Variant(Godot.Collections.Dictionary<TKey, TValue> @from) => default!;
}
