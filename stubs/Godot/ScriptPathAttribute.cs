namespace Godot;

public partial class ScriptPathAttribute : System.Attribute
{
    public ScriptPathAttribute(string @path) { }
}
