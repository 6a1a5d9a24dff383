// The engine's stand-in (see stubs/README.md): a one-line text field; its text is kept.
namespace Godot;

public partial class LineEdit : Control
{
    public LineEdit() { }

    public bool Editable { get; set; } = true;
    public string PlaceholderText { get; set; } = "";
    public string Text { get; set; } = "";
}
