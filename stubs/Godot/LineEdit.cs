namespace Godot;

public partial class LineEdit : Control
{
    public LineEdit() { }
    public bool Editable { get; set; }
    public string PlaceholderText { get; set; }
    public string Text { get; set; }
}
