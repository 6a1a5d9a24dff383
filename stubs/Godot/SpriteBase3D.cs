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
    public Color Modulate { get; set; }
    public Vector2 Offset { get; set; }
    public float PixelSize { get; set; }
    public BaseMaterial3D.TextureFilterEnum TextureFilter { get; set; }
}
