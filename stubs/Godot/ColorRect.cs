// The engine's stand-in (see stubs/README.md): a rectangle of one colour (kept, not drawn).
namespace Godot;

public partial class ColorRect : Control
{
    public ColorRect() { }

    public Color Color { get; set; } = new(1, 1, 1, 1);
}
