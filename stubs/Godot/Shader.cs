namespace Godot;

public partial class Shader : Resource
{
    public Shader() { }
    public string Code { get; set; }
    public Godot.Collections.Array GetShaderUniformList(bool @getGroups = false) => default!;
}
