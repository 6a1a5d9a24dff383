using Godot;

namespace CalnoDex.World;

/// The picture drawn so far, warped over itself: the screen texture is sampled back
/// through a radial warp about the middle of the screen, so the picture bulges or
/// pinches. A warp can be eased in over a number of ticks.
///
/// The filter can also darken every other scanline, flipping which lines are dark
/// every few ticks, and add an overlay picture on top.
///
/// The rect is shown only while one of these is in effect.
public partial class ScreenFilter : ColorRect
{
    /// <summary>
    /// A source radius r lands at warped(r) = r * warp_scale * warp_falloff^r, so each pixel
    /// inverts that with Newton steps. With scale 2 and falloff 1 this gives r = R/2, a twofold
    /// zoom. Samples that fall off the screen come out black.
    /// </summary>
    private const string Code = @"
shader_type canvas_item;
uniform sampler2D screen : hint_screen_texture, filter_linear;
uniform sampler2D overlay : filter_linear;
uniform bool overlaid = false;
uniform vec2 frame = vec2(320.0, 224.0);
uniform float warp_scale = 1.0;
uniform float warp_falloff = 1.0;
uniform float lines = 0.0;
uniform int parity = 0;
float warped(float r) { return r * warp_scale * pow(warp_falloff, r); }
void fragment() {
    vec2 point = (SCREEN_UV - 0.5) * frame;
    vec2 source = SCREEN_UV;
    if (warp_scale != 1.0 || warp_falloff != 1.0) {
        // The point that lands here: solve warped(r) = R by a few steps of Newton's method.
        float target = length(point), r = target;
        for (int i = 0; i < 6; i++) {
            float slope = warp_scale * pow(warp_falloff, r) * (1.0 + r * log(warp_falloff));
            r -= (warped(r) - target) / max(abs(slope), 0.0001) * sign(slope);
        }
        source = target > 0.0 ? point / target * r / frame + 0.5 : vec2(0.5);
    }
    vec3 colour = all(greaterThanEqual(source, vec2(0.0))) && all(lessThanEqual(source, vec2(1.0))) ? texture(screen, source).rgb : vec3(0.0);
    if (lines > 0.0 && (int(floor(SCREEN_UV.y * frame.y)) + parity) % 2 == 1) colour -= vec3(lines);
    if (overlaid) colour += texture(overlay, SCREEN_UV).rgb;
    COLOR = vec4(clamp(colour, 0.0, 1.0), 1.0);
}";

    private ShaderMaterial? _material;

    /// The size of the picture the filter is warping, in the viewport's pixels.
    public Vector2 Frame = new Vector2(320, 224);

    private static readonly StringName FrameParameter = new StringName("frame");
    private static readonly StringName ScaleParameter = new StringName("warp_scale");
    private static readonly StringName FalloffParameter = new StringName("warp_falloff");
    private static readonly StringName LinesParameter = new StringName("lines");
    private static readonly StringName ParityParameter = new StringName("parity");
    private static readonly StringName OverlaidParameter = new StringName("overlaid");
    private static readonly StringName OverlayParameter = new StringName("overlay");

    private float _scale = 1f, _falloff = 1f, _startScale = 1f, _startFalloff = 1f, _endScale = 1f, _endFalloff = 1f;
    private float _lines;
    private int _tick, _ticks, _parity, _period, _periodTick;
    private CameraEase _ease;
    private Texture2D? _overlay;

    /// What the material already carries, so a frame that changes nothing costs nothing.
    private Vector2? _sentFrame;
    private float? _sentScale, _sentFalloff, _sentLines;
    private int? _sentParity;
    private bool _sentOverlay;
    private Texture2D? _sentPicture;

