using System;
using System.Collections.Generic;
using Godot;
using CalnoDex.Display;

namespace CalnoDex.Models;

/// <summary>
/// The Original or Enhanced look of compiled character models. Enhanced scales their textures up
/// four times with the pixel-art scaler and draws them smooth, rounds the head by smoothing the
/// normals of the vertices that follow the head bone, and shades them softly: most of the
/// picture's brightness is kept as its own glow and a light over the camera's shoulder adds the
/// rest. Original draws the models as they were built. Every model handed to <see cref="Apply"/>
/// is remembered, so a change of choice reaches the models already shown.
/// </summary>
public static class CharacterQuality
{
    /// <summary>The render layer of enhanced characters; the character light lights only this layer.</summary>
    private const uint CharacterLayer = 1u << 19;
    private const float OwnGlow = 0.7f;
    private const float LightEnergy = 0.45f;

    private sealed class Original
    {
        public Mesh Mesh;
        public Material[] Overrides;
        public uint Layers;
    }

    private static bool? _enhanced;
    private static readonly List<(Node3D Model, int HeadBone)> Models = new();
    private static readonly Dictionary<MeshInstance3D, Original> Originals = new();
    private static readonly Dictionary<Material, StandardMaterial3D> EnhancedMaterials = new();
    private static readonly Dictionary<(Mesh Mesh, int Bone), ArrayMesh> RoundedMeshes = new();

    /// <summary>Whether characters are drawn Enhanced; read from the preferences on first use.</summary>
    public static bool Enhanced => _enhanced ??= DisplaySettings.Preference("characters", "enhanced", false);

    /// <summary>Chooses the look, and keeps it as a preference when save is set. Models already shown change at <see cref="Refresh"/>.</summary>
    public static void Choose(bool enhanced, bool save)
    {
        _enhanced = enhanced;
        if (save) DisplaySettings.SetPreference("characters", "enhanced", enhanced);
    }

    /// <summary>Gives every remembered model the chosen look; freed models are forgotten.</summary>
    public static void Refresh()
    {
        Models.RemoveAll(entry => !GodotObject.IsInstanceValid(entry.Model));
        foreach (MeshInstance3D instance in new List<MeshInstance3D>(Originals.Keys))
            if (!GodotObject.IsInstanceValid(instance)) Originals.Remove(instance);
        foreach ((Node3D model, int headBone) in Models.ToArray()) Present(model, headBone);
    }

    /// <summary>
    /// Gives a model the chosen look and remembers it. headBone is the skeleton's head bone, whose
    /// vertices are rounded; -1 rounds nothing.
    /// </summary>
    public static void Apply(Node3D model, int headBone)
    {
        if (model == null || !GodotObject.IsInstanceValid(model)) return;
        int known = Models.FindIndex(entry => entry.Model == model);
        if (known >= 0) Models[known] = (model, headBone);
        else Models.Add((model, headBone));
        Present(model, headBone);
    }

    /// <summary>The light that shades enhanced characters, added under the field's geometry.</summary>
    public static DirectionalLight3D Light(Node3D geometry)
    {
        DirectionalLight3D light = new()
        {
            Name = "CharacterLight",
            LightCullMask = CharacterLayer,
            LightEnergy = LightEnergy,
            ShadowEnabled = false,
            Visible = Enhanced,
        };
        geometry.AddChild(light);
        return light;
    }

    /// <summary>
    /// Turns the character light to shine from over the camera's right shoulder, down into the
    /// view. Its strength follows the field's ambient light energy, so darker fields shade their
    /// characters less.
    /// </summary>
    public static void Follow(DirectionalLight3D light, Camera3D camera, WorldEnvironment environment)
    {
        if (light == null || !GodotObject.IsInstanceValid(light)) return;
        light.Visible = Enhanced && camera != null && GodotObject.IsInstanceValid(camera) && camera.IsInsideTree();
        if (!light.Visible) return;
        Basis over = camera.GlobalBasis * new Basis(Vector3.Up, -0.5f) * new Basis(Vector3.Right, -0.6f);
        light.GlobalBasis = over.Orthonormalized();
        float ambient = environment?.Environment is { } sky && sky.AmbientLightSource != Godot.Environment.AmbientSource.Disabled
            ? Math.Clamp(sky.AmbientLightEnergy, 0f, 1f) : 1f;
        light.LightEnergy = LightEnergy * ambient;
    }

