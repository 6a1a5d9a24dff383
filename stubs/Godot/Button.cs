// The engine's stand-in (see stubs/README.md): a button with a text.
namespace Godot;

public partial class Button : BaseButton
{
    public Button() { }

    public string Text { get; set; } = "";
}
