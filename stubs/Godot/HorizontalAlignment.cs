// The engine's stand-in (see stubs/README.md): horizontal text alignment.
namespace Godot;

public enum HorizontalAlignment : long
{
    Left = 0,
    Center = 1,
}
