// The engine's stand-in (see stubs/README.md): the script path by which scenes and project.godot name a class.
namespace Godot;

/// <summary>The res:// path of the script a class is, by which scenes and project.godot name it.</summary>
[System.AttributeUsage(System.AttributeTargets.Class)]
public sealed partial class ScriptPathAttribute : System.Attribute
{
    public ScriptPathAttribute(string @path) => Path = @path;

    public string Path { get; }
}
