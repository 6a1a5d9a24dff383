using CalnoDex;
using CalnoDex.Host;
using Godot;

namespace Bramezo;

[ScriptPath("res://src/EngineBootstrap.cs")]
public partial class EngineBootstrap : SceneManager
{
    /// <summary>
    /// Static constructor, so the runtime starts before SceneManager's constructor runs.
    /// </summary>
    static EngineBootstrap()
    {
        // Initialize the Engine Runtime Framework first
        EngineRuntime.Initialize();
    }
}
