// The engine's stand-in (see stubs/README.md): the display: one window whose mode, size and position
// are kept, and no screen. The window starts at the project's viewport size, or 1280x720.
namespace Godot;

public static partial class DisplayServer
{
    public enum WindowMode : long
    {
        Windowed = 0,
        Fullscreen = 3,
        ExclusiveFullscreen = 4,
    }

    private static WindowMode _mode;
    private static Vector2I? _size;
    private static Vector2I _position;

    /// <summary>What GetName reports; "headless" makes the game run without its window's dialogs.</summary>
    internal static string Name { get; set; } = "standin";

    public static string GetName() => Name;

    /// <summary>There is no screen: its usable area is empty.</summary>
    public static Rect2I ScreenGetUsableRect(int @screen = -1) => new(0, 0, 0, 0);

    public static DisplayServer.WindowMode WindowGetMode(int @windowId = 0) => _mode;

    public static void WindowSetMode(DisplayServer.WindowMode @mode, int @windowId = 0) => _mode = @mode;

    public static Vector2I WindowGetSize(int @windowId = 0) =>
        _size ??= new Vector2I(Setting("display/window/size/viewport_width", 1280), Setting("display/window/size/viewport_height", 720));

    public static void WindowSetSize(Vector2I @size, int @windowId = 0) => _size = @size;

    public static void WindowSetPosition(Vector2I @position, int @windowId = 0) => _position = @position;

    private static int Setting(string name, int fallback) =>
        ProjectSettings.HasSetting(name) ? ProjectSettings.GetSetting(name).AsInt32() : fallback;
}
