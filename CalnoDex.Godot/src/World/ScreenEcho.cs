using System;
using System.Collections.Generic;
using Godot;

namespace CalnoDex.World;

/// <summary>A full-screen overlay that draws the rendered picture again, scaled, offset, turned and tinted. It reads either the current screen or a copy of the previous frame taken after each draw, so the echo can trail over itself. `depth_test_disabled` keeps it over everything, `cull_disabled` keeps it from vanishing when the quad's winding flips, and an optional depth limit restricts it to what lies beyond a camera distance.</summary>
public partial class ScreenEcho : MeshInstance3D
{
    /// <summary>
    /// Step and Keep use _material without checking it, so they rely on _Ready having run first.
    /// </summary>
    public override void _Ready()
    {
        // A 2x2 quad spans -1..1, which the vertex shader writes straight into clip space, so it
        // covers the whole screen wherever the node sits.
        Mesh = new QuadMesh { Size = new Vector2(2, 2) };
        CastShadow = ShadowCastingSetting.Off;
        // The drawn position ignores the node's transform, so its bounds say nothing about where
        // it appears. The wide margin and skipped occlusion keep the engine from culling it.
        ExtraCullMargin = 16384;
        IgnoreOcclusionCulling = true;
        // 127 is the highest render priority, so among transparent materials the echo draws last.
        _material = new ShaderMaterial { Shader = Shaded(_blend), RenderPriority = 127 };
        _sentTrail = null;
        _sentScale = _sentOffset = null;
        _sentTint = null;
        _sentTurn = _sentDepth = null;
        MaterialOverride = _material;
        Visible = false;
        // Paired with the removal in _ExitTree.
        RenderingServer.FramePostDraw += Keep;
        // Blend also sends weight and coverage, which would otherwise stay at the shader's
        // defaults of 1.
        Blend(_blend);
    }

    /// <summary>
    /// The shader scales positions by frame before turning and divides after, so a turn does not
    /// shear a non-square picture. Samples landing outside 0..1 are discarded, leaving the picture
    /// beneath. The depth limit is tested at the pixel and, when reading the live screen, at the
    /// source too; trail skips the second test.
    /// </summary>
    private const string Code = @"
shader_type spatial;
render_mode unshaded, depth_test_disabled, depth_draw_never, cull_disabled, shadows_disabled, BLEND;
uniform sampler2D screen : hint_screen_texture, filter_nearest;
uniform sampler2D depth_texture : hint_depth_texture, filter_nearest;
uniform sampler2D previous : filter_nearest;
uniform bool trail = false;
uniform vec2 scale = vec2(1.0);
uniform vec2 offset = vec2(0.0);
uniform vec3 tint = vec3(1.0);
uniform float turn = 0.0;
uniform float depth_limit = 0.0;
uniform vec2 frame = vec2(320.0, 224.0);
uniform float weight = 1.0;
uniform float coverage = 1.0;
void vertex() {
    POSITION = vec4(VERTEX.xy, 0.0, 1.0);
}
float distance_at(vec2 uv, mat4 inverse_projection) {
    vec4 view = inverse_projection * vec4(uv * 2.0 - 1.0, texture(depth_texture, uv).r, 1.0);
    return -view.z / view.w;
}
void fragment() {
    if (depth_limit > 0.0 && distance_at(SCREEN_UV, INV_PROJECTION_MATRIX) < depth_limit) discard;
    vec2 point = (SCREEN_UV - 0.5 - offset) * frame;
    point = mat2(vec2(cos(turn), -sin(turn)), vec2(sin(turn), cos(turn))) * point;
    vec2 source = point / frame / scale + 0.5;
    if (any(lessThan(source, vec2(0.0))) || any(greaterThan(source, vec2(1.0)))) discard;
    if (!trail && depth_limit > 0.0 && distance_at(source, INV_PROJECTION_MATRIX) < depth_limit) discard;
    // The picture is read as a framebuffer holds it, saturated at white: what an HDR frame (bloom, brightened effects)
    // holds above white is not echoed, and fed back frame after frame it cannot build without bound.
    ALBEDO = clamp(trail ? texture(previous, source).rgb : texture(screen, source).rgb, 0.0, 1.0) * tint * weight;
    ALPHA = coverage;
}";
    /// <summary>
    /// One Shader per blend, shared by every echo: render_mode is fixed when the shader compiles,
    /// so each blend needs its own text.
    /// </summary>
    private static readonly Dictionary<ScreenEchoBlend, Shader> Shaders = new();
    private static readonly StringName TrailParameter = "trail";
    private static readonly StringName PreviousParameter = "previous";
    private static readonly StringName ScaleParameter = "scale";
    private static readonly StringName TintParameter = "tint";
    private static readonly StringName OffsetParameter = "offset";
    private static readonly StringName TurnParameter = "turn";
    private static readonly StringName DepthParameter = "depth_limit";

