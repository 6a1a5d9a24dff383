namespace Godot;

public partial class CanvasItem : Node
{
    public enum TextureFilterEnum : long
    {
        ParentNode = 0,
        Nearest = 1,
        Linear = 2,
    }

    public enum TextureRepeatEnum : long
    {
        Enabled = 2,
    }

    public event System.Action Draw;
    public void DrawArc(Vector2 @center, float @radius, float @startAngle, float @endAngle, int @pointCount, Color @color, float @width = -1f, bool @antialiased = false) { }
    public void DrawCircle(Vector2 @position, float @radius, Color @color, bool @filled = true, float @width = -1f, bool @antialiased = false) { }
    public void DrawCircle(Vector2 @position, float @radius, Color @color) { }
    public void DrawColoredPolygon(Vector2[] @points, Color @color, Vector2[] @uvs = null, Texture2D @texture = null) { }
    public void DrawColoredPolygon(System.ReadOnlySpan<Vector2> @points, Color @color, System.ReadOnlySpan<Vector2> @uvs, Texture2D @texture) { }
    public void DrawPolygon(Vector2[] @points, Color[] @colors, Vector2[] @uvs = null, Texture2D @texture = null) { }
    public void DrawPolygon(System.ReadOnlySpan<Vector2> @points, System.ReadOnlySpan<Color> @colors, System.ReadOnlySpan<Vector2> @uvs, Texture2D @texture) { }
    public void DrawPolylineColors(Vector2[] @points, Color[] @colors, float @width = -1f, bool @antialiased = false) { }
    public void DrawPolylineColors(System.ReadOnlySpan<Vector2> @points, System.ReadOnlySpan<Color> @colors, float @width, bool @antialiased) { }
    public void DrawRect(Rect2 @rect, Color @color, bool @filled = true, float @width = -1f, bool @antialiased = false) { }
    public void DrawRect(Rect2 @rect, Color @color, bool @filled, float @width) { }
    public void DrawSetTransform(Vector2 @position, float @rotation = 0f, Vector2? @scale = null) { }
    public void DrawString(Font @font, Vector2 @pos, string @text, HorizontalAlignment @alignment = (HorizontalAlignment)(0), float @width = -1f, int @fontSize = 16, Color? @modulate = null, TextServer.JustificationFlag @justificationFlags = (TextServer.JustificationFlag)(3), TextServer.Direction @direction = (TextServer.Direction)(0), TextServer.Orientation @orientation = (TextServer.Orientation)(0)) { }
    public void DrawTextureRect(Texture2D @texture, Rect2 @rect, bool @tile, Color? @modulate = null, bool @transpose = false) { }
    public void DrawTextureRectRegion(Texture2D @texture, Rect2 @rect, Rect2 @srcRect, Color? @modulate = null, bool @transpose = false, bool @clipUV = true) { }
    public Transform2D GetGlobalTransform() => default!;
    public Transform2D GetGlobalTransformWithCanvas() => default!;
    public Rect2 GetViewportRect() => default!;
    public void Hide() { }
    public Material Material { get; set; }
    public Color Modulate { get; set; }
    public void QueueRedraw() { }
    public void Show() { }
    public bool ShowBehindParent { get; set; }
    public CanvasItem.TextureFilterEnum TextureFilter { get; set; }
    public CanvasItem.TextureRepeatEnum TextureRepeat { get; set; }
    public bool Visible { get; set; }
    public virtual void _Draw() { }
}
