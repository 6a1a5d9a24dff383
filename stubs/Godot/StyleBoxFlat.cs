namespace Godot;

public partial class StyleBoxFlat : StyleBox
{
    public StyleBoxFlat() { }
    public Color BgColor { get; set; }
    public Color BorderColor { get; set; }
    public int BorderWidthBottom { get; set; }
    public int BorderWidthLeft { get; set; }
    public int BorderWidthRight { get; set; }
    public int BorderWidthTop { get; set; }
    public int CornerRadiusBottomLeft { get; set; }
    public int CornerRadiusBottomRight { get; set; }
    public int CornerRadiusTopLeft { get; set; }
    public int CornerRadiusTopRight { get; set; }
    public void SetBorderWidthAll(int @width) { }
}
