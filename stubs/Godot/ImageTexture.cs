// The engine's stand-in (see stubs/README.md): a texture holding a copy of a picture.
namespace Godot;

public partial class ImageTexture : Texture2D
{
    private Image _image;

    public ImageTexture() { }

    /// <summary>A texture of a copy of the picture, or null for a missing or empty picture.</summary>
    public static ImageTexture CreateFromImage(Image @image)
    {
        if (@image == null || @image.IsEmpty())
        {
            GD.PushError("An ImageTexture needs a picture with pixels.");
            return null;
        }
        return new ImageTexture { _image = (Image)@image.Duplicate() };
    }

    /// <summary>Replaces the pixels with a copy of the picture.</summary>
    public void Update(Image @image)
    {
        if (@image == null || @image.IsEmpty()) return;
        _image = (Image)@image.Duplicate();
    }

    public override int GetWidth() => _image?.GetWidth() ?? 0;
    public override int GetHeight() => _image?.GetHeight() ?? 0;
    public override Image GetImage() => (Image)_image?.Duplicate();

    public override Resource Duplicate(bool @subresources = false)
    {
        var copy = (ImageTexture)base.Duplicate(@subresources);
        copy._image = (Image)_image?.Duplicate();
        return copy;
    }
}
