// The engine's stand-in (see stubs/README.md): a text label; its text and text settings are kept.
namespace Godot;

public partial class Label : Control
{
    public Label() { }

    public TextServer.AutowrapMode AutowrapMode { get; set; }
    public bool ClipText { get; set; }
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public string Text { get; set; } = "";
    public VerticalAlignment VerticalAlignment { get; set; }
    public int VisibleCharacters { get; set; } = -1;
}
