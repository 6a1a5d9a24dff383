namespace Godot.Bridge;

public static partial class ScriptManagerBridge
{
    public static void LookupScriptsInAssembly(System.Reflection.Assembly @assembly) { }
}
