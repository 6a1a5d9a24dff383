namespace Godot;

public static partial class ClassDB
{
    public static Variant ClassCallStatic(StringName @class, StringName @method, params Variant[] @args) => default!;
    public static Variant ClassCallStatic(StringName @class, StringName @method, System.ReadOnlySpan<Variant> @args) => default!;
    public static bool ClassExists(StringName @class) => default!;
    public static long ClassGetIntegerConstant(StringName @class, StringName @name) => default!;
    public static Variant Instantiate(StringName @class) => default!;
}
