/*
 * Tints parts of a skinned model by adding an unshaded, additive shader pass after each surface's
 * standard material. Apply maps every skin bind to a limb number found by climbing the skeleton,
 * then installs or reuses the overlay. Pulse then drives the glow and flash, and Clear removes the
 * pass.
 */
using Godot;
using CalnoDex.Display;

namespace CalnoDex.Models;

public static class PartHighlight {
    /// <summary>
    /// A vertex is lit when part is negative or when the limb of its first bone index equals part,
    /// so bind entries left at 0 match a part of 0. Colour is teal scaled by pulse and lit, fading
    /// as flash rises, plus red scaled by flash; at flash 1 every vertex turns red whatever its
    /// part.
    /// </summary>
    const string ShaderCode = "shader_type spatial; " +
        "render_mode unshaded, blend_add, depth_draw_never, depth_test_disabled, cull_back; " +
        "uniform int bind_limb[64]; uniform int part; uniform float pulse; uniform float flash; varying float lit; " +
        "void vertex() { lit = part < 0 || bind_limb[min(int(BONE_INDICES.x), 63)] == part ? 1.0 : 0.0; } " +
        "void fragment() { ALBEDO = solderen_out(solderen_encode(vec3(0.15, 0.55, 0.6) * pulse * lit * (1.0 - flash) + vec3(0.95, 0.05, 0.05) * flash)); ALPHA = 1.0; }";
    /// <summary>
    /// Compiled on the first Apply and shared by every overlay made afterwards.
    /// </summary>
    static Shader? _shader;

    public static void Clear(Node3D root) => Apply(root, null, 0);

    public static void Apply(Node3D root, int[] boneLimbs, int part) {
        // solderen_out and solderen_encode are not defined in ShaderCode, so the string only
        // compiles after DisplaySpace.WithFunctions.
        _shader ??= new Shader { Code = DisplaySpace.WithFunctions(ShaderCode) };
        foreach (var node in root.FindChildren("*", "MeshInstance3D", true, false)) {
            if (node is not MeshInstance3D meshInstance || meshInstance.Mesh is null) continue;
            for (int surface = 0; surface < meshInstance.Mesh.GetSurfaceCount(); surface++) {
                if (meshInstance.Mesh.SurfaceGetMaterial(surface) is not BaseMaterial3D material) continue;
                if (boneLimbs is null) { material.NextPass = null; continue; }
                int[] bindLimb = new int[64];
                var skeleton = meshInstance.GetNodeOrNull<Skeleton3D>(meshInstance.Skeleton);
                var skin = meshInstance.Skin;
                if (skin is not null)
                    for (int i = 0; i < skin.GetBindCount() && i < 64; i++) {
                        string boneName = skin.GetBindName(i);
                        if (boneName.Length == 0 && skeleton is not null) { int bone = skin.GetBindBone(i); if (bone >= 0 && bone < skeleton.GetBoneCount()) boneName = skeleton.GetBoneName(bone); }
                        // Climbs from the bind's bone through its parents to the first bone named
                        // b plus a number whose boneLimbs entry is nonzero; e.g. bone b12 with
                        // boneLimbs[12] 0 under b7 with boneLimbs[7] 2 gives limb 2. Binds with no
                        // match stay 0.
                        for (int bone = skeleton?.FindBone(boneName) ?? -1; bone >= 0 && skeleton is not null; bone = skeleton.GetBoneParent(bone)) {
                            string name = skeleton.GetBoneName(bone);
                            if (name.StartsWith('b') && int.TryParse(name[1..], out int index) && index < boneLimbs.Length && boneLimbs[index] != 0) { bindLimb[i] = boneLimbs[index]; break; }
                        }
                    }
                var overlay = material.NextPass as ShaderMaterial ?? new ShaderMaterial { Shader = _shader };
                overlay.SetShaderParameter("bind_limb", bindLimb);
                overlay.SetShaderParameter("part", part);
                // Pulse keeps whatever value it had, and flash starts at 1, so the overlay shows
                // full red until Pulse lowers flash.
                overlay.SetShaderParameter("flash", 1f);
                material.NextPass = overlay;
            }
        }
    }

    public static void Pulse(Node3D root, float pulse, float flash) {
        foreach (var node in root.FindChildren("*", "MeshInstance3D", true, false)) {
            var mesh = (node as MeshInstance3D)?.Mesh;
            if (mesh is null) continue;
            for (int surface = 0; surface < mesh.GetSurfaceCount(); surface++) {
                // Only surfaces whose material has a ShaderMaterial next pass are updated, so
                // after Clear this changes nothing.
                if (mesh.SurfaceGetMaterial(surface) is not BaseMaterial3D || mesh.SurfaceGetMaterial(surface).NextPass is not ShaderMaterial overlay) continue;
                overlay.SetShaderParameter("pulse", pulse);
                overlay.SetShaderParameter("flash", flash);
            }
        }
    }
}
