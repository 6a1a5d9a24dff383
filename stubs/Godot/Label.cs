namespace Godot;

public partial class Label : Control
{
    public Label() { }
    public TextServer.AutowrapMode AutowrapMode { get; set; }
    public bool ClipText { get; set; }
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public string Text { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
    public int VisibleCharacters { get; set; }
}
