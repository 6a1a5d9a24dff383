// The engine's stand-in (see stubs/README.md): a 3D sprite showing one picture.
namespace Godot;

public partial class Sprite3D : SpriteBase3D
{
    public Sprite3D() { }

    public Texture2D Texture { get; set; }

    private protected override Texture2D? ShownTexture => Texture;
}
