namespace Godot;

public partial class Texture2Drd : Texture2D
{
    public Texture2Drd() { }
    public Rid TextureRdRid { get; set; }
}
