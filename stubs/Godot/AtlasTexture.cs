// The engine's stand-in (see stubs/README.md): a region of another texture.
namespace Godot;

public partial class AtlasTexture : Texture2D
{
    public AtlasTexture() { }

    public Texture2D Atlas { get; set; }
    public Rect2 Region { get; set; }

    /// <summary>The region's size, or the atlas's when the region is empty.</summary>
    public override int GetWidth() => Region.Size.X > 0 ? (int)Region.Size.X : Atlas?.GetWidth() ?? 0;
    public override int GetHeight() => Region.Size.Y > 0 ? (int)Region.Size.Y : Atlas?.GetHeight() ?? 0;

    /// <summary>The region's pixels cut from the atlas's picture.</summary>
    public override Image GetImage()
    {
        Image atlas = Atlas?.GetImage();
        if (atlas == null || Region.Size.X <= 0 || Region.Size.Y <= 0) return atlas;
        Image region = Image.CreateEmpty(GetWidth(), GetHeight(), false, atlas.GetFormat());
        region.BlitRect(atlas, new Rect2I((int)Region.Position.X, (int)Region.Position.Y, GetWidth(), GetHeight()), new Vector2I(0, 0));
        return region;
    }
}
