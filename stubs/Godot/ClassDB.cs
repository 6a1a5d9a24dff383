// The engine's stand-in (see stubs/README.md): the engine's class list, which knows this stand-in's
// own classes only; the native extension classes (NativePs1AudioSandbox...) don't exist here.
namespace Godot;

public static partial class ClassDB
{
    private static Type? Find(string name)
    {
        Type? type = typeof(GodotObject).Assembly.GetType("Godot." + name);
        return type != null && typeof(GodotObject).IsAssignableFrom(type) ? type : null;
    }

    public static bool ClassExists(StringName @class) => Find(@class) != null;

    /// <summary>A new object of the class, or nil when there is no such class.</summary>
    public static Variant Instantiate(StringName @class)
    {
        Type? type = Find(@class);
        if (type == null || type.IsAbstract || type.GetConstructor(Type.EmptyTypes) == null) return default;
        return (GodotObject)Activator.CreateInstance(type)!;
    }

    /// <summary>Only native classes have static methods and constants here: nil and 0.</summary>
    public static Variant ClassCallStatic(StringName @class, StringName @method, params Variant[] @args)
    {
        GD.PushError($"Class \"{(string)@class}\" has no static method \"{(string)@method}\".");
        return default;
    }

    public static Variant ClassCallStatic(StringName @class, StringName @method, System.ReadOnlySpan<Variant> @args) =>
        ClassCallStatic(@class, @method, @args.ToArray());

    public static long ClassGetIntegerConstant(StringName @class, StringName @name) => 0;
}
