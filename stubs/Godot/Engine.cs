namespace Godot;

public static partial class Engine
{
    public static ulong GetPhysicsFrames() => default!;
    public static Godot.Collections.Dictionary GetVersionInfo() => default!;
    public static int MaxFps { get; set; }
}
