/*
 * Replaces mesh surface materials with "ordered" ShaderMaterial copies built from their materials,
 * keeps those copies in step with their sources, and puts the earlier materials back on release.
 * BindOrderedSurfaces walks each surface of a MeshInstance3D. It drops a binding whose mesh, copy
 * or source has changed, creates one when the material qualifies, and then calls
 * SyncOrderedMaterial. Bindings live in _orderBindings keyed by (instance, surface index).
 * ReleaseOrdering undoes them, and OrderedSource maps a copy back to its source. Generated shaders
 * are cached in the static OrderedCopies and OrderedShaders tables, so bindings with the same
 * source shader or the same variant share one Shader.
 */
using System.Runtime.CompilerServices;
using Godot;
using CalnoDex.Display;

namespace CalnoDex.World;

public partial class FieldScene : Node3D, IFieldPresentation
{
    /// <summary>
    /// Can be called again on the same instance: a surface whose binding still matches is only
    /// re-synced, while a stale binding is dropped and rebuilt in the same pass.
    /// </summary>
    private void BindOrderedSurfaces(MeshInstance3D view)
    {
        if (view.Mesh is null)
        {
            return;
        }

        // Under display space, an instance-wide MaterialOverride is handled as a whole, and no
        // per-surface binding is made.
        if (view.MaterialOverride is not null && DisplaySpace.Active)
        {
            BindDisplayOverride(view);
            return;
        }

        var mesh = view.Mesh;
        for (var surface = 0; surface < mesh.GetSurfaceCount(); surface++)
        {
            var key = (view, surface);
            var overridden = view.GetSurfaceOverrideMaterial(surface);
            // A surface that currently shows its depth-cue material belongs to the depth-cue
            // bindings, so it is left alone.
            if (_depthCueBindings.TryGetValue(key, out var cue) && overridden == cue.Cue)
            {
                continue;
            }

            if (_orderBindings.TryGetValue(key, out var binding))
            {
                // The binding is stale if the mesh was replaced or the surface no longer shows our
                // copy. It is forgotten without restoring anything, because the surface already
                // shows something else.
                if (binding.Mesh != mesh || overridden != binding.Ordered)
                {
                    _orderBindings.Remove(key);
                    binding = null;
                }
            }

            if (binding is not null)
            {
                // The source at bind time was the remembered override, or the mesh's own material
                // if there was none. If that no longer matches Source, the old override is put
                // back and `overridden` is updated, so the rebuild below reads the new material.
                var current = binding.Override ?? mesh.SurfaceGetMaterial(surface);
                if (current != binding.Source)
                {
                    view.SetSurfaceOverrideMaterial(surface, binding.Override);
                    overridden = binding.Override;
                    _orderBindings.Remove(key);
                    binding = null;
                }
            }

            if (binding is null)
            {
                // This is the material the surface would show without a binding: its own override
                // first, then the mesh material.
                var material = overridden ?? mesh.SurfaceGetMaterial(surface);
                var displayable = IsDisplayable(material);
                VertexLitMaterial? lit = null;
                // Vertex-lit materials are matched by reference against every entry in
                // _vertexLitMaterials, so only the registered ShaderMaterial instance counts.
                if (material is ShaderMaterial shaderMaterial)
                {
                    foreach (var candidate in _vertexLitMaterials.Values)
                    {
                        if (candidate.Material == shaderMaterial)
                        {
                            lit = candidate;
                            break;
                        }
                    }
                }

                // A surface qualifies if it is displayable, is a registered vertex-lit material,
                // or, under display space, passes IsLitStandard. Anything else keeps its material
                // untouched.
                if (!displayable && lit is null && !(DisplaySpace.Active && IsLitStandard(material)))
                {
                    continue;
                }

                // Override records the surface's previous override, which may be null, so release
                // and rebinding can restore exactly that. Ordered starts as an empty
                // ShaderMaterial that SyncOrderedMaterial fills in.
                var source = material;
                binding = new OrderBinding
                {
                    Source = source,
                    Ordered = new ShaderMaterial(),
                    Override = overridden,
                    Mesh = mesh,
                    Lit = lit,
                };
                _orderBindings[key] = binding;
                view.SetSurfaceOverrideMaterial(surface, binding.Ordered);
            }

            // Runs for both new and surviving bindings. Both sync paths return early when nothing
            // changed, so repeated calls stay cheap.
            SyncOrderedMaterial(binding);
        }
    }

