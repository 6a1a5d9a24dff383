// The engine's stand-in (see stubs/README.md): settings shared by 3D sprites; the bounds are the
// shown picture's size in pixels times PixelSize, centred on the node.
namespace Godot;

public partial class SpriteBase3D : GeometryInstance3D
{
    public enum AlphaCutMode : long
    {
        Discard = 1,
    }

    public SpriteBase3D.AlphaCutMode AlphaCut { get; set; }
    public BaseMaterial3D.BillboardModeEnum Billboard { get; set; }
    public bool FlipH { get; set; }
    public bool FlipV { get; set; }
    public Color Modulate { get; set; } = new(1f, 1f, 1f, 1f);
    public Vector2 Offset { get; set; }
    public float PixelSize { get; set; } = 0.01f;
    public BaseMaterial3D.TextureFilterEnum TextureFilter { get; set; } = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps;

    private protected virtual Texture2D? ShownTexture => null;

    internal override Aabb Bounds()
    {
        if (ShownTexture is not { } texture) return default;
        float width = texture.GetWidth(), height = texture.GetHeight();
        return new Aabb(new Vector3((Offset.X - width / 2f) * PixelSize, (Offset.Y - height / 2f) * PixelSize, 0f),
            new Vector3(width * PixelSize, height * PixelSize, 0f));
    }
}
