// The engine's stand-in (see stubs/README.md): background, ambient light, fog, glow, tone mapping
// and colour adjustment settings; they are held (starting at the engine's defaults) and nothing
// is drawn.
namespace Godot;

public partial class Environment : Resource
{
    public enum BGMode : long
    {
        ClearColor = 0,
        Color = 1,
        Canvas = 3,
    }

    public enum AmbientSource : long
    {
        Disabled = 1,
        Color = 2,
    }

    public enum ToneMapper : long
    {
        Linear = 0,
    }

    public enum GlowBlendModeEnum : long
    {
        Additive = 0,
    }

    public enum FogModeEnum : long
    {
        Depth = 1,
    }

    public Environment() { }

    public float AdjustmentBrightness { get; set; } = 1f;
    public Texture AdjustmentColorCorrection { get; set; }
    public float AdjustmentContrast { get; set; } = 1f;
    public bool AdjustmentEnabled { get; set; }
    public float AdjustmentSaturation { get; set; } = 1f;
    public Color AmbientLightColor { get; set; } = new(0f, 0f, 0f, 1f);
    public float AmbientLightEnergy { get; set; } = 1f;
    public Environment.AmbientSource AmbientLightSource { get; set; }
    public int BackgroundCanvasMaxLayer { get; set; }
    public Color BackgroundColor { get; set; } = new(0f, 0f, 0f, 1f);
    public Environment.BGMode BackgroundMode { get; set; }
    public float FogDensity { get; set; } = 0.01f;
    public float FogDepthBegin { get; set; } = 10f;
    public float FogDepthCurve { get; set; } = 1f;
    public float FogDepthEnd { get; set; } = 100f;
    public bool FogEnabled { get; set; }
    public Color FogLightColor { get; set; } = new(0.518f, 0.553f, 0.608f, 1f);
    public Environment.FogModeEnum FogMode { get; set; }
    public float FogSkyAffect { get; set; } = 1f;
    public float FogSunScatter { get; set; }
    /// <summary>
    /// This starts at Additive (0) in this stub, whereas the engine's default glow blend mode is
    /// Softlight (2).
    /// </summary>
    public Environment.GlowBlendModeEnum GlowBlendMode { get; set; }
    public float GlowBloom { get; set; }
    public bool GlowEnabled { get; set; }
    public float GlowHdrScale { get; set; } = 2f;
    public float GlowHdrThreshold { get; set; } = 1f;
    public float GlowIntensity { get; set; } = 0.8f;
    public bool GlowNormalized { get; set; }
    public float GlowStrength { get; set; } = 1f;
    // Glow levels only shape the drawing, which is not made here.
    public void SetGlowLevel(int @idx, float @intensity) { }
    public float TonemapExposure { get; set; } = 1f;
    public Environment.ToneMapper TonemapMode { get; set; }
}
