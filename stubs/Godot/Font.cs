// The engine's stand-in (see stubs/README.md): a font with plain measurements: every character is
// 0.6 of the font size wide and a line is the font size high.
namespace Godot;

public partial class Font : Resource
{
    internal const float Advance = 0.6f;

    public float GetHeight(int @fontSize = 16) => @fontSize;

    // The widest line, and one line height per line.
    public Vector2 GetStringSize(string @text, HorizontalAlignment @alignment = (HorizontalAlignment)(0), float @width = -1f, int @fontSize = 16)
    {
        string[] lines = (@text ?? "").Split('\n');
        int widest = lines.Max(line => line.EnumerateRunes().Count());
        return new Vector2(widest * @fontSize * Advance, lines.Length * GetHeight(@fontSize));
    }
}