    public override void _Ready()
    {
        // Ignore lets clicks reach the controls under this full-screen rect.
        MouseFilter = MouseFilterEnum.Ignore;

        AnchorRight = 1;
        AnchorBottom = 1;

        // A new material holds the shader defaults, so the cache is cleared and Show sends
        // everything again.
        _material = new ShaderMaterial { Shader = new Shader { Code = Code } };
        _sentFrame = null;
        _sentScale = _sentFalloff = _sentLines = null;
        _sentParity = null;
        _sentOverlay = false;
        _sentPicture = null;
        // Calls made before this point stopped early in Show, so this one applies their state.
        Material = _material;
        Show();
    }

    public void Warp(float scale, float falloff, CameraEase ease, int ticks)
    {
        // The ease starts from the current values, so a warp begun mid-ease carries on from where
        // the last one stands.
        _startScale = _scale;
        _startFalloff = _falloff;
        _endScale = scale;
        _endFalloff = falloff;
        _ease = ease;
        _tick = 0;
        _ticks = ticks;
        // Zero or fewer ticks jump straight to the target, and Warping is false at once.
        if (ticks <= 0)
        {
            _scale = scale;
            _falloff = falloff;
        }

        Show();
    }

    /// Whether a warp is animating right this moment.
    public bool Warping => _tick < _ticks;

    /// <summary>
    /// Amount is taken off every other line's colour, and zero turns the lines off. A period of
    /// zero or less keeps the lines still.
    /// </summary>
    public void Scanlines(float amount, int period)
    {
        _lines = amount;
        _period = period;
        _periodTick = 0;
        Show();
    }

    public void Overlay(Texture2D? picture)
    {
        _overlay = picture;
        Show();
    }

    public void Clear()
    {
        _scale = _falloff = 1f;
        _tick = _ticks = 0;
        _lines = 0f;
        _overlay = null;
        Show();
    }

    public void Step()
    {
        if (_lines > 0f && _period > 0 && ++_periodTick >= _period)
        {
            _periodTick = 0;
            _parity ^= 1; // ...so the lines crawl
            // Sent here because Step returns below without calling Show when no warp is running.
            if (_material != null)
            {
                _material.SetShaderParameter(ParityParameter, _parity);
                _sentParity = _parity;
            }
        }

        if (_tick >= _ticks)
        {
            return;
        }

        _tick++;
        // With ticks 4 the fraction runs 0.25, 0.5, 0.75, 1, so the last call reaches the target.
        float mix = _ease.Apply((float)_tick / _ticks);
        _scale = Mathf.Lerp(_startScale, _endScale, mix);
        _falloff = Mathf.Lerp(_startFalloff, _endFalloff, mix);
        Show();
    }

    /// Shown only while there is something to warp, darken or overlay.
    private void Show()
    {
        if (_material == null)
        {
            return;
        }

        // A running ease keeps the rect shown even while it passes through scale 1 and falloff 1.
        Visible = _scale != 1f || _falloff != 1f || _tick < _ticks || _lines > 0f || _overlay != null;
        if (_sentFrame != Frame)
        {
            _material.SetShaderParameter(FrameParameter, Frame);
            _sentFrame = Frame;
        }

        if (_sentScale != _scale)
        {
            _material.SetShaderParameter(ScaleParameter, _scale);
            _sentScale = _scale;
        }

        if (_sentFalloff != _falloff)
        {
            _material.SetShaderParameter(FalloffParameter, _falloff);
            _sentFalloff = _falloff;
        }

        if (_sentLines != _lines)
        {
            _material.SetShaderParameter(LinesParameter, _lines);
            _sentLines = _lines;
        }

        if (_sentParity != _parity)
        {
            _material.SetShaderParameter(ParityParameter, _parity);
            _sentParity = _parity;
        }

        // The flag forces the first send even with no overlay, because a null picture already
        // matches the null cache.
        if (!_sentOverlay || !ReferenceEquals(_sentPicture, _overlay))
        {
            _material.SetShaderParameter(OverlaidParameter, _overlay != null);
            _material.SetShaderParameter(OverlayParameter, _overlay);
            _sentOverlay = true;
            _sentPicture = _overlay;
        }
    }
}
