namespace Godot;

public partial class Texture2D : Texture
{
    public int GetHeight() => default!;
    public Image GetImage() => default!;
    public Vector2 GetSize() => default!;
    public int GetWidth() => default!;
    public Texture2D() { }
}
