namespace Godot;

public partial class StyleBox : Resource
{
    public float ContentMarginBottom { get; set; }
    public float ContentMarginLeft { get; set; }
    public float ContentMarginRight { get; set; }
    public float ContentMarginTop { get; set; }
    public StyleBox() { }
}
