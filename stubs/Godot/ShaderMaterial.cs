// The engine's stand-in (see stubs/README.md): a material made by a shader; keeps the values set
// for its uniforms.
using System.Collections.Immutable;

namespace Godot;

public partial class ShaderMaterial : Material
{
    // Replaced, never changed in place, so a copied material keeps its own values.
    private ImmutableDictionary<string, Variant> _parameters = ImmutableDictionary<string, Variant>.Empty;

    public ShaderMaterial() { }

    // A uniform never set reads as nil.
    public Variant GetShaderParameter(StringName @param) => _parameters.GetValueOrDefault(@param);

    // Setting nil clears the uniform.
    public void SetShaderParameter(StringName @param, Variant @value) =>
        _parameters = @value.VariantType == Variant.Type.Nil ? _parameters.Remove(@param) : _parameters.SetItem(@param, @value);

    public Shader Shader { get; set; }
}
