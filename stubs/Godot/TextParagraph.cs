namespace Godot;

public partial class TextParagraph : GodotObject
{
    public TextParagraph() { }
    public bool AddString(string @text, Font @font, int @fontSize, string @language = "", Variant @meta = default) => default!;
    public TextServer.LineBreakFlag BreakFlags { get; set; }
    public int GetLineCount() => default!;
    public Vector2I GetLineRange(int @line) => default!;
    public float Width { get; set; }
}
