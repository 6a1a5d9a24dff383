namespace Godot;

public partial class Label3D : GeometryInstance3D
{
    public Label3D() { }
    public BaseMaterial3D.BillboardModeEnum Billboard { get; set; }
    public int FontSize { get; set; }
    public Color Modulate { get; set; }
    public bool NoDepthTest { get; set; }
    public int OutlineSize { get; set; }
    public float PixelSize { get; set; }
    public string Text { get; set; }
}
