// The engine's stand-in (see stubs/README.md): the base of panel styles; its content margins are
// held (-1 meaning the theme's default).
namespace Godot;

public partial class StyleBox : Resource
{
    public float ContentMarginBottom { get; set; } = -1f;
    public float ContentMarginLeft { get; set; } = -1f;
    public float ContentMarginRight { get; set; } = -1f;
    public float ContentMarginTop { get; set; } = -1f;
    public StyleBox() { }
}
