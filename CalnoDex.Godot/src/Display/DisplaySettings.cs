using System;
using Godot;

namespace CalnoDex.Display;

/// <summary>
/// The player's display choices, reached at /root/DisplaySettings as an autoload: window mode and
/// size, frame rate, render scale, smoothing of the field and the interface, rounded geometry and
/// the HDR headroom. It also keeps every preference of the engine (audio, lighting, characters...)
/// in one file under the user folder; a preference is written to that file as soon as it is set.
/// </summary>
public partial class DisplaySettings : Node
{
    private const string PreferencesPath = "user://preferences.cfg";
    private const string Section = "display";
    private static ConfigFile _preferences;

    /// <summary>The preferences file, read once on first use. A missing or unreadable file reads as empty.</summary>
    private static ConfigFile Preferences
    {
        get
        {
            if (_preferences != null) return _preferences;
            _preferences = new ConfigFile();
            if (Godot.FileAccess.FileExists(PreferencesPath) && _preferences.Load(PreferencesPath) != Error.Ok)
                _preferences = new ConfigFile();
            return _preferences;
        }
    }

    /// <summary>The stored preference, or fallback when it was never set or holds another type.</summary>
    public static T Preference<[MustBeVariant] T>(string section, string key, T fallback)
    {
        if (!Preferences.HasSectionKey(section, key)) return fallback;
        Variant value = Preferences.GetValue(section, key);
        Variant expected = Variant.From(fallback);
        // Whole and fractional numbers stand for each other; 1 reads back as 1.0 for a float.
        bool numbers = value.VariantType is Variant.Type.Int or Variant.Type.Float
            && expected.VariantType is Variant.Type.Int or Variant.Type.Float;
        return value.VariantType == expected.VariantType || numbers ? value.As<T>() : fallback;
    }

    /// <summary>Sets a preference and writes the preferences file.</summary>
    public static void SetPreference<[MustBeVariant] T>(string section, string key, T value)
    {
        Preferences.SetValue(section, key, Variant.From(value));
        Error saved = Preferences.Save(PreferencesPath);
        if (saved != Error.Ok) GD.PushError($"The preferences could not be saved ({saved}).");
    }

    private bool _fullscreen;
    private Vector2I _windowSize;
    private int _frameRate;
    private float _renderScale = 1f;

    /// <summary>Fullscreen uses the display's native resolution; windowed uses <see cref="WindowSize"/>.</summary>
    public bool Fullscreen
    {
        get => _fullscreen;
        set { _fullscreen = value; ApplyWindow(); }
    }

    public Vector2I WindowSize
    {
        get => _windowSize;
        set { _windowSize = value; ApplyWindow(); }
    }

    /// <summary>The frame-rate cap; 0 draws at the display's own rate.</summary>
    public int FrameRate
    {
        get => _frameRate;
        set { _frameRate = Math.Max(0, value); Engine.MaxFps = _frameRate; }
    }

    /// <summary>The 3-D render scale of the window; 1 draws at the window's resolution.</summary>
    public float RenderScale
    {
        get => _renderScale;
        set { _renderScale = Math.Clamp(value, 0.25f, 2f); ApplyRenderScale(); }
    }

    /// <summary>Draws the field's textures smoothed rather than as sharp texels.</summary>
    public bool SmoothField { get; set; }

    /// <summary>Draws the interface (dialogue, menus) smoothed.</summary>
    public bool SmoothUi { get; set; }

    /// <summary>Rounds curved models.</summary>
    public bool RoundGeometry { get; set; }

    /// <summary>How far above 1.0 this display shows light; 1 for an SDR display.</summary>
    public double HdrHeadroom { get; set; } = 1.0;

    public override void _Ready()
    {
        _fullscreen = Preference(Section, "fullscreen", false);
        // Until a size is chosen, the window keeps the size the project opened it with.
        Vector2I opened = DisplayServer.WindowGetSize();
        _windowSize = new Vector2I(Preference(Section, "window_width", opened.X), Preference(Section, "window_height", opened.Y));
        _renderScale = Math.Clamp(Preference(Section, "render_scale", 1f), 0.25f, 2f);
        FrameRate = Preference(Section, "frame_rate", 0);
        SmoothField = Preference(Section, "smooth_field", false);
        SmoothUi = Preference(Section, "smooth_ui", false);
        RoundGeometry = Preference(Section, "round_geometry", false);
        HdrHeadroom = Math.Max(1.0, Preference(Section, "hdr_headroom", 1.0));
        // Controls rebound in the settings window replace the project's bindings of their actions.
        if (Preferences.HasSection("controls"))
            foreach (string action in Preferences.GetSectionKeys("controls"))
            {
                if (!InputMap.HasAction(action)) continue;
                InputMap.ActionEraseEvents(action);
                foreach (Variant bound in Preferences.GetValue("controls", action).AsGodotArray())
                    if (bound.AsGodotObject() is InputEvent input) InputMap.ActionAddEvent(action, input);
            }
        // A headless run has no window to size.
        if (DisplayServer.GetName() == "headless") return;
        ApplyWindow();
        ApplyRenderScale();
    }

    /// <summary>Writes the display choices to the preferences file.</summary>
    public void SavePreferences()
    {
        ConfigFile preferences = Preferences;
        preferences.SetValue(Section, "fullscreen", _fullscreen);
        preferences.SetValue(Section, "window_width", _windowSize.X);
        preferences.SetValue(Section, "window_height", _windowSize.Y);
        preferences.SetValue(Section, "frame_rate", _frameRate);
        preferences.SetValue(Section, "render_scale", _renderScale);
        preferences.SetValue(Section, "smooth_field", SmoothField);
        preferences.SetValue(Section, "smooth_ui", SmoothUi);
        preferences.SetValue(Section, "round_geometry", RoundGeometry);
        preferences.SetValue(Section, "hdr_headroom", HdrHeadroom);
        Error saved = preferences.Save(PreferencesPath);
        if (saved != Error.Ok) GD.PushError($"The display preferences could not be saved ({saved}).");
    }

    private void ApplyWindow()
    {
        if (!IsInsideTree() || DisplayServer.GetName() == "headless") return;
        if (_fullscreen)
        {
            DisplayServer.WindowSetMode(DisplayServer.WindowMode.Fullscreen);
            return;
        }
        if (DisplayServer.WindowGetMode() is DisplayServer.WindowMode.Fullscreen or DisplayServer.WindowMode.ExclusiveFullscreen)
            DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
        // A size larger than the screen is cut down to it, keeping the window whole.
        Vector2I screen = DisplayServer.ScreenGetUsableRect().Size;
        Vector2I size = new(Math.Min(_windowSize.X, screen.X), Math.Min(_windowSize.Y, screen.Y));
        if (size.X > 0 && size.Y > 0)
        {
            DisplayServer.WindowSetSize(size);
            DisplayServer.WindowSetPosition(DisplayServer.ScreenGetUsableRect().Position + (screen - size) / 2);
        }
    }

    private void ApplyRenderScale()
    {
        if (!IsInsideTree()) return;
        GetViewport().Scaling3DScale = _renderScale;
    }
}
