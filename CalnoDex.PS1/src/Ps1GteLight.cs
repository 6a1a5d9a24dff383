/*
 * Converts an ambient and a directional light colour into linear values for a renderer and vertex
 * values for GTE-style lighting, and encodes colours as 8-bit RGBA.
 */
using System.Numerics;
using CalnoDex.Imaging;

namespace CalnoDex.PS1;

public static class Ps1GteLight
{
    /// <summary>Renderer: linear colours; GTE: 12-bit, and -Y direction.</summary>
    public static ConvertedLight Convert((double Red, double Green, double Blue) back, (double Red, double Green, double Blue) colour, Vector3 direction)
    {
        // Gamma 2.2 decode, treating negatives as 0.
        static float Linear(double value) => (float)Math.Pow(Math.Max(0.0, value), 2.2);
        Vector3 backLinear = new(Linear(back.Red), Linear(back.Green), Linear(back.Blue));
        // Directional is Linear(back + colour) minus Linear(back), so ambient plus directional
        // equals the linear combined colour.
        Vector3 directional = new(
            Linear(back.Red + colour.Red) - backLinear.X,
            Linear(back.Green + colour.Green) - backLinear.Y,
            Linear(back.Blue + colour.Blue) - backLinear.Z);
        Vector3 gteDirection = new(direction.X, -direction.Y, direction.Z);
        // Near-zero directions fall back to (0, -1, 0).
        Vector3 normalized = gteDirection.LengthSquared() < 1e-10f ? new(0, -1, 0) : Vector3.Normalize(gteDirection);
        // Dividing by 4096 gives 12-bit fixed-point scale, where 4096 is 1.0.
        return new(backLinear, directional, normalized, new Vector3((float)back.Red, (float)back.Green, (float)back.Blue), gteDirection / 4096f, new Vector3((float)colour.Red, (float)colour.Green, (float)colour.Blue));
    }

    public static Rgba32 ToRgba32(Vector3 rgb)
    {
        // Math.Round rounds halves to even: 0.5 * 255 = 127.5 gives 128.
        static byte Encode(float value)
            => (byte)Math.Clamp((int)Math.Round(value * 255), 0, 255);
        return new(Encode(rgb.X), Encode(rgb.Y), Encode(rgb.Z), 255);
    }

    public readonly record struct ConvertedLight(Vector3 LinearAmbient, Vector3 LinearDirectional, Vector3 DirectionNormalized, Vector3 VertexAmbient, Vector3 VertexDirectionScaled, Vector3 VertexColour);
}