    private static void Present(Node3D model, int headBone)
    {
        bool enhanced = Enhanced;
        List<MeshInstance3D> instances = new();
        if (model is MeshInstance3D self) instances.Add(self);
        foreach (Node node in model.FindChildren("*", "MeshInstance3D", true, false)) instances.Add((MeshInstance3D)node);
        foreach (MeshInstance3D instance in instances)
        {
            if (instance.Mesh == null) continue;
            if (!Originals.TryGetValue(instance, out Original original))
            {
                original = new Original { Mesh = instance.Mesh, Layers = instance.Layers, Overrides = new Material[instance.Mesh.GetSurfaceCount()] };
                for (int surface = 0; surface < original.Overrides.Length; surface++)
                    original.Overrides[surface] = instance.GetSurfaceOverrideMaterial(surface);
                Originals.Add(instance, original);
            }
            if (!enhanced)
            {
                instance.Mesh = original.Mesh;
                for (int surface = 0; surface < original.Overrides.Length; surface++)
                    instance.SetSurfaceOverrideMaterial(surface, original.Overrides[surface]);
                instance.Layers = original.Layers;
                continue;
            }
            instance.Mesh = headBone >= 0 && original.Mesh is ArrayMesh array ? Rounded(array, headBone) : original.Mesh;
            for (int surface = 0; surface < original.Overrides.Length; surface++)
            {
                Material source = original.Overrides[surface] ?? original.Mesh.SurfaceGetMaterial(surface);
                if (source is StandardMaterial3D standard)
                    instance.SetSurfaceOverrideMaterial(surface, Enhance(standard));
            }
            instance.Layers = original.Layers | CharacterLayer;
        }
    }

    private static StandardMaterial3D Enhance(StandardMaterial3D source)
    {
        if (EnhancedMaterials.TryGetValue(source, out StandardMaterial3D made)) return made;
        made = (StandardMaterial3D)source.Duplicate();
        if (source.AlbedoTexture != null) made.AlbedoTexture = PixelArtScaler.Scale4x(source.AlbedoTexture);
        made.TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps;
        made.ShadingMode = BaseMaterial3D.ShadingModeEnum.PerPixel;
        made.DiffuseMode = BaseMaterial3D.DiffuseModeEnum.LambertWrap;
        made.SpecularMode = BaseMaterial3D.SpecularModeEnum.Disabled;
        // The picture keeps most of its own brightness; the character light adds the rest.
        made.EmissionEnabled = true;
        made.Emission = source.AlbedoColor * OwnGlow;
        made.EmissionTexture = made.AlbedoTexture;
        EnhancedMaterials.Add(source, made);
        return made;
    }

    /// <summary>
    /// A copy of the mesh whose head vertices (those that follow headBone most) share one normal per
    /// position, the average of the normals there, so the head shades round instead of faceted.
    /// </summary>
    private static ArrayMesh Rounded(ArrayMesh mesh, int headBone)
    {
        if (RoundedMeshes.TryGetValue((mesh, headBone), out ArrayMesh made)) return made;
        made = new ArrayMesh();
        for (int surface = 0; surface < mesh.GetSurfaceCount(); surface++)
        {
            Godot.Collections.Array arrays = mesh.SurfaceGetArrays(surface);
            Vector3[] vertices = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
            Vector3[] normals = arrays[(int)Mesh.ArrayType.Normal].AsVector3Array();
            int[] bones = arrays[(int)Mesh.ArrayType.Bones].AsInt32Array();
            float[] weights = arrays[(int)Mesh.ArrayType.Weights].AsFloat32Array();
            if (vertices.Length > 0 && normals.Length == vertices.Length && bones.Length >= vertices.Length && weights.Length == bones.Length)
            {
                int influences = bones.Length / vertices.Length;
                Dictionary<Vector3, Vector3> sums = new();
                bool[] head = new bool[vertices.Length];
                for (int vertex = 0; vertex < vertices.Length; vertex++)
                {
                    // The vertex follows the bone of its heaviest influence; on a tie the earlier one.
                    int strongest = 0;
                    for (int k = 1; k < influences; k++)
                        if (weights[vertex * influences + k] > weights[vertex * influences + strongest]) strongest = k;
                    head[vertex] = bones[vertex * influences + strongest] == headBone;
                    if (head[vertex]) sums[vertices[vertex]] = sums.GetValueOrDefault(vertices[vertex]) + normals[vertex];
                }
                for (int vertex = 0; vertex < vertices.Length; vertex++)
                    if (head[vertex] && sums[vertices[vertex]].LengthSquared() > 0f) normals[vertex] = sums[vertices[vertex]].Normalized();
                arrays[(int)Mesh.ArrayType.Normal] = normals;
            }
            made.AddSurfaceFromArrays(mesh.SurfaceGetPrimitiveType(surface), arrays, null, null, mesh.SurfaceGetFormat(surface));
            made.SurfaceSetMaterial(surface, mesh.SurfaceGetMaterial(surface));
            made.SurfaceSetName(surface, mesh.SurfaceGetName(surface));
        }
        RoundedMeshes.Add((mesh, headBone), made);
        return made;
    }
}
