namespace Godot;

public partial class AtlasTexture : Texture2D
{
    public AtlasTexture() { }
    public Texture2D Atlas { get; set; }
    public Rect2 Region { get; set; }
}
