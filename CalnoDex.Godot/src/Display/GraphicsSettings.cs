using System;
using Godot;

namespace CalnoDex.Display;

/// <summary>
/// The display and graphics rows of the settings window: fullscreen, window size, frame rate,
/// render scale and the smoothing and rounding switches. Every change goes straight to the
/// <see cref="DisplaySettings"/> autoload; the settings window saves it when it closes.
/// </summary>
public partial class GraphicsSettings : VBoxContainer
{
    // Window sizes offered in windowed mode, the 4:3 ones first.
    private static readonly Vector2I[] WindowSizes =
    [
        new(640, 480), new(960, 720), new(1280, 960), new(1600, 1200),
        new(1280, 720), new(1600, 900), new(1920, 1080), new(2560, 1440),
    ];
    private static readonly float[] RenderScales = [1f, 1.5f, 2f];

    private DisplaySettings _display;
    private CheckButton _fullscreen;
    private OptionButton _resolution;
    private OptionButton _frameRate;
    private OptionButton _renderScale;
    private CheckButton _smoothField;
    private CheckButton _smoothUi;
    private CheckButton _roundGeometry;

    /// <summary>The game's own frame rate, offered as the "Original" choice. Read when the rows are built.</summary>
    public int OriginalFrameRate { get; set; } = 60;

    public override void _Ready()
    {
        _display = GetNodeOrNull<DisplaySettings>("/root/DisplaySettings");
        AddThemeConstantOverride("separation", 6);
        _fullscreen = new CheckButton { Name = "Fullscreen", Text = "Fullscreen" };
        AddChild(_fullscreen);
        _resolution = new OptionButton { Name = "Resolution" };
        foreach (Vector2I size in WindowSizes) _resolution.AddItem($"{size.X} × {size.Y}");
        AddRow("Window size", _resolution);
        _frameRate = new OptionButton { Name = "FrameRate" };
        _frameRate.AddItem($"Original ({OriginalFrameRate} fps)");
        _frameRate.AddItem("Display rate");
        AddRow("Frame rate", _frameRate);
        _renderScale = new OptionButton { Name = "RenderScale" };
        foreach (float scale in RenderScales) _renderScale.AddItem($"{scale * 100:0}%");
        AddRow("Render scale", _renderScale);
        _smoothField = new CheckButton { Name = "SmoothField", Text = "Smooth field textures" };
        AddChild(_smoothField);
        _smoothUi = new CheckButton { Name = "SmoothUi", Text = "Smooth interface" };
        AddChild(_smoothUi);
        _roundGeometry = new CheckButton { Name = "RoundGeometry", Text = "Round curved models" };
        AddChild(_roundGeometry);

        _fullscreen.Toggled += on =>
        {
            if (_display != null) _display.Fullscreen = on;
            _resolution.Disabled = on;
        };
        _resolution.ItemSelected += index => { if (_display != null) _display.WindowSize = WindowSizes[index]; };
        _frameRate.ItemSelected += index => { if (_display != null) _display.FrameRate = index == 0 ? OriginalFrameRate : 0; };
        _renderScale.ItemSelected += index => { if (_display != null) _display.RenderScale = RenderScales[index]; };
        _smoothField.Toggled += on => { if (_display != null) _display.SmoothField = on; };
        _smoothUi.Toggled += on => { if (_display != null) _display.SmoothUi = on; };
        _roundGeometry.Toggled += on => { if (_display != null) _display.RoundGeometry = on; };
        Refresh();
    }

    /// <summary>Shows the current display choices. Without the DisplaySettings autoload every row is disabled.</summary>
    public void Refresh()
    {
        if (_fullscreen == null) return;
        bool available = _display != null;
        foreach (Node child in FindChildren("*", "BaseButton", true, false)) ((BaseButton)child).Disabled = !available;
        if (!available) return;
        // Without signals, so showing the values does not write them back.
        _fullscreen.SetPressedNoSignal(_display.Fullscreen);
        _resolution.Disabled = _display.Fullscreen;
        _resolution.Selected = Math.Max(0, Array.IndexOf(WindowSizes, _display.WindowSize));
        _frameRate.Selected = _display.FrameRate == 0 ? 1 : 0;
        int scale = Array.IndexOf(RenderScales, _display.RenderScale);
        _renderScale.Selected = scale < 0 ? 0 : scale;
        _smoothField.SetPressedNoSignal(_display.SmoothField);
        _smoothUi.SetPressedNoSignal(_display.SmoothUi);
        _roundGeometry.SetPressedNoSignal(_display.RoundGeometry);
    }

    private void AddRow(string label, Control control)
    {
        HBoxContainer row = new() { Name = control.Name + "Row" };
        row.AddChild(new Label { Text = label, CustomMinimumSize = new Vector2(160, 0) });
        control.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        row.AddChild(control);
        AddChild(row);
    }
}
