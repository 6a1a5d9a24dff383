// The engine's stand-in (see stubs/README.md): a text label in 3D; its settings are held and
// nothing is drawn.
namespace Godot;

public partial class Label3D : GeometryInstance3D
{
    public Label3D() { }

    public BaseMaterial3D.BillboardModeEnum Billboard { get; set; }
    public int FontSize { get; set; } = 32;
    public Color Modulate { get; set; } = new(1f, 1f, 1f, 1f);
    public bool NoDepthTest { get; set; }
    public int OutlineSize { get; set; } = 12;
    public float PixelSize { get; set; } = 0.005f;
    public string Text { get; set; } = "";
}
