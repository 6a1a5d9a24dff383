using System;

namespace CalnoDex.Host;

/// <summary>Initializes shared engine bindings for both editor and runtime hosts.</summary>
public static class EngineRuntime
{
    private static bool _initialized;

    /// <summary>Registers Solderen's Godot-visible C# types once.</summary>
    public static void Initialize()
    {
        if (_initialized) { return; }
        // The flag is set before the lookup, so a lookup that throws is never attempted again.
        _initialized = true;
        try
        {
            // Makes Godot-visible types in the assembly holding SceneManager known to the engine.
            Godot.Bridge.ScriptManagerBridge.LookupScriptsInAssembly(typeof(SceneManager).Assembly);
        }
        catch (ArgumentException)
        {
            // Reloaded game hosts can observe the same shared engine assembly.
            // Its Godot classes have already been registered.
        }
    }
}
