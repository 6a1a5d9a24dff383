// The engine's stand-in (see stubs/README.md): a 2-D texture; its size and pixels come from the kind of texture (none for a plain one).
namespace Godot;

public partial class Texture2D : Texture
{
    public Texture2D() { }

    public virtual int GetWidth() => 0;
    public virtual int GetHeight() => 0;

    /// <summary>A copy of the texture's pixels, or null when it has none here.</summary>
    public virtual Image GetImage() => null;

    public Vector2 GetSize() => new(GetWidth(), GetHeight());
}
