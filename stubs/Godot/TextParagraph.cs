// The engine's stand-in (see stubs/README.md): text broken into lines with the plain font
// measurements (see Font): at newlines, and when wrapping, after the last space that keeps the
// line within Width (or, adaptively, inside a word too long for a line). Line ranges count
// characters (Unicode scalars); a line's range includes its trailing spaces and newline.
namespace Godot;

public partial class TextParagraph : GodotObject
{
    private readonly List<(int Rune, float Width)> _characters = [];
    private List<Vector2I>? _lines;
    private float _width = -1f;
    private TextServer.LineBreakFlag _breakFlags = TextServer.LineBreakFlag.Mandatory | TextServer.LineBreakFlag.WordBound;

    public TextParagraph() { }

    public bool AddString(string @text, Font @font, int @fontSize, string @language = "", Variant @meta = default)
    {
        foreach (System.Text.Rune rune in (@text ?? "").EnumerateRunes()) _characters.Add((rune.Value, @fontSize * Font.Advance));
        _lines = null;
        return true;
    }

    public TextServer.LineBreakFlag BreakFlags
    {
        get => _breakFlags;
        set
        {
            _breakFlags = value;
            _lines = null;
        }
    }

    public int GetLineCount() => Lines().Count;

    public Vector2I GetLineRange(int @line) => @line >= 0 && @line < Lines().Count ? Lines()[@line] : default;

    public float Width
    {
        get => _width;
        set
        {
            _width = value;
            _lines = null;
        }
    }

    private List<Vector2I> Lines()
    {
        if (_lines is not null) return _lines;
        _lines = [];
        bool mandatory = _breakFlags.HasFlag(TextServer.LineBreakFlag.Mandatory);
        bool words = _breakFlags.HasFlag(TextServer.LineBreakFlag.WordBound);
        bool adaptive = _breakFlags.HasFlag(TextServer.LineBreakFlag.Adaptive);
        bool wrap = _width > 0f && (words || adaptive);
        int start = 0, afterSpace = -1;
        float used = 0f;
        for (int index = 0; index < _characters.Count; index++)
        {
            (int rune, float width) = _characters[index];
            if (mandatory && rune == '\n')
            {
                _lines.Add(new Vector2I(start, index + 1));
                start = index + 1;
                afterSpace = -1;
                used = 0f;
                continue;
            }
            if (rune == ' ')
            {
                // Spaces may hang past the edge.
                afterSpace = index + 1;
                used += width;
                continue;
            }
            if (wrap && used + width > _width && index > start)
            {
                int end = words && afterSpace > start ? afterSpace : adaptive ? index : -1;
                if (end > start)
                {
                    _lines.Add(new Vector2I(start, end));
                    start = end;
                    afterSpace = -1;
                    used = 0f;
                    for (int kept = start; kept < index; kept++) used += _characters[kept].Width;
                }
            }
            used += width;
        }
        if (start < _characters.Count) _lines.Add(new Vector2I(start, _characters.Count));
        return _lines;
    }
}
