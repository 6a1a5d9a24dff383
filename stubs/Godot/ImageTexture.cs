namespace Godot;

public partial class ImageTexture : Texture2D
{
    public static ImageTexture CreateFromImage(Image @image) => default!;
    public void Update(Image @image) { }
    public ImageTexture() { }
}
