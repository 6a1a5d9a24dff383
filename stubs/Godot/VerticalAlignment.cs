// The engine's stand-in (see stubs/README.md): vertical text alignment.
namespace Godot;

public enum VerticalAlignment : long
{
    Center = 1,
}
