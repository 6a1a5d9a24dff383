// The engine's stand-in (see stubs/README.md): a GUI control. Its rectangle follows anchors and
// offsets within the parent control (or the viewport), or the place its container gives it;
// Resized is raised when the size changes; focus is kept for the keyboard. Theme overrides are
// accepted and dropped.
using System.Reflection;

namespace Godot;

public partial class Control : CanvasItem
{
    public enum LayoutPreset : long
    {
        FullRect = 15,
    }

    public enum LayoutPresetMode : long
    {
        Minsize = 0,
        KeepWidth = 1,
        KeepHeight = 2,
        KeepSize = 3,
    }

    [System.Flags]
    public enum SizeFlags : long
    {
        ShrinkBegin = 0,
        ExpandFill = 3,
    }

    public enum MouseFilterEnum : long
    {
        Ignore = 2,
    }

    private float _anchorLeft, _anchorTop, _anchorRight, _anchorBottom;
    private float _offsetLeft, _offsetTop, _offsetRight, _offsetBottom;
    private Vector2 _lastSize;

    public Control() { }

    public event System.Action Resized;

    public float AnchorRight { get => _anchorRight; set => _anchorRight = value; }
    public float AnchorBottom { get => _anchorBottom; set => _anchorBottom = value; }
    public bool ClipContents { get; set; }
    public Vector2 CustomMinimumSize { get; set; }
    public Control.MouseFilterEnum MouseFilter { get; set; }
    public Vector2 Scale { get; set; } = new(1, 1);
    public Control.SizeFlags SizeFlagsHorizontal { get; set; } = (Control.SizeFlags)1; // Fill

    public void AddThemeConstantOverride(StringName @name, int @constant) { }
    public void AddThemeFontOverride(StringName @name, Font @font) { }
    public void AddThemeFontSizeOverride(StringName @name, int @fontSize) { }
    public void AddThemeStyleboxOverride(StringName @name, StyleBox @stylebox) { }

    public void GrabFocus()
    {
        if (GetTree() is SceneTree tree) tree.FocusOwner = this;
    }

    // ----- layout ----------------------------------------------------------------------

    /// <summary>The position within the parent; setting it moves the offsets and keeps the size.</summary>
    public Vector2 Position
    {
        get => Layout().Position;
        set
        {
            Vector2 now = Layout().Position;
            float dx = value.X - now.X, dy = value.Y - now.Y;
            _offsetLeft += dx; _offsetRight += dx;
            _offsetTop += dy; _offsetBottom += dy;
        }
    }

    /// <summary>The size; setting it moves the right and bottom offsets.</summary>
    public Vector2 Size
    {
        get => Layout().Size;
        set
        {
            Vector2 now = Layout().Size;
            _offsetRight += value.X - now.X;
            _offsetBottom += value.Y - now.Y;
        }
    }

    public Rect2 GetRect()
    {
        Rect2 rect = Layout();
        return new Rect2(rect.Position, new Vector2(rect.Size.X * Scale.X, rect.Size.Y * Scale.Y));
    }

    public Rect2 GetGlobalRect()
    {
        var (scale, origin) = GlobalPlacement();
        Vector2 size = Size;
        return new Rect2(origin, new Vector2(size.X * scale.X, size.Y * scale.Y));
    }

    /// <summary>Only the full-rect preset is used: anchors on the parent's four edges.</summary>
    public void SetAnchorsPreset(Control.LayoutPreset @preset, bool @keepOffsets = false)
    {
        if (@preset != LayoutPreset.FullRect) return;
        (_anchorLeft, _anchorTop, _anchorRight, _anchorBottom) = (0, 0, 1, 1);
    }

    public void SetAnchorsAndOffsetsPreset(Control.LayoutPreset @preset, Control.LayoutPresetMode @resizeMode = (Control.LayoutPresetMode)(0), int @margin = 0)
    {
        if (@preset != LayoutPreset.FullRect) return;
        SetAnchorsPreset(@preset);
        (_offsetLeft, _offsetTop, _offsetRight, _offsetBottom) = (@margin, @margin, -@margin, -@margin);
    }

    /// <summary>The rectangle within the parent: from the container, or from anchors and offsets.</summary>
    private Rect2 Layout()
    {
        Node parent = GetParent();
        if (parent is Control container && container.PlaceChild(this) is Rect2 placed) return placed;
        Vector2 area = parent switch
        {
            Control control => control.Size,
            AcceptDialog dialog => dialog.GetVisibleRect().Size,
            _ => ViewportSize(),
        };
        float left = area.X * _anchorLeft + _offsetLeft, top = area.Y * _anchorTop + _offsetTop;
        float right = area.X * _anchorRight + _offsetRight, bottom = area.Y * _anchorBottom + _offsetBottom;
        Vector2 min = CustomMinimumSize;
        return new Rect2(left, top, Math.Max(right - left, min.X), Math.Max(bottom - top, min.Y));
    }

    private Vector2 ViewportSize()
    {
        for (Node at = GetParent(); at != null; at = at.GetParent())
            if (at is Viewport viewport) return viewport.GetVisibleRect().Size;
        return new Vector2(0, 0);
    }

    /// <summary>Where a container puts a child control; null leaves the child to its anchors.</summary>
    private protected virtual Rect2? PlaceChild(Control child) => null;

    /// <summary>The whole of this control, for containers that give it all to each child.</summary>
    private protected Rect2 Whole() => new(new Vector2(0, 0), Size);

    private protected override (Vector2 Scale, Vector2 Origin) LocalPlacement() => (Scale, Position);

    /// <summary>Raises Resized (and redraws) when the size has changed since the last frame.</summary>
    internal void CheckResized()
    {
        Vector2 size = Size;
        if (size.X == _lastSize.X && size.Y == _lastSize.Y) return;
        _lastSize = size;
        QueueRedraw();
        Resized?.Invoke();
    }

    private protected override bool CopiesProperty(PropertyInfo property) =>
        base.CopiesProperty(property) && property.Name is not ("Position" or "Size" or "AnchorRight" or "AnchorBottom");

    private protected override void CopyStateTo(Node copy)
    {
        var control = (Control)copy;
        (control._anchorLeft, control._anchorTop, control._anchorRight, control._anchorBottom) = (_anchorLeft, _anchorTop, _anchorRight, _anchorBottom);
        (control._offsetLeft, control._offsetTop, control._offsetRight, control._offsetBottom) = (_offsetLeft, _offsetTop, _offsetRight, _offsetBottom);
    }
}
