// The engine's stand-in (see stubs/README.md): the texture a viewport's picture would be drawn
// into; nothing is rendered, so it holds no picture.
namespace Godot;

public partial class ViewportTexture : Texture2D
{
    public ViewportTexture() { }
}