    private static Shader Shaded(ScreenEchoBlend blend)
    {
        if (Shaders.TryGetValue(blend, out Shader shader))
            return shader;
        // QuarterAdd maps to the same blend_add as Add; only the weight sent by Blend tells them
        // apart: 0.25 for QuarterAdd, 1 for Add.
        Shaders[blend] = shader = new Shader
        {
            Code = Code.Replace("BLEND", blend switch
            {
                ScreenEchoBlend.Add or ScreenEchoBlend.QuarterAdd => "blend_add",
                ScreenEchoBlend.Subtract => "blend_sub",
                _ => "blend_mix"
            })
        };
        return shader;
    }

    public override void _ExitTree()
    {
        RenderingServer.FramePostDraw -= Keep;
        // Trail is switched off before the copy is released so the shader does not go on sampling
        // it.
        _material.SetShaderParameter(TrailParameter, false);
        _sentTrail = false;
        _material.SetShaderParameter(PreviousParameter, default);
        _previous = null;
        if (_previousRd.IsValid)
            RenderingServer.GetRenderingDevice().FreeRid(_previousRd);
        _previousRd = default;
    }

    /// <summary>Copies the viewport's colour texture after each drawn frame, so the trail mode can read the previous frame back. The copy is recreated whenever the viewport's size changes.</summary>
    private void Keep()
    {
        RenderingDevice device = RenderingServer.GetRenderingDevice();
        // While hidden, no copy is taken, so _previous keeps the last frame copied while visible.
        if (!Visible || device == null || !IsInsideTree())
            return;
        Rid source = RenderingServer.TextureGetRdTexture(GetViewport().GetTexture().GetRid());
        if (!source.IsValid)
            return;
        RDTextureFormat format = device.TextureGetFormat(source);
        // A new or resized copy holds nothing yet, so trail stays off for this frame. The next
        // call finds the sizes equal and turns it back on.
        if (_previous == null || _previous.GetWidth() != format.Width || _previous.GetHeight() != format.Height)
        {
            if (_previousRd.IsValid)
                device.FreeRid(_previousRd);
            RDTextureFormat copy = new()
            {
                Width = format.Width,
                Height = format.Height,
                Format = format.Format,
                TextureType = RenderingDevice.TextureType.Type2D,
                UsageBits = RenderingDevice.TextureUsageBits.SamplingBit | RenderingDevice.TextureUsageBits.CanCopyToBit
            };
            _previousRd = device.TextureCreate(copy, new RDTextureView());
            _previous = new Texture2Drd { TextureRdRid = _previousRd };
            _material.SetShaderParameter(PreviousParameter, _previous);
            _material.SetShaderParameter(TrailParameter, false);
            _sentTrail = false;
        }
        else
        {
            // A copy from an earlier frame exists, so the trail may read it: while asked to, or while the echo is turning.
            bool reads = _reads || _turn.Value.X != 0 || (_turn.Tick < _turn.Ticks && _turn.End.X != 0);
            if (_sentTrail != reads)
            {
                _material.SetShaderParameter(TrailParameter, reads);
                _sentTrail = reads;
            }
        }
        // Runs in both branches, so a new copy is filled at once. Taken after drawing, it holds
        // the previous picture when the next frame reads it.
        device.TextureCopy(source, _previousRd, Vector3.Zero, Vector3.Zero, new Vector3(format.Width, format.Height, 1), 0, 0, 0, 0);
    }

    /// <summary>Shows the echo, choosing whether it may read the previous frame; hiding it can be delayed by <paramref name="stopTicks"/> ticks.</summary>
    public void Enable(bool on, bool trail = true, int stopTicks = 0)
    {
        // Coming back from hidden, the copy is stale, so trail is held off until Keep has taken a
        // fresh one.
        if (on && !Visible && _material != null)
        {
            _material.SetShaderParameter(TrailParameter, false);
            _sentTrail = false;
        }
        if (on)
        {
            Visible = true;
            // Showing again cancels a pending delayed hide.
            _stopping = -1;
            _reads = trail;
        }
        else if (Visible)
        {
            // With a delay, Step does the hiding: stopTicks 3 hides on the third Step.
            if (stopTicks > 0)
                _stopping = stopTicks;
            else
                Visible = false;
        }
    }

    /// <summary>Eases the scale, tint and offset toward new values over the given ticks; a null value leaves its channel as it is.</summary>
    public void Ease(Vector2? scale, Vector3? tint, Vector2? offset, CameraEase ease, int ticks)
    {
        // Scale and offset ride in X and Y of a Vector3 channel with Z at 0, so one channel type
        // serves all four.
        if (scale is { } s) _scale.Set(new Vector3(s.X, s.Y, 0), ease, ticks);
        if (tint is { } t) _tint.Set(t, ease, ticks);
        if (offset is { } o) _offset.Set(new Vector3(o.X, o.Y, 0), ease, ticks);
    }

    /// <summary>Sets how the echo is composited over the picture and resends every shader setting.</summary>
    public void Blend(ScreenEchoBlend blend)
    {
        _blend = blend;
        if (_material == null)
            return;
        _material.Shader = Shaded(blend);
        // Clearing the sent values makes the next Step and Keep send every parameter to the new
        // shader.
        _sentTrail = null;
        _sentScale = _sentOffset = null;
        _sentTint = null;
        _sentTurn = _sentDepth = null;
        // QuarterAdd sums the echo onto the picture quartered: a white source at tint 1 adds
        // 0.25. Half draws at half coverage.
        _material.SetShaderParameter("weight", blend == ScreenEchoBlend.QuarterAdd ? 0.25f : 1);
        _material.SetShaderParameter("coverage", blend == ScreenEchoBlend.Half ? 0.5f : 1);
    }

