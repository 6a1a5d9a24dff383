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
    public float AdjustmentBrightness { get; set; }
    public Texture AdjustmentColorCorrection { get; set; }
    public float AdjustmentContrast { get; set; }
    public bool AdjustmentEnabled { get; set; }
    public float AdjustmentSaturation { get; set; }
    public Color AmbientLightColor { get; set; }
    public float AmbientLightEnergy { get; set; }
    public Environment.AmbientSource AmbientLightSource { get; set; }
    public int BackgroundCanvasMaxLayer { get; set; }
    public Color BackgroundColor { get; set; }
    public Environment.BGMode BackgroundMode { get; set; }
    public float FogDensity { get; set; }
    public float FogDepthBegin { get; set; }
    public float FogDepthCurve { get; set; }
    public float FogDepthEnd { get; set; }
    public bool FogEnabled { get; set; }
    public Color FogLightColor { get; set; }
    public Environment.FogModeEnum FogMode { get; set; }
    public float FogSkyAffect { get; set; }
    public float FogSunScatter { get; set; }
    public Environment.GlowBlendModeEnum GlowBlendMode { get; set; }
    public float GlowBloom { get; set; }
    public bool GlowEnabled { get; set; }
    public float GlowHdrScale { get; set; }
    public float GlowHdrThreshold { get; set; }
    public float GlowIntensity { get; set; }
    public bool GlowNormalized { get; set; }
    public float GlowStrength { get; set; }
    public void SetGlowLevel(int @idx, float @intensity) { }
    public float TonemapExposure { get; set; }
    public Environment.ToneMapper TonemapMode { get; set; }
}
