// The engine's stand-in (see stubs/README.md): the theme's fallback font, a plain Font.
namespace Godot;

public static partial class ThemeDB
{
    public static Font FallbackFont { get; set; } = new();
}
