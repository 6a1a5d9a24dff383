// The engine's stand-in (see stubs/README.md): a flat panel style; its colours, borders and corners
// are held.
namespace Godot;

public partial class StyleBoxFlat : StyleBox
{
    public StyleBoxFlat() { }

    public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f, 1f);
    public Color BorderColor { get; set; } = new(0.8f, 0.8f, 0.8f, 1f);
    public int BorderWidthBottom { get; set; }
    public int BorderWidthLeft { get; set; }
    public int BorderWidthRight { get; set; }
    public int BorderWidthTop { get; set; }
    public int CornerRadiusBottomLeft { get; set; }
    public int CornerRadiusBottomRight { get; set; }
    public int CornerRadiusTopLeft { get; set; }
    public int CornerRadiusTopRight { get; set; }
    public void SetBorderWidthAll(int @width) => BorderWidthBottom = BorderWidthLeft = BorderWidthRight = BorderWidthTop = @width;
}
