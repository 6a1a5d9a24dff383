// The engine's stand-in (see stubs/README.md): a texture over a rendering-device texture; with no device it only keeps the id.
namespace Godot;

public partial class Texture2Drd : Texture2D
{
    public Texture2Drd() { }

    public Rid TextureRdRid { get; set; }
}
