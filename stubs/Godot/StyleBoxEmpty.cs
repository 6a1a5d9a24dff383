// The engine's stand-in (see stubs/README.md): a style that draws nothing.
namespace Godot;

public partial class StyleBoxEmpty : StyleBox
{
    public StyleBoxEmpty() { }
}