    /// <summary>
    /// A null view releases every binding; otherwise only the bindings owned by that instance are
    /// released.
    /// </summary>
    private void ReleaseOrdering(MeshInstance3D? view)
    {
        List<(MeshInstance3D, int)>? released = null;
        foreach (var ((owner, surface), binding) in _orderBindings)
        {
            if (view is not null && owner != view)
            {
                continue;
            }

            // A negative surface index marks a binding of the instance-wide MaterialOverride
            // rather than of one surface.
            if (surface < 0)
            {
                // The source is restored only if the instance still exists and still shows our
                // copy. Otherwise the binding is simply forgotten.
                if (GodotObject.IsInstanceValid(owner) && owner.MaterialOverride == binding.Ordered)
                {
                    owner.MaterialOverride = binding.Source;
                }
            }
            else if (
                GodotObject.IsInstanceValid(owner)
                && owner.Mesh == binding.Mesh
                && surface < owner.GetSurfaceOverrideMaterialCount()
                && owner.GetSurfaceOverrideMaterial(surface) == binding.Ordered
            )
            {
                // Restoring a surface also requires the same mesh and an in-range index, because
                // the stored index refers to the mesh that was bound.
                owner.SetSurfaceOverrideMaterial(surface, binding.Override);
            }

            (released ??= []).Add((owner, surface));
        }

        // Keys are removed after the loop because the dictionary cannot be changed while it is
        // being enumerated. Every visited binding is removed, whether or not anything was
        // restored.
        if (released is not null)
        {
            foreach (var key in released)
            {
                _orderBindings.Remove(key);
            }
        }
    }

    /// Use the source material only when the current surface is this world's exact ordered copy.
    private bool OrderedSource(
        MeshInstance3D? view,
        int surface,
        Material? current,
        out Material? source,
        out Material? replaced
    )
    {
        // For example, a surface showing our copy yields Source and the override remembered at
        // bind time. A null material, an unbound key, or any other material yields false with both
        // outputs null.
        if (
            current is not null
            && _orderBindings.TryGetValue((view!, surface), out var binding)
            && binding.Ordered == current
        )
        {
            source = binding.Source;
            replaced = binding.Override;
            return true;
        }

        source = null;
        replaced = null;
        return false;
    }

    /// Only shaded standard faces with the default billboard and no next pass take the lit copy.
    /// Anything else keeps its own material.
    private static bool IsLitStandard(Material material)
    {
        return material is StandardMaterial3D standard
            && standard.ShadingMode != BaseMaterial3D.ShadingModeEnum.Unshaded
            && standard.BillboardMode == BaseMaterial3D.BillboardModeEnum.Disabled
            && standard.NextPass is null;
    }

