// The engine's stand-in (see stubs/README.md): a plain panel (its background isn't drawn).
namespace Godot;

public partial class Panel : Control
{
    public Panel() { }
}
