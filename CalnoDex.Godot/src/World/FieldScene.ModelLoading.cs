/*
 * Turns each model dictionary into an ArrayMesh, walking its blocks and their groups and adding
 * one triangle surface and one StandardMaterial3D for every group that has vertices. Each model
 * takes two passes over its groups: the first finds the largest morph count, and the second
 * decodes and checks vertex, normal, skinning, morph and custom-channel data before building the
 * surface. The material is set up from the group's keys and then recorded in shared per-material
 * collections such as Materials, _materialTextures, _levelOnlyMaterials, MaterialAnimations and
 * the light tables. A failed check returns at once, and entries already added for earlier groups
 * stay in those collections.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Godot;

namespace CalnoDex.World;

/// <summary>
/// The live field scene, built from the extracted model tables. Owns the
/// per-model meshes and the per-surface materials together with their
/// texture, light and animation data.
/// </summary>
public partial class FieldScene : Node3D, IFieldPresentation
{

    /// <summary>Builds one ArrayMesh per model, with one StandardMaterial3D per
    /// surface, from the `models` array; `textures` maps an atlas path to the
    /// loaded texture. Malformed tables and missing textures return an error.</summary>
    public Error LoadModels(Godot.Collections.Array models, Godot.Collections.Dictionary textures)
    {
        // A model's mesh reaches ModelMeshes only after all of its groups pass, but materials from
        // its earlier groups are already registered by then.
        foreach (Variant mv in models)
        {
            Godot.Collections.Dictionary model = mv.AsGodotDictionary();
            ArrayMesh mesh = new();
            // The count is found before any surface exists because Godot only accepts
            // AddBlendShape on an ArrayMesh that has no surfaces yet.
            int morphCount = 0;
            List<SurfaceSource> sources = new();
            // Every surface gets the same blend-shape count: the longest
            // morph list of any group in the model.
            foreach (Variant bv in model["blocks"].AsGodotArray())
            {
                foreach (Variant gv in bv.AsGodotDictionary()["groups"].AsGodotArray())
                {
                    int before = morphCount;
                    Godot.Collections.Array morphs0 = gv.AsGodotDictionary().GetValueOrDefault("morphs", new Godot.Collections.Array()).AsGodotArray();
                    // Groups without "morphs" count as zero; groups listing 2 and 5 morphs give
                    // morphCount 5.
                    morphCount = Math.Max(before, morphs0.Count);
                }
            }
            // Relative mode matches the per-vertex deltas built later, which are offsets from the
            // base positions.
            mesh.BlendShapeMode = Mesh.BlendShapeMode.Relative;
            // Blend shapes are named by index: "0", "1", and so on.
            for (int i = 0; i < morphCount; i++) mesh.AddBlendShape(i.ToString());
            foreach (Variant bv in model["blocks"].AsGodotArray())
            {
                foreach (Variant gv in bv.AsGodotDictionary()["groups"].AsGodotArray())
                {
                    Godot.Collections.Dictionary group = gv.AsGodotDictionary();
                    Variant verts = group["vertices"];
                    bool packed = verts.VariantType is Variant.Type.PackedInt32Array or Variant.Type.PackedInt64Array
                        or Variant.Type.PackedFloat32Array or Variant.Type.PackedFloat64Array;
                    // AsFloat32Array also converts packed int and double arrays, so all four
                    // packed types end up as floats.
                    float[] packed32 = packed ? verts.AsFloat32Array() : null;
                    Godot.Collections.Array unpacked = packed ? null : verts.AsGodotArray();
                    int n = packed ? packed32.Length : unpacked.Count;
                    // Empty groups add no surface, material or source entry, so surface indices
                    // can fall behind group indices.
                    if (n == 0) continue;
                    // Flat numeric arrays hold three components per vertex;
                    // otherwise every vertex is an array of its own.
                    bool strict = packed || unpacked[0].VariantType is Variant.Type.Float or Variant.Type.Int;
                    Vector3[] v = new Vector3[strict ? n / 3 : n];
                    Vector2[] uv = new Vector2[v.Length];
                    Color[] cols = new Color[v.Length];
                    if (strict)
                    {
                        // Component counts must match the vertex count exactly.
                        float[] pv = packed32 ?? verts.AsFloat32Array();
                        float[] puv = group["uv"].AsFloat32Array();
                        float[] pc = group["colors"].AsFloat32Array();
                        // For 3 vertices this needs exactly 9 position, 6 UV and 12 colour values.
                        if (pv.Length != v.Length * 3 || puv.Length != v.Length * 2
                         || pc.Length != v.Length * 4) return Error.InvalidData;
                        for (int i = 0; i < v.Length; i++)
                        {
                            v[i] = new Vector3(pv[i * 3], pv[i * 3 + 1], pv[i * 3 + 2]);
                            uv[i] = new Vector2(puv[i * 2], puv[i * 2 + 1]);
                            cols[i] = new Color(pc[i * 4], pc[i * 4 + 1], pc[i * 4 + 2], pc[i * 4 + 3]);
                        }
                    }
                    else
                    {
                        Godot.Collections.Array uvs = group["uv"].AsGodotArray();
                        Godot.Collections.Array colors = group["colors"].AsGodotArray();
                        // The nested layout only needs at least one UV and colour entry per
                        // vertex; extra entries are ignored, and each inner array is read by its
                        // leading indices.
                        if (uvs.Count < v.Length || colors.Count < v.Length) return Error.InvalidData;
                        for (int i = 0; i < v.Length; i++)
                        {
                            Godot.Collections.Array p = unpacked[i].AsGodotArray();
                            v[i] = new Vector3(p[0].AsSingle(), p[1].AsSingle(), p[2].AsSingle());
                            Godot.Collections.Array u = uvs[i].AsGodotArray();
                            uv[i] = new Vector2(u[0].AsSingle(), u[1].AsSingle());
                            Godot.Collections.Array c = colors[i].AsGodotArray();
                            cols[i] = new Color(c[0].AsSingle(), c[1].AsSingle(), c[2].AsSingle(), c[3].AsSingle());
                        }
                    }
                    // Table normals are used when present; otherwise flat
                    // face normals are generated per triangle.
                    Vector3[] norms = new Vector3[v.Length];
                    if (group.ContainsKey("normals"))
                    {
                        Variant packedNormals = group["normals"];
                        bool packedNormalsSrc = packedNormals.VariantType
                            is Variant.Type.PackedInt32Array or Variant.Type.PackedInt64Array
                            or Variant.Type.PackedFloat32Array or Variant.Type.PackedFloat64Array;
                        Godot.Collections.Array unpackedNormals = packedNormalsSrc
                            ? null : packedNormals.AsGodotArray();
                        // An empty plain array goes to the nested branch, where its count of zero
                        // fails against a non-empty vertex list.
                        bool packedNormalsForm = packedNormalsSrc
                            || (unpackedNormals.Count > 0
                                && unpackedNormals[0].VariantType is Variant.Type.Float or Variant.Type.Int);
                        if (packedNormalsForm)
                        {
                            float[] pn = packedNormals.AsFloat32Array();
                            // Zero-length or non-finite normals are rejected rather than
                            // normalized.
                            if (pn.Length != v.Length * 3) return Error.InvalidData;
                            for (int i = 0; i < v.Length; i++)
                            {
                                Vector3 normal = new(pn[i * 3], pn[i * 3 + 1], pn[i * 3 + 2]);
                                if (!normal.IsFinite() || normal.LengthSquared() == 0f) return Error.InvalidData;
                                norms[i] = normal.Normalized();
                            }
                        }
                        else
                        {
                            if (unpackedNormals.Count != v.Length) return Error.InvalidData;
                            for (int i = 0; i < v.Length; i++)
                            {
                                Godot.Collections.Array p = unpackedNormals[i].AsGodotArray();
                                if (p.Count != 3) return Error.InvalidData;
                                Vector3 normal = new(p[0].AsSingle(), p[1].AsSingle(),
                                    p[2].AsSingle());
                                if (!normal.IsFinite() || normal.LengthSquared() == 0f)
                                    return Error.InvalidData;
                                norms[i] = normal.Normalized();
                            }
                        }
                    }
                    else
                    {
                        // Generated normals need whole triangles: 6 vertices give two faces, each
                        // normal coming from (v1 − v0) × (v2 − v0), so the winding sets its
                        // direction.
                        if (v.Length % 3 != 0) return Error.InvalidData;
                        for (int i = 0; i < v.Length; i += 3)
                        {
                            Vector3 normal = (v[i + 1] - v[i]).Cross(v[i + 2] - v[i]).Normalized();
                            for (int j = 0; j < 3; j++) norms[i + j] = normal;
                        }
                    }
                    Godot.Collections.Array arrays = new();
                    // The array list is sized to ArrayType.Max, and slots that are never filled
                    // stay empty, as AddSurfaceFromArrays expects.
                    arrays.Resize((int)Mesh.ArrayType.Max);
                    arrays[(int)Mesh.ArrayType.Vertex] = v;
                    arrays[(int)Mesh.ArrayType.Normal] = norms;
                    arrays[(int)Mesh.ArrayType.TexUV] = uv;
                    arrays[(int)Mesh.ArrayType.Color] = cols;
                    if (group.ContainsKey("bones"))
                    {
                        // Bones need weights: four bone indices and four weights per vertex, so 3
                        // vertices need 12 of each. Negative bones and non-finite weights are
                        // rejected.
                        if (!group.ContainsKey("weights")) return Error.InvalidData;
                        int[] bones = group["bones"].AsInt32Array();
                        float[] weights = group["weights"].AsFloat32Array();
                        if (bones.Length != v.Length * 4 || weights.Length != v.Length * 4)
                            return Error.InvalidData;
                        foreach (int bone in bones)
                            if (bone < 0) return Error.InvalidData;
                        foreach (float weight in weights)
                            if (!float.IsFinite(weight)) return Error.InvalidData;
                        arrays[(int)Mesh.ArrayType.Bones] = bones;
                        arrays[(int)Mesh.ArrayType.Weights] = weights;
                    }
                    // Every surface gets exactly morphCount blend arrays, matching the mesh's
                    // blend-shape count. Shapes past a group's own morph list keep zero deltas.
                    Godot.Collections.Array<Godot.Collections.Array> morphs = new();
                    Godot.Collections.Array morphsv = group.GetValueOrDefault("morphs", new Godot.Collections.Array()).AsGodotArray();
                    for (int m = 0; m < morphCount; m++)
                    {
                        Godot.Collections.Array morph = new();
                        morph.Resize((int)Mesh.ArrayType.Max);
                        Vector3[] delta = new Vector3[v.Length];
                        if (m < morphsv.Count)
                        {
                            Godot.Collections.Array d = morphsv[m].AsGodotArray();
                            // Each morph needs at least one delta per vertex; extra deltas are
                            // ignored.
                            if (d.Count < v.Length) return Error.InvalidData;
                            for (int i = 0; i < v.Length; i++)
                            {
                                Godot.Collections.Array p = d[i].AsGodotArray();
                                delta[i] = new Vector3(p[0].AsSingle(), p[1].AsSingle(), p[2].AsSingle());
                            }
                        }
                        morph[(int)Mesh.ArrayType.Vertex] = delta;
                        // Morphs move positions only; their normal deltas stay zero.
                        morph[(int)Mesh.ArrayType.Normal] = new Vector3[v.Length];
                        morphs.Add(morph);
                    }
                    // Light normals go into CUSTOM0, three floats per vertex, and their presence
                    // also gates the light_diffuse, light_specular and light_reflection keys
                    // below.
                    bool exactLights = group.ContainsKey("light_normals");
                    if (exactLights)
                    {
                        float[] lightNormals = group["light_normals"].AsFloat32Array();
                        if (lightNormals.Length != v.Length * 3) return Error.InvalidData;
                        foreach (float component in lightNormals)
                            if (!float.IsFinite(component)) return Error.InvalidData;
                        arrays[(int)Mesh.ArrayType.Custom0] = lightNormals;
                    }
                    bool hasCorners = group.ContainsKey("order_corners");
                    if (hasCorners)
                    {
                        // order_corners holds 12 floats per vertex, split into three RGBA
                        // channels: values 0–3 go to CUSTOM1, 4–7 to CUSTOM2 and 8–11 to CUSTOM3,
                        // so vertex i's value 5 lands at corner[1][i*4+1].
                        float[] corners = group["order_corners"].AsFloat32Array();
                        if (corners.Length != v.Length * 12) return Error.InvalidData;
                        foreach (float component in corners)
                            if (!float.IsFinite(component)) return Error.InvalidData;
                        float[][] corner = { new float[v.Length * 4], new float[v.Length * 4], new float[v.Length * 4] };
                        for (int i = 0; i < v.Length; i++)
                            for (int j = 0; j < 12; j++)
                                corner[j / 4][i * 4 + j % 4] = corners[i * 12 + j];
                        arrays[(int)Mesh.ArrayType.Custom1] = corner[0];
                        arrays[(int)Mesh.ArrayType.Custom2] = corner[1];
                        arrays[(int)Mesh.ArrayType.Custom3] = corner[2];
                    }
                    // Each custom channel's float format is packed into the surface format flags
                    // at that channel's shift; the custom arrays are declared with these formats.
                    long flags = exactLights ? (long)Mesh.ArrayCustomFormat.RgbFloat << (int)Mesh.ArrayFormat.FormatCustom0Shift : 0L;
                    if (hasCorners) flags |= ((long)Mesh.ArrayCustomFormat.RgbaFloat << (int)Mesh.ArrayFormat.FormatCustom1Shift)
                        | ((long)Mesh.ArrayCustomFormat.RgbaFloat << (int)Mesh.ArrayFormat.FormatCustom2Shift)
                        | ((long)Mesh.ArrayCustomFormat.RgbaFloat << (int)Mesh.ArrayFormat.FormatCustom3Shift);
                    // A mesh holds at most 256 surfaces, so a 257th non-empty group fails here
                    // before it is added.
                    if (mesh.GetSurfaceCount() >= 256)
                        return Error.InvalidData;
                    mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays,
                        morphs, null, (Mesh.ArrayFormat)flags);
                    // Records the decoded positions, UVs, colours, the CUSTOM0 light normals and
                    // the raw unsplit corner floats for this surface. The list is only stored for
                    // morph-free models.
                    sources.Add(new(v, uv, cols, null, false,
                        exactLights ? (float[])arrays[(int)Mesh.ArrayType.Custom0] : null,
                        hasCorners ? group["order_corners"].AsFloat32Array() : null));
                    // "texture" is read from every group; an empty string leaves the surface
                    // untextured.
                    string texture = group["texture"].AsString();
                    StandardMaterial3D mat = new() { VertexColorUseAsAlbedo = true, Roughness = 1.0f };
                    // Any cull value other than "back" or "front", or a missing one, turns culling
                    // off.
                    mat.CullMode = group.GetValueOrDefault("cull", "none").AsString() switch
                    {
                        "back" => BaseMaterial3D.CullModeEnum.Back,
                        "front" => BaseMaterial3D.CullModeEnum.Front,
                        _ => BaseMaterial3D.CullModeEnum.Disabled,
                    };
                    _materialTextures.Add(mat, texture);
                    if (group.GetValueOrDefault("unshaded", false).AsBool())
                        mat.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
                    if (!group.GetValueOrDefault("fog", true).AsBool()) mat.DisableFog = true;
                    if (group.GetValueOrDefault("vertex_color_srgb", false).AsBool())
                        mat.VertexColorIsSrgb = true;
                    string billboard = group.GetValueOrDefault("billboard", "none").AsString();
                    // Billboard values other than "y" and "full" leave the mode unchanged.
                    if (billboard == "y" || billboard == "full")
                        mat.BillboardMode = billboard == "y" ? BaseMaterial3D.BillboardModeEnum.FixedY : BaseMaterial3D.BillboardModeEnum.Enabled;
                    if (texture != "")
                    {
                        Godot.Collections.Dictionary atlases = (Godot.Collections.Dictionary)textures;
                        Variant atlasVariant = atlases.GetValueOrDefault(texture);
                        // A texture path with no entry, or with a value that is not a Texture2D,
                        // stops loading with FileMissingDependencies.
                        if (atlasVariant.AsGodotObject() is not Texture2D atlas)
                            return Error.FileMissingDependencies;
                        mat.AlbedoTexture = atlas;
                        mat.TextureRepeat = false;
                        // Textured surfaces default to alpha scissor at 0.5; later blend or
                        // soft-edge settings can override this.
                        mat.Transparency = BaseMaterial3D.TransparencyEnum.AlphaScissor;
                        mat.AlphaScissorThreshold = 0.5f;
                        // The material joins _levelOnlyMaterials before FilterOf is called on it.
                        if (!group.GetValueOrDefault("mipmaps", true).AsBool())
                            _levelOnlyMaterials.Add(mat);
                        mat.TextureFilter = FilterOf(mat);
                    }
                    string blend = group.GetValueOrDefault("blend", "opaque").AsString();
                    // Only four blend names are accepted, and this is checked after the texture
                    // lookup.
                    if (blend is not "opaque" and not "mix" and not "add" and not "subtract") return Error.InvalidData;
                    // Soft edges apply only to textured opaque surfaces. The negated comparisons
                    // also reject NaN, and 0.25 switches to a depth pre-pass with threshold 0.25.
                    if (texture != "" && blend == "opaque" && group.TryGetValue("soft_edge", out var soft))
                    {
                        float softEdge = soft.AsSingle();
                        if (!(softEdge > 0f) || !(softEdge <= 1f))
                            return Error.InvalidData;
                        mat.Transparency = BaseMaterial3D.TransparencyEnum.AlphaDepthPrePass;
                        mat.AlphaScissorThreshold = softEdge;
                    }
                    // Non-opaque blending replaces any scissor or pre-pass setting. Opacity is
                    // clamped, so 1.5 becomes 1, and depth writes are turned off.
                    if (blend != "opaque")
                    {
                        mat.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
                        mat.BlendMode = blend switch { "add" => BaseMaterial3D.BlendModeEnum.Add,
                            "subtract" => BaseMaterial3D.BlendModeEnum.Sub, _ => BaseMaterial3D.BlendModeEnum.Mix };
                        mat.AlbedoColor = new(1f, 1f, 1f, System.Math.Clamp(group.GetValueOrDefault("opacity", 1.0).AsSingle(), 0f, 1f));
                        mat.DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.Disabled;
                    }
                    float gain = group.GetValueOrDefault("colour_gain", 1.0).AsSingle();
                    // The gain replaces the RGB values rather than scaling them, keeping alpha:
                    // gain 2 at opacity 0.5 gives (2, 2, 2, 0.5).
                    if (gain != 1f) mat.AlbedoColor = new(gain, gain, gain, mat.AlbedoColor.A);
                    float colorPeak = group.GetValueOrDefault("colour_peak", 1.0).AsSingle();
                    // A peak must be finite and at least 1; exactly 1 leaves the albedo untouched.
                    if (!float.IsFinite(colorPeak) || colorPeak < 1.0f) return Error.InvalidData;
                    // A peak above 1 scales the albedo RGB. It is applied as-is when vertex
                    // colours are flagged sRGB and converted from linear to sRGB first otherwise,
                    // so a peak of 2 with the sRGB flag doubles each channel.
                    if (colorPeak > 1.0f)
                        mat.AlbedoColor = new(mat.AlbedoColor.R * (mat.VertexColorIsSrgb ? colorPeak : new Color(colorPeak, colorPeak, colorPeak).LinearToSrgb().R),
                            mat.AlbedoColor.G * (mat.VertexColorIsSrgb ? colorPeak : new Color(colorPeak, colorPeak, colorPeak).LinearToSrgb().G),
                            mat.AlbedoColor.B * (mat.VertexColorIsSrgb ? colorPeak : new Color(colorPeak, colorPeak, colorPeak).LinearToSrgb().B), mat.AlbedoColor.A);
                    if (group.ContainsKey("uv_animation"))
                    {
                        Godot.Collections.Dictionary anim = group["uv_animation"].AsGodotDictionary();
                        // Animation needs a non-empty offsets array and at least one tick per
                        // frame, and every offset must be a two-element array.
                        if ((Variant.Type)anim.GetValueOrDefault("offsets").VariantType != Variant.Type.Array
                            || anim["offsets"].AsGodotArray().Count == 0
                            || anim.GetValueOrDefault("ticks_per_frame", 0).AsInt32() < 1) return Error.InvalidData;
                        foreach (Variant offset in anim["offsets"].AsGodotArray())
                            if (offset.VariantType != Variant.Type.Array || offset.AsGodotArray().Count != 2)
                                return Error.InvalidData;
                        string interp = anim.GetValueOrDefault("interpolation", "step").AsString();
                        // Because && binds tighter than ||, this rejects unknown modes, and it
                        // rejects "linear" unless the blend is "add".
                        if (interp != "step" && interp != "linear" || interp == "linear" && blend != "add") return Error.InvalidData;
                        StandardMaterial3D next = null;
                        if (interp == "linear")
                        {
                            // The duplicate is taken after all other settings, so the next pass
                            // shares texture, blend and colour. It has no NextPass of its own,
                            // since that is set afterwards.
                            next = (StandardMaterial3D)mat.Duplicate();
                            mat.NextPass = next;
                        }
                        Godot.Collections.Array offsetsv = anim["offsets"].AsGodotArray();
                        // The finally disposes the offsets array even if building the frames
                        // throws, and each point array is disposed through its using.
                        try
                        {
                            Vector2[] offsets = new Vector2[offsetsv.Count];
                            for (int i = 0; i < offsets.Length; i++)
                            {
                                using Godot.Collections.Array point = offsetsv[i].AsGodotArray();
                                offsets[i] = new(point[0].AsSingle(), point[1].AsSingle());
                            }
                            // Opacity captures the alpha after the gain and peak steps. Period is
                            // the ticks-per-frame value, and Phase defaults to 0.
                            MaterialAnimations.Add(new() { Material = mat, Next = next, Opacity = mat.AlbedoColor.A,
                                Offsets = offsets, Period = anim["ticks_per_frame"].AsInt32(),
                                Phase = anim.GetValueOrDefault("phase", 0).AsInt32() });
                        }
                        finally { offsetsv?.Dispose(); }
                    }
                    Materials.Add(mat);
                    // A linear next pass is registered as a material too and inherits the
                    // level-only membership.
                    if (mat.NextPass is StandardMaterial3D nextPass)
                    {
                        Materials.Add(nextPass);
                        if (_levelOnlyMaterials.Contains(mat)) _levelOnlyMaterials.Add(nextPass);
                    }
                    if (group.GetValueOrDefault("depth_cue", false).AsBool()) MarkDepthCued(mat);
                    // The last surface is the one just added for this group.
                    mesh.SurfaceSetMaterial(mesh.GetSurfaceCount() - 1, mat);
                    if (exactLights && group.TryGetValue("light_diffuse", out var provenDiffuse))
                    {
                        float[] diffuse = provenDiffuse.AsFloat32Array();
                        // A light_diffuse of any length other than 3 is skipped without an error.
                        if (diffuse != null && diffuse.Length == 3)
                            _lightDiffuse[mat] = new(diffuse[0], diffuse[1], diffuse[2]);
                    }
                    if (exactLights && group.TryGetValue("light_specular", out var provenSpecular))
                    {
                        float[] specular = provenSpecular.AsFloat32Array();
                        // Three values use a default power of 2; a fourth sets the power, which
                        // must be finite and at least 1, so [1, 1, 1, 8] gives power 8. A non-zero
                        // fifth value adds the material to _lightSpecularOwn.
                        if (specular != null && specular.Length is 3 or 4 or 5)
                        {
                            float power = specular.Length == 3 ? 2f : specular[3];
                            if (!float.IsFinite(power) || power < 1f) return Error.InvalidData;
                            _lightSpecular[mat] = new(specular[0], specular[1], specular[2]);
                            _lightSpecularPower[mat] = power;
                            if (specular.Length == 5 && specular[4] != 0f)
                                _lightSpecularOwn.Add(mat);
                        }
                    }
                    if (exactLights && group.TryGetValue("light_reflection", out var provenReflection))
                    {
                        float[] reflection = provenReflection.AsFloat32Array();
                        // Exactly five finite, non-negative values are needed: the first four are
                        // stored as a Vector4 and the fifth alongside it. Other lengths are
                        // skipped.
                        if (reflection != null && reflection.Length == 5)
                        {
                            foreach (float authority in reflection)
                                if (!float.IsFinite(authority) || authority < 0f) return Error.InvalidData;
                            _lightReflection[mat] = (new Vector4(reflection[0], reflection[1], reflection[2], reflection[3]), reflection[4]);
                        }
                    }
                    // The light set defaults to an empty name when the group gives none.
                    if (exactLights)
                        RegisterLightNormals(mesh, mesh.GetSurfaceCount() - 1, mat,
                            group.GetValueOrDefault("light_set", "").AsString());
                }
            }
            // Source data is stored keyed by mesh only for models with no morphs.
            if (morphCount == 0) _modelSources.AddOrUpdate(mesh, sources.ToArray());
            ModelMeshes.Add(mesh);
        }
        // Ok is returned only after every model has loaded without a failed check.
        return Error.Ok;
    }
}
