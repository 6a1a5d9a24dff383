// The engine's stand-in (see stubs/README.md): the named colours the Godot layer uses.
namespace Godot;

public static partial class Colors
{
    public static Color Black => new(0f, 0f, 0f, 1f);
    public static Color Transparent => new(1f, 1f, 1f, 0f);
    public static Color White => new(1f, 1f, 1f, 1f);
}
