namespace Godot;

public static partial class DisplayServer
{
    public enum WindowMode : long
    {
        Windowed = 0,
        Fullscreen = 3,
        ExclusiveFullscreen = 4,
    }

    public static string GetName() => default!;
    public static Rect2I ScreenGetUsableRect(int @screen = -1) => default!;
    public static DisplayServer.WindowMode WindowGetMode(int @windowId = 0) => default!;
    public static Vector2I WindowGetSize(int @windowId = 0) => default!;
    public static void WindowSetMode(DisplayServer.WindowMode @mode, int @windowId = 0) { }
    public static void WindowSetPosition(Vector2I @position, int @windowId = 0) { }
    public static void WindowSetSize(Vector2I @size, int @windowId = 0) { }
}
