namespace Godot;

public static partial class Colors
{
    public static Color Black { get; private set; } = default!;
    public static Color Transparent { get; private set; } = default!;
    public static Color White { get; private set; } = default!;
}
