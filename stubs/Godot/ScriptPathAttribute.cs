// The engine's stand-in (see stubs/README.md): names the res:// script file a C# class stands for.
namespace Godot;

[AttributeUsage(AttributeTargets.Class)]
public partial class ScriptPathAttribute(string path) : System.Attribute
{
    public string Path { get; } = path;
}
