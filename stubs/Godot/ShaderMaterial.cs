namespace Godot;

public partial class ShaderMaterial : Material
{
    public ShaderMaterial() { }
    public Variant GetShaderParameter(StringName @param) => default!;
    public void SetShaderParameter(StringName @param, Variant @value) { }
    public Shader Shader { get; set; }
}
