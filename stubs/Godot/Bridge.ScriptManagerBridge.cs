// The engine's stand-in (see stubs/README.md): the script registry has nothing to look up here.
namespace Godot.Bridge;

public static partial class ScriptManagerBridge
{
    /// <summary>The engine registers the assembly's script classes here; the stand-in finds them
    /// by their [ScriptPath] when it loads a scene, so there is nothing to do.</summary>
    public static void LookupScriptsInAssembly(System.Reflection.Assembly @assembly) { }
}
