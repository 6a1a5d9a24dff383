// The engine's stand-in (see stubs/README.md): a control showing a texture; what it shows and how
// are kept (nothing is drawn).
namespace Godot;

public partial class TextureRect : Control
{
    public enum ExpandModeEnum : long
    {
        IgnoreSize = 1,
    }

    public enum StretchModeEnum : long
    {
        Scale = 0,
    }

    public TextureRect() { }

    public TextureRect.ExpandModeEnum ExpandMode { get; set; }
    public bool FlipH { get; set; }
    public bool FlipV { get; set; }
    public TextureRect.StretchModeEnum StretchMode { get; set; }
    public Texture2D Texture { get; set; }
}
