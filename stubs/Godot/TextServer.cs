// The engine's stand-in (see stubs/README.md): the text server's enumerations used by text layout.
namespace Godot;

public partial class TextServer : GodotObject
{
    public enum Direction : long
    {
        Auto = 0,
        Ltr = 1,
        Rtl = 2,
        Inherited = 3,
    }

    public enum Orientation : long
    {
        Horizontal = 0,
        Vertical = 1,
    }

    [System.Flags]
    public enum JustificationFlag : long
    {
        None = 0,
        Kashida = 1,
        WordBound = 2,
        TrimEdgeSpaces = 4,
        AfterLastTab = 8,
        ConstrainEllipsis = 16,
        SkipLastLine = 32,
        SkipLastLineWithVisibleChars = 64,
        DoNotSkipSingleLine = 128,
    }

    /// <summary>
    /// Godot also has Arbitrary (1), which is not listed here.
    /// </summary>
    public enum AutowrapMode : long
    {
        Off = 0,
        Word = 2,
        WordSmart = 3,
    }

    [System.Flags]
    public enum LineBreakFlag : long
    {
        None = 0,
        Mandatory = 1,
        WordBound = 2,
        Adaptive = 8,
    }
}
