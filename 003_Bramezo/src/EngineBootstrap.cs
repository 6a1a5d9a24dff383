using CalnoDex;
using CalnoDex.Host;

namespace Bramezo;

[ScriptPath("res://EngineBootstrap.cs")]
public class EngineBootstrap : SceneManager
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
