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

    public Control() { }
    public void AddThemeConstantOverride(StringName @name, int @constant) { }
    public void AddThemeFontOverride(StringName @name, Font @font) { }
    public void AddThemeFontSizeOverride(StringName @name, int @fontSize) { }
    public void AddThemeStyleboxOverride(StringName @name, StyleBox @stylebox) { }
    public float AnchorBottom { get; set; }
    public float AnchorRight { get; set; }
    public bool ClipContents { get; set; }
    public Vector2 CustomMinimumSize { get; set; }
    public Rect2 GetGlobalRect() => default!;
    public Rect2 GetRect() => default!;
    public void GrabFocus() { }
    public Control.MouseFilterEnum MouseFilter { get; set; }
    public Vector2 Position { get; set; }
    public event System.Action Resized;
    public Vector2 Scale { get; set; }
    public void SetAnchorsAndOffsetsPreset(Control.LayoutPreset @preset, Control.LayoutPresetMode @resizeMode = (Control.LayoutPresetMode)(0), int @margin = 0) { }
    public void SetAnchorsPreset(Control.LayoutPreset @preset, bool @keepOffsets = false) { }
    public Vector2 Size { get; set; }
    public Control.SizeFlags SizeFlagsHorizontal { get; set; }
}
