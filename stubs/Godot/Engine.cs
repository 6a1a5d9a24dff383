// The engine's stand-in (see stubs/README.md): frame counters kept by the tree's frames, the frame
// rate cap (kept) and the engine's version (4.4.1).
namespace Godot;

public static partial class Engine
{
    /// <summary>The process frame being run, or the next one between frames.</summary>
    internal static ulong ProcessFrames { get; set; }

    /// <summary>The physics step being run, or the next one between frames.</summary>
    internal static ulong PhysicsFrames { get; set; }

    /// <summary>True during the physics step of a frame.</summary>
    internal static bool InPhysicsFrame { get; set; }

    public static ulong GetPhysicsFrames() => PhysicsFrames;

    public static int MaxFps { get; set; }

    public static Godot.Collections.Dictionary GetVersionInfo() => new()
    {
        ["major"] = 4,
        ["minor"] = 4,
        ["patch"] = 1,
        ["hex"] = 0x040401,
        ["status"] = "stable",
        ["build"] = "standin",
        ["hash"] = "",
        ["timestamp"] = 0,
        ["string"] = "4.4.1-stable (standin)",
    };
}
