using System;
using Godot;

namespace CalnoDex.Display;

/// <summary>HDR glow and a per-hand light, so a sprite field reads as lit space rather than flat colour keyed for a decoder.</summary>
public partial class FieldLighting : Node
{
    public static bool Enhanced { get; private set; }

    /// <summary>How much a command's own lighting effects may be boosted without blowing past 1.0 on this device.</summary>
    public static float EffectBoost(Node node)
    {
        var settings = Enhanced ? node.GetNodeOrNull<DisplaySettings>("/root/DisplaySettings") : null;
        // Without enhanced lighting or a settings node, the boost stays 1. Otherwise it is limited
        // to 1–3.
        return settings is null ? 1f : (float)System.Math.Clamp(settings.HdrHeadroom, 1.0, 3.0);
    }

    public override void _Ready() => Enhanced = DisplaySettings.Preference("lighting", "enhanced", false);

    public static void Choose(bool enhanced, bool save = true)
    {
        Enhanced = enhanced;
        if (save) DisplaySettings.SetPreference("lighting", "enhanced", enhanced);
    }

    public static void Apply(Godot.Environment environment, bool echoing)
    {
        bool on = Enhanced && !echoing;
        // Glow parameters are only written when glow switches on, and are left alone if it was
        // already enabled.
        if (environment.GlowEnabled == on) return;
        environment.GlowEnabled = on;
        if (!on) return;
        environment.GlowHdrThreshold = 0.9f;
        environment.GlowHdrScale = 2f;
        environment.GlowIntensity = 2f;
        environment.GlowNormalized = true;
        environment.GlowStrength = 1.2f;
        environment.GlowBloom = 0.02f;
        environment.GlowBlendMode = Godot.Environment.GlowBlendModeEnum.Additive;
        // Only glow levels 2 to 5 are used.
        for (int level = 0; level < 7; level++) environment.SetGlowLevel(level, level is >= 2 and <= 5 ? 1 : 0);
    }

    /// <summary>Moves a hand's light to the middle of the sprites it is listing and gives it their summed colour.</summary>
    public static void Cast(OmniLight3D light, Vector3 middle, Color sum, int sprites)
    {
        light.Visible = Enhanced && sprites > 0;
        if (!light.Visible) return;
        float intensity = sum.R + sum.G + sum.B;
        if (intensity <= 0)
        {
            light.Visible = false;
            return;
        }
        light.Position = middle;
        // Scaled so the channels sum to 3, then clamped. A sum of (2, 1, 1) gives (1.5, 0.75,
        // 0.75), which clamps to (1, 0.75, 0.75).
        light.LightColor = new Color(sum.R / intensity * 3f, sum.G / intensity * 3f, sum.B / intensity * 3f).Clamp(Colors.Black, Colors.White);
        // Energy grows with the square root of the sprite count. For 4 sprites summing to 8, that
        // is 8 / 4 × 2 × 0.6 = 2.4, with a cap of 4.
        light.LightEnergy = Math.Min(4f, intensity / sprites * Mathf.Sqrt(sprites) * 0.6f);
    }
}
