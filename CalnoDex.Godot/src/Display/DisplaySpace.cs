/*
 * Switches Godot rendering between display-space (sRGB-encoded) blending and linear blending. The
 * flag is read lazily from a project setting and exposed to shaders as a global boolean uniform.
 * That uniform is registered the first time shader functions are requested or the flag is
 * assigned. Shader source gets sRGB encode and decode helpers inserted after its render_mode
 * statement. Environments get neutral grading plus a lookup strip that decodes sRGB to linear. The
 * mode is Active only when the setting is on and the renderer is Forward+ or Mobile.
 */
using System;
using Godot;
using CalnoDex.Imaging;

namespace CalnoDex.Display;

public static class DisplaySpace
{
    public const string Setting = "rendering/solderen/display_space_blending";
    private static readonly StringName Parameter = "solderen_display_space";
    private static bool? _enabled;
    private static ImageTexture? _correction;
    private static bool _registered;

    public static Color FromRgba32(Rgba32 color) =>
        Color.Color8(color.Red, color.Green, color.Blue, color.Alpha);

    public static bool Enabled
    {
        // Read once and cached; a missing setting counts as false.
        get => _enabled ??= ProjectSettings.HasSetting(Setting) && ProjectSettings.GetSetting(Setting).AsBool();
        // Assigning pushes the new Active value to the shader uniform at once.
        set { _enabled = value; Publish(); }
    }

    public static bool Modern
    {
        get
        {
            var renderer = RenderingServer.GetCurrentRenderingMethod().ToString();
            // Any other renderer, such as Compatibility, keeps Active false whatever the setting
            // says.
            return renderer is "forward_plus" or "mobile";
        }
    }

    public static bool Active => Enabled && Modern;

    public static string Functions
    {
        get
        {
            Register();
            return
                "\r\n" +
                "global uniform bool solderen_display_space;\r\n" +
                "vec3 solderen_encode(vec3 c) { c = max(c, vec3(0.0)); return mix(1.055 * pow(c, vec3(1.0 / 2.4)) - 0.055, c * 12.92, lessThan(c, vec3(0.0031308))); }\r\n" +
                "vec3 solderen_decode(vec3 c) { c = max(c, vec3(0.0)); return mix(pow((c + 0.055) / 1.055, vec3(2.4)), c / 12.92, lessThan(c, vec3(0.04045))); }\r\n" +
                "vec3 solderen_in(vec3 v) { return solderen_display_space ? solderen_encode(v) : v; }\r\n" +
                "vec3 solderen_out(vec3 shown) { return solderen_display_space ? shown : solderen_decode(shown); }\r\n";
        }
    }

    /// <summary>Adds the mode switch and encoding functions once, after the shader's render_mode line.</summary>
    public static string WithFunctions(string code)
    {
        // The uniform declaration acts as a marker, so calling this twice on the same code inserts
        // nothing the second time.
        if (code.Contains("global uniform bool solderen_display_space;", System.StringComparison.Ordinal)) return code;
        int render = code.IndexOf("render_mode", System.StringComparison.Ordinal);
        // Inserts just past the semicolon that ends render_mode, or past the first semicolon when
        // there is none. If the code has no semicolon, IndexOf gives -1, so insertAt becomes 0 and
        // the helpers go at the start.
        int insertAt = render >= 0 ? code.IndexOf(';', render) + 1 : code.IndexOf(';') + 1;
        return code.Insert(insertAt, Functions);
    }

    /// <summary>The flat command color, encoded to sRGB while display-space blending is active.</summary>
    public static Color EnvironmentColor(Color shown)
    {
        if (!Active) return shown;
        return shown.LinearToSrgb();
    }

    public static ImageTexture Correction
    {
        get
        {
            if (_correction is not null) return _correction;
            var data = new byte[4096 * 4 * 4];
            for (int i = 0; i < 4096; i++)
            {
                // Samples texel centres. For example, i = 0 gives x ≈ 0.000122, which is below
                // 0.04045, so the linear branch divides by 12.92.
                double x = (i + 0.5) / 4096.0;
                double linear = x < 0.04045 ? x / 12.92 : System.Math.Pow((x + 0.055) / 1.055, 2.4);
                for (int c = 0; c < 3; c++)
                    System.BitConverter.TryWriteBytes(data.AsSpan((i * 4 + c) * 4, 4), (float)linear);
                System.BitConverter.TryWriteBytes(data.AsSpan((i * 4 + 3) * 4, 4), 1f);
            }
            using Image strip = Image.CreateFromData(4096, 1, false, Image.Format.Rgbaf, data);
            return _correction = ImageTexture.CreateFromImage(strip);
        }
    }

    /// <summary>Makes a world's own environment transparent to the mode: neutral grading, and the decode where sRGB is shown.</summary>
    public static void PrepareEnvironment(Godot.Environment environment)
    {
        if (Active)
        {
            environment.AdjustmentEnabled = true;
            environment.AdjustmentBrightness = 1f;
            environment.AdjustmentContrast = 1f;
            environment.AdjustmentSaturation = 1f;
            environment.AdjustmentColorCorrection = Correction;
            environment.TonemapMode = Godot.Environment.ToneMapper.Linear;
            environment.TonemapExposure = 1f;
        }
        else if (_correction is not null && environment.AdjustmentColorCorrection == _correction)
        {
            environment.AdjustmentColorCorrection = null;
            environment.AdjustmentEnabled = false;
        }
    }

    private static void Register()
    {
        if (_registered) return;
        _registered = true;
        // Registered with the current Active value as its default, so shaders compiled afterwards
        // see the right mode.
        RenderingServer.GlobalShaderParameterAdd(Parameter, RenderingServer.GlobalShaderParameterType.Bool, Active);
    }

    private static void Publish()
    {
        Register();
        RenderingServer.GlobalShaderParameterSet(Parameter, Active);
    }
}
