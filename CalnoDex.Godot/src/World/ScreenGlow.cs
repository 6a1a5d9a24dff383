using System.Collections.Generic;
using Godot;

namespace CalnoDex.World;

/// A full-screen quad drawn after the scene that darkens and smears whatever is
/// nearer than `Depth` (distance = -view.z). A pixel nearer than that is darkened;
/// a pixel whose neighbour `Shift` pixels back (and the same with the axes swapped)
/// is nearer blends that neighbour in. Pixels with nothing near are discarded, so
/// the scene shows through untouched; with the depth at zero the quad hides itself.
public partial class ScreenGlow : MeshInstance3D
{
    /// <summary>
    /// near rebuilds the view position from the depth buffer, and points off the screen never count
    /// as near. With shift (2,0) on a 320×224 frame, the across step is 2/320 in x. The down step
    /// swaps the axes and is 2/224 in y.
    /// </summary>
    private const string Code = @"
shader_type spatial;
render_mode unshaded, depth_test_disabled, depth_draw_never, cull_disabled, shadows_disabled, blend_mix;
uniform sampler2D screen : hint_screen_texture, filter_nearest;
uniform sampler2D depth_texture : hint_depth_texture, filter_nearest;
uniform float depth_limit = 0.0;
uniform vec2 shift = vec2(2.0, 0.0);
uniform vec2 frame = vec2(320.0, 224.0);
void vertex() {
    POSITION = vec4(VERTEX.xy, 0.0, 1.0);
}
bool near(vec2 uv, mat4 inverse_projection) {
    if (any(lessThan(uv, vec2(0.0))) || any(greaterThan(uv, vec2(1.0)))) return false;
    vec4 view = inverse_projection * vec4(uv * 2.0 - 1.0, texture(depth_texture, uv).r, 1.0);
    return -view.z / view.w < depth_limit;
}
void fragment() {
    vec2 step_across = shift / frame, step_down = vec2(shift.y, shift.x) / frame;
    bool here = near(SCREEN_UV, INV_PROJECTION_MATRIX);
    bool across = near(SCREEN_UV - step_across, INV_PROJECTION_MATRIX);
    bool down = near(SCREEN_UV - step_down, INV_PROJECTION_MATRIX);
    if (!here && !across && !down) discard;
    vec3 colour = texture(screen, SCREEN_UV).rgb;
    if (here) colour *= 0.75;
    if (across) colour = (colour + texture(screen, SCREEN_UV - step_across).rgb) * 0.5;
    if (down) colour += texture(screen, SCREEN_UV - step_down).rgb * 0.25;
    ALBEDO = clamp(colour, 0.0, 1.0);
}";

    private ShaderMaterial? _material;
    private float _depth;

    /// How far the neighbours blended in lie, in the frame's pixels.
    public Vector2 Shift = new Vector2(2, 0);

    public float Depth
    {
        get => _depth;
        set
        {
            // Negative depths become zero, which hides the quad.
            _depth = Mathf.Max(0f, value);
            Visible = _depth > 0f;
            // The material is null before _Ready, so _Ready sends the stored depth itself.
            _material?.SetShaderParameter("depth_limit", _depth);
        }
    }

    public override void _Ready()
    {
        // A 2×2 quad spans -1 to 1, the whole of clip space.
        Mesh = new QuadMesh { Size = new Vector2(2, 2) };
        CastShadow = ShadowCastingSetting.Off;

        // The quad is placed in clip space by the shader, so it must never be culled.
        ExtraCullMargin = 16384f;
        IgnoreOcclusionCulling = true;
        _material = new ShaderMaterial { Shader = new Shader { Code = Code }, RenderPriority = 126 };
        // Shift is sent only here, so changes made after ready do not reach the shader.
        _material.SetShaderParameter("shift", Shift);
        MaterialOverride = _material;
        Depth = _depth;
    }
}

/// The screen-effect host's view of the quad the effect draws with.
public sealed class ScreenQuadDisplay
{
    public required Control Control;
    public required Node3D Anchor;
    public readonly List<TextureRect> Drawings = new();
    public readonly List<BackBufferCopy> Copies = new();
    public Vector2? ScreenPosition;
    public bool Active;
}