    /// <summary>Whether the echo reads the previous frame rather than the current screen.</summary>
    public void Source(bool trail)
    {
        _reads = trail;
    }

    /// <summary>Shows the echo only beyond the given camera distance; zero shows it everywhere.</summary>
    public void Depth(float distance)
    {
        // Negative distances become 0, which the shader treats as no limit, since it only tests
        // depth_limit > 0.
        _depth = Math.Max(0, distance);
    }

    /// <summary>Eases the echo's rotation toward the given angle.</summary>
    public void Turn(float radians, CameraEase ease, int ticks)
    {
        // Only X carries the angle; Keep reads it there too.
        _turn.Set(new Vector3(radians, 0, 0), ease, ticks);
    }

    /// <summary>Hides the echo and puts every setting back to its resting state.</summary>
    public void Clear()
    {
        Visible = false;
        if (_material != null)
        {
            _material.SetShaderParameter(TrailParameter, false);
            _sentTrail = false;
        }
        _stopping = -1;
        _blend = ScreenEchoBlend.Half;
        // With ticks 0, each channel jumps straight to rest.
        _scale.Set(Vector3.One, default, 0);
        _tint.Set(Vector3.One, default, 0);
        _offset.Set(Vector3.Zero, default, 0);
        _turn.Set(Vector3.Zero, default, 0);
        _depth = 0;
        // Blend resets weight and coverage for Half and forces the next Step to resend every
        // parameter.
        Blend(_blend);
    }

    /// <summary>Advances every ease and the delayed hide by one tick, then sends the values that changed to the shader.</summary>
    public void Step()
    {
        // Channels advance before values are read, so a Set followed by one Step already sends the
        // first eased value.
        _scale.Step();
        _tint.Step();
        _offset.Step();
        _turn.Step();
        // Only a positive count runs down; -1 means no hide is pending.
        if (_stopping > 0 && --_stopping == 0)
        {
            Visible = false;
            _stopping = -1;
        }
        Vector2 scale = new(_scale.Value.X, _scale.Value.Y);
        Vector2 offset = new(_offset.Value.X, _offset.Value.Y);
        Vector3 tint = _tint.Value;
        float turn = _turn.Value.X;
        // A parameter is sent only when it differs from the last one sent; null forces a send.
        if (_sentScale != scale)
        {
            _material.SetShaderParameter(ScaleParameter, scale);
            _sentScale = scale;
        }
        if (_sentTint != tint)
        {
            _material.SetShaderParameter(TintParameter, tint);
            _sentTint = tint;
        }
        if (_sentOffset != offset)
        {
            _material.SetShaderParameter(OffsetParameter, offset);
            _sentOffset = offset;
        }
        if (_sentTurn != turn)
        {
            _material.SetShaderParameter(TurnParameter, turn);
            _sentTurn = turn;
        }
        if (_sentDepth != _depth)
        {
            _material.SetShaderParameter(DepthParameter, _depth);
            _sentDepth = _depth;
        }
    }

    /// <summary>
    /// An eased Vector3. Set starts from the current Value, so an ease begun midway continues from
    /// where the last one stands.
    /// </summary>
    private struct Channel
    {
        public Vector3 Value;
        public Vector3 Start;
        public Vector3 End;
        public int Tick;
        public int Ticks;
        public CameraEase Ease;

        public void Set(Vector3 value, CameraEase ease, int ticks)
        {
            // Zero or negative ticks jump straight to the value and end any ease in progress.
            if (ticks <= 0)
            {
                Value = value;
                Tick = Ticks = 0;
                return;
            }
            Start = Value;
            End = value;
            Ease = ease;
            Tick = 0;
            Ticks = ticks;
        }

        public void Step()
        {
            if (Tick >= Ticks)
                return;
            Tick++;
            // Tick runs 1..Ticks, so the weight before easing climbs to exactly 1: Ticks 4 gives
            // 0.25, 0.5, 0.75, 1.
            Value = Start.Lerp(End, Ease.Apply((float)Tick / Ticks));
        }
    }

    /// <summary>
    /// Scale and tint start at one, offset and turn at zero, so the echo starts out matching the
    /// picture.
    /// </summary>
    private Channel _scale = new() { Value = Vector3.One };
    private Channel _tint = new() { Value = Vector3.One };
    private Channel _offset;
    private Channel _turn;
    private int _stopping = -1;
    private bool _reads = true;
    private float _depth;
    private ShaderMaterial _material;
    private ScreenEchoBlend _blend;
    private Texture2Drd _previous;
    private Rid _previousRd;
    private bool? _sentTrail;
    private Vector2? _sentScale, _sentOffset;
    private Vector3? _sentTint;
    private float? _sentTurn, _sentDepth;
}
