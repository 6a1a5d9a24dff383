// The engine's stand-in (see stubs/README.md): a 2D item: visibility, modulate, its place on the
// canvas, and _Draw/Draw when a redraw is queued (the draw calls themselves are dropped: no renderer).
using System.Reflection;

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

    private bool _visible = true;
    private bool _redraw = true;

    public event System.Action Draw;

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            if (value) _redraw = true;
        }
    }

    public void Show() => Visible = true;
    public void Hide() => Visible = false;

    public Material Material { get; set; }
    public Color Modulate { get; set; } = new(1, 1, 1, 1);
    public bool ShowBehindParent { get; set; }
    public CanvasItem.TextureFilterEnum TextureFilter { get; set; }
    public CanvasItem.TextureRepeatEnum TextureRepeat { get; set; }

    /// <summary>Asks for _Draw (and Draw) in this frame's drawing, once the item is shown.</summary>
    public void QueueRedraw() => _redraw = true;

    public virtual void _Draw() { }

    /// <summary>Shown: this item, the canvas items, canvas layers and windows above it are visible.</summary>
    internal bool IsDrawn()
    {
        if (!IsInsideTree()) return false;
        for (Node? at = this; at != null; at = at.GetParent())
            if (at is CanvasItem { Visible: false } or CanvasLayer { Visible: false }
                || at is Window { Visible: false } window && window.GetParent() != null)
                return false;
        return true;
    }

    internal void DrawIfQueued()
    {
        if (!_redraw || !IsDrawn()) return;
        _redraw = false;
        Draw?.Invoke();
        _Draw();
    }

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

    // ----- placement ---------------------------------------------------------------------

    /// <summary>The item's place on the canvas: its scale and position through every canvas item above it.</summary>
    public Transform2D GetGlobalTransform()
    {
        var (scale, origin) = GlobalPlacement();
        return Transform(scale, origin);
    }

    /// <summary>Canvas layers here draw without an offset, so this is the global transform.</summary>
    public Transform2D GetGlobalTransformWithCanvas() => GetGlobalTransform();

    public Rect2 GetViewportRect() => GetViewport()?.GetVisibleRect() ?? default;

    internal (Vector2 Scale, Vector2 Origin) GlobalPlacement()
    {
        var (scale, origin) = LocalPlacement();
        if (GetParent() is not CanvasItem parent) return (scale, origin);
        var (parentScale, parentOrigin) = parent.GlobalPlacement();
        return (new Vector2(parentScale.X * scale.X, parentScale.Y * scale.Y),
            new Vector2(parentOrigin.X + parentScale.X * origin.X, parentOrigin.Y + parentScale.Y * origin.Y));
    }

    /// <summary>Scale and position within the parent (Node2D and Control have them).</summary>
    private protected virtual (Vector2 Scale, Vector2 Origin) LocalPlacement() => (new Vector2(1, 1), new Vector2(0, 0));

    // Transform2D's axes are its public fields X and Y, as in GodotSharp.
    private static readonly FieldInfo? AxisX = typeof(Transform2D).GetField("X");
    private static readonly FieldInfo? AxisY = typeof(Transform2D).GetField("Y");

    private static Transform2D Transform(Vector2 scale, Vector2 origin)
    {
        object boxed = new Transform2D();
        AxisX?.SetValue(boxed, new Vector2(scale.X, 0));
        AxisY?.SetValue(boxed, new Vector2(0, scale.Y));
        var transform = (Transform2D)boxed;
        transform.Origin = origin;
        return transform;
    }
}
