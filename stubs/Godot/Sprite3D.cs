namespace Godot;

public partial class Sprite3D : SpriteBase3D
{
    public Sprite3D() { }
    public Texture2D Texture { get; set; }
}
