// The engine's stand-in (see stubs/README.md): a horizontal slider over a Range.
namespace Godot;

public partial class HSlider : Range
{
    public HSlider() { }
}