    /// Keeps the ordered copy in step with its source: vertex-lit materials share an ordered copy
    /// of their shader and have their uniforms copied, standard materials get a generated variant
    /// shader and only changed values are written.
    private static void SyncOrderedMaterial(OrderBinding binding)
    {
        var ordered = binding.Ordered;
        if (binding.Lit is { } lit)
        {
            // LitChanges is a snapshot of the vertex-lit material's Changes value. While they are
            // equal there is nothing new to copy.
            if (binding.LitChanges == lit.Changes)
            {
                return;
            }

            var source = lit.Material;
            // One copy is built per source shader and shared by every binding of it. The name of
            // each uniform entry is read once here, so later syncs copy values by name without
            // querying the shader again.
            if (!OrderedCopies.TryGetValue(source.Shader, out var copy))
            {
                var uniforms = source.Shader.GetShaderUniformList(false);
                var uniformNames = new StringName[uniforms.Count];
                for (var index = 0; index < uniformNames.Length; index++)
                {
                    uniformNames[index] = uniforms[index].AsGodotDictionary()["name"].AsStringName();
                }

                copy = new OrderedCopy(
                    new Shader { Code = WithOrdering(VertexLightShader(lit.Source, false, true, false).Code) },
                    uniformNames
                );
                OrderedCopies.Add(source.Shader, copy);
            }

            // The shader is reassigned only when it is a different object, which leaves a copy
            // that already uses it untouched.
            if (!ReferenceEquals(ordered.Shader, copy.Shader))
            {
                ordered.Shader = copy.Shader;
            }

            ordered.RenderPriority = source.RenderPriority;
            foreach (var uniform in copy.Uniforms)
            {
                // Render priority and all uniforms are copied whenever Changes moves, with no
                // per-value comparison.
                ordered.SetShaderParameter(uniform, source.GetShaderParameter(uniform));
            }

            binding.LitChanges = lit.Changes;
            return;
        }

        // The non-vertex-lit path reads Source as a StandardMaterial3D. The variant below keeps
        // only the settings the generated shader supports and maps the others to a default.
        var material = (StandardMaterial3D)binding.Source;
        var transparency = material.Transparency;
        var blends = transparency == BaseMaterial3D.TransparencyEnum.Alpha;
        var cuts = transparency == BaseMaterial3D.TransparencyEnum.AlphaScissor;
        var prepass = transparency == BaseMaterial3D.TransparencyEnum.AlphaDepthPrePass;
        // Blend mode counts only under Alpha transparency. For example, Alpha with Add gives Add,
        // while Disabled transparency with Add gives Mix. Unlisted cull, depth and filter values
        // fall back to Disabled, OpaqueOnly and Nearest. Unlisted transparency modes become
        // Disabled, and keep-scale counts only when billboarded.
        var variant = new OrderedVariant(
            blends ? material.BlendMode is BaseMaterial3D.BlendModeEnum.Mul
                or BaseMaterial3D.BlendModeEnum.Sub
                or BaseMaterial3D.BlendModeEnum.Add
            ? material.BlendMode
            : BaseMaterial3D.BlendModeEnum.Mix
            : BaseMaterial3D.BlendModeEnum.Mix,
            material.CullMode is BaseMaterial3D.CullModeEnum.Back or BaseMaterial3D.CullModeEnum.Front
            ? material.CullMode
            : BaseMaterial3D.CullModeEnum.Disabled,
            material.DepthDrawMode is BaseMaterial3D.DepthDrawModeEnum.Always or BaseMaterial3D.DepthDrawModeEnum.Disabled
            ? material.DepthDrawMode
            : BaseMaterial3D.DepthDrawModeEnum.OpaqueOnly,
            material.TextureFilter >= BaseMaterial3D.TextureFilterEnum.Nearest
            && material.TextureFilter <= BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic
                ? material.TextureFilter
                : BaseMaterial3D.TextureFilterEnum.Nearest,
            material.TextureRepeat,
            cuts
                ? BaseMaterial3D.TransparencyEnum.AlphaScissor
                : prepass
                ? BaseMaterial3D.TransparencyEnum.AlphaDepthPrePass
                : blends
                ? BaseMaterial3D.TransparencyEnum.Alpha
                : BaseMaterial3D.TransparencyEnum.Disabled,
            material.ShadingMode != BaseMaterial3D.ShadingModeEnum.Unshaded,
            material.BillboardMode,
            material.BillboardMode != BaseMaterial3D.BillboardModeEnum.Disabled && material.BillboardKeepScale,
            !material.VertexColorUseAsAlbedo
                ? VertexColour.None
                : material.VertexColorIsSrgb
                ? VertexColour.Display
                : VertexColour.Linear
        );
        // The variant is both the change test and the cache key. Materials with equal variants
        // reuse one generated shader across all bindings.
        if (binding.Variant != variant)
        {
            if (!OrderedShaders.TryGetValue(variant, out var variantShader))
            {
                var operation =
                    variant.Blend switch
                    {
                        BaseMaterial3D.BlendModeEnum.Add => "add",
                        BaseMaterial3D.BlendModeEnum.Sub => "sub",
                        BaseMaterial3D.BlendModeEnum.Mul => "mul",
                        _ => "mix",
                    };
                var cull =
                    variant.Cull switch
                    {
                        BaseMaterial3D.CullModeEnum.Back => "back",
                        BaseMaterial3D.CullModeEnum.Front => "front",
                        _ => "disabled",
                    };
                var depth =
                    variant.Depth switch
                    {
                        BaseMaterial3D.DepthDrawModeEnum.Always => "always",
                        BaseMaterial3D.DepthDrawModeEnum.Disabled => "never",
                        _ => "opaque",
                    };
                var filter =
                    variant.Filter switch
                    {
                        BaseMaterial3D.TextureFilterEnum.Linear => "filter_linear",
                        BaseMaterial3D.TextureFilterEnum.NearestWithMipmaps => "filter_nearest_mipmap",
                        BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps => "filter_linear_mipmap",
                        BaseMaterial3D.TextureFilterEnum.NearestWithMipmapsAnisotropic => "filter_nearest_mipmap_anisotropic",
                        BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic => "filter_linear_mipmap_anisotropic",
                        _ => "filter_nearest",
                    };
                var repeat = variant.Repeat ? "repeat_enable" : "repeat_disable";
                // Without a cut mode, ALPHA is never written. Scissor passes the threshold to the
                // renderer. The depth prepass mode raises alpha to 1.0 at or above the threshold,
                // so those texels draw fully opaque.
                var alpha =
                    variant.Cut == BaseMaterial3D.TransparencyEnum.Disabled
                    ? ""
                    : "ALPHA = albedo.a * albedo_tex.a;"
                    + (
                        variant.Cut == BaseMaterial3D.TransparencyEnum.AlphaScissor
                        ? " ALPHA_SCISSOR_THRESHOLD = alpha_scissor_threshold;"
                        : variant.Cut == BaseMaterial3D.TransparencyEnum.AlphaDepthPrePass
                        ? " ALPHA = ALPHA >= alpha_scissor_threshold ? 1.0 : ALPHA;"
                        : ""
                    );
                // The depth_prepass_alpha render mode is added only for the prepass variant,
                // alongside the alpha rule above.
                var depthPass = variant.Cut == BaseMaterial3D.TransparencyEnum.AlphaDepthPrePass ? ", depth_prepass_alpha" : "";
                var billboarded = variant.Billboard != BaseMaterial3D.BillboardModeEnum.Disabled;
                // Enabled billboards take the camera's rotation columns with the model's origin.
                // FixedY keeps world up and turns the other two axes toward the camera. Keep-scale
                // then multiplies in each model axis length, and billboards rebuild the normal
                // matrix from the new modelview.
                var model =
                    (
                        variant.Billboard switch
                        {
                            BaseMaterial3D.BillboardModeEnum.Enabled =>
                                "MODELVIEW_MATRIX = VIEW_MATRIX * mat4(MAIN_CAM_INV_VIEW_MATRIX[0], MAIN_CAM_INV_VIEW_MATRIX[1], MAIN_CAM_INV_VIEW_MATRIX[2], MODEL_MATRIX[3]);",
                            BaseMaterial3D.BillboardModeEnum.FixedY =>
                                "MODELVIEW_MATRIX = VIEW_MATRIX * mat4(vec4(normalize(cross(vec3(0.0, 1.0, 0.0), MAIN_CAM_INV_VIEW_MATRIX[2].xyz)), 0.0), vec4(0.0, 1.0, 0.0, 0.0), vec4(normalize(cross(MAIN_CAM_INV_VIEW_MATRIX[0].xyz, vec3(0.0, 1.0, 0.0))), 0.0), MODEL_MATRIX[3]);",
                            _ => "",
                        }
                    )
                    + (
                        variant.BillboardKeepScale
                            ? "MODELVIEW_MATRIX *= mat4(vec4(length(MODEL_MATRIX[0].xyz), 0.0, 0.0, 0.0), vec4(0.0, length(MODEL_MATRIX[1].xyz), 0.0, 0.0), vec4(0.0, 0.0, length(MODEL_MATRIX[2].xyz), 0.0), vec4(0.0, 0.0, 0.0, 1.0));"
                            : ""
                    )
                    + (
                        billboarded
                            ? "MODELVIEW_NORMAL_MATRIX = mat3(MODELVIEW_MATRIX);"
                            : ""
                    );
                // DisplayFunction is inserted only for billboarded variants, which are later
                // passed through DisplaySpace.WithFunctions instead of WithOrdering.
                var function = billboarded ? DisplayFunction : "";
                // Vertex colour stored in display space multiplies the texture as is. Linear
                // vertex colour has its rgb passed through solderen_encode first, and its alpha is
                // used unchanged.
                var afterShown =
                    variant.Colour switch
                    {
                        VertexColour.None => "",
                        VertexColour.Display => "albedo_tex *= COLOR;",
                        _ => "albedo_tex *= vec4(solderen_encode(COLOR.rgb), COLOR.a);",
                    };
                // Unlit variants add `unshaded` to the render mode. Only lit variants write
                // ROUGHNESS, METALLIC and SPECULAR, so the three uniforms stay unused in unlit
                // shaders.
                var shaderCode =
                    "shader_type spatial;\r\nrender_mode "
                    + $"{(variant.Lit ? "" : "unshaded, ")}blend_{operation}, cull_{cull}, depth_draw_{depth}{depthPass};\r\n"
                    + $"{function}"
                    + "\r\nuniform vec4 albedo = vec4(1.0);\r\n"
                    + $"uniform sampler2D texture_albedo : {filter}, {repeat};\r\n"
                    + "uniform bool textured = false;\r\nuniform vec3 uv1_scale = vec3(1.0);\r\nuniform vec3 uv1_offset = vec3(0.0);\r\n"
                    + "uniform float alpha_scissor_threshold = 0.5;\r\nuniform float roughness = 1.0;\r\n"
                    + "uniform float metallic = 0.0;\r\nuniform float specular = 0.5;\r\nvoid vertex() {\r\n    "
                    + $"{model}"
                    + "\r\n    UV = UV * uv1_scale.xy + uv1_offset.xy;\r\n}\r\nvoid fragment() {\r\n    vec4 albedo_tex = textured ? texture(texture_albedo, UV) : vec4(1.0);\r\n    "
                    + $"{afterShown}"
                    + "\r\n    // Display values throughout (texture and colour as stored): the product is the colour shown,\r\n"
                    + "    // handed to the output space exactly (solderen_shown), as it is (display space) or decoded to linear.\r\n"
                    + "    vec3 shown = min(albedo.rgb * albedo_tex.rgb, vec3(1.0));\r\n    ALBEDO = OUTPUT_IS_SRGB ? solderen_shown(shown) : solderen_out(shown);\r\n    "
                    + $"{(variant.Lit ? "ROUGHNESS = roughness; METALLIC = metallic; SPECULAR = specular;" : "")}"
                    + $"\r\n    {alpha}\r\n}}";
                variantShader = new Shader
                {
                    Code = billboarded ? DisplaySpace.WithFunctions(shaderCode) : WithOrdering(shaderCode),
                };
                OrderedShaders[variant] = variantShader;
            }

            ordered.Shader = variantShader;
            binding.Variant = variant;
            // Clearing Applied makes the value step below write every parameter to the new shader,
            // instead of only the ones that differ.
            binding.Applied = null;
        }

        var values = new OrderedValues(
            material.RenderPriority,
            material.AlbedoColor,
            material.AlbedoTexture,
            material.Uv1Scale,
            material.Uv1Offset,
            material.AlphaScissorThreshold,
            material.Roughness,
            material.Metallic,
            material.MetallicSpecular
        );
        if (binding.Applied is { } applied)
        {
            // With the shader unchanged and every value equal to the last write, the material
            // already matches its source.
            if (applied == values)
            {
                return;
            }
        }

        // A fresh binding, or one whose shader just changed, writes every value. Otherwise only
        // the fields that differ from the last applied set are written.
        var fresh = binding.Applied is null;
        var old = binding.Applied.GetValueOrDefault();
        if (fresh || old.Priority != values.Priority)
        {
            ordered.RenderPriority = values.Priority;
        }

        if (fresh || old.Albedo != values.Albedo)
        {
            ordered.SetShaderParameter(
                AlbedoParameter,
                new Vector4(values.Albedo.R, values.Albedo.G, values.Albedo.B, values.Albedo.A)
            );
        }

        // The `textured` flag changes only when a texture appears or disappears. When the texture
        // is removed, the old sampler value stays set but the shader stops reading it.
        if (fresh || (old.Texture is null) != (values.Texture is null))
        {
            ordered.SetShaderParameter(TexturedParameter, values.Texture is not null);
        }

        // The texture is compared by reference, so a different texture object is always rewritten,
        // even if it has the same contents.
        if (values.Texture is not null && (fresh || !ReferenceEquals(old.Texture, values.Texture)))
        {
            ordered.SetShaderParameter(TextureParameter, values.Texture);
        }

        if (fresh || old.Uv1Scale != values.Uv1Scale)
        {
            ordered.SetShaderParameter(Uv1ScaleParameter, values.Uv1Scale);
        }

        if (fresh || old.Uv1Offset != values.Uv1Offset)
        {
            ordered.SetShaderParameter(Uv1OffsetParameter, values.Uv1Offset);
        }

        if (fresh || old.Scissor != values.Scissor)
        {
            ordered.SetShaderParameter(ScissorParameter, values.Scissor);
        }

        if (fresh || old.Roughness != values.Roughness)
        {
            ordered.SetShaderParameter(RoughnessParameter, values.Roughness);
        }

        if (fresh || old.Metallic != values.Metallic)
        {
            ordered.SetShaderParameter(MetallicParameter, values.Metallic);
        }

        if (fresh || old.Specular != values.Specular)
        {
            ordered.SetShaderParameter(SpecularParameter, values.Specular);
        }

        // Recording the values just written is what lets the next sync write only the differences.
        binding.Applied = values;
    }

    /// Adds the ordering code, then affine texture sampling.
    internal static string WithOrdering(string code)
    {
        return WithAffineTextures(WithOrderingCode(code));
    }
}
