// The engine's stand-in (see stubs/README.md): an RGBA colour of floats, 0..1 in the usual range.
using System.Globalization;

namespace Godot;

public partial struct Color : IEquatable<Color>
{
    public float R;
    public float G;
    public float B;
    public float A;

    public Color(float r, float g, float b, float a = 1f)
    {
        R = r;
        G = g;
        B = b;
        A = a;
    }

    // 0 is R, 1 G, 2 B and 3 A.
    public float this[int index]
    {
        readonly get => index switch
        {
            0 => R,
            1 => G,
            2 => B,
            3 => A,
            _ => throw new ArgumentOutOfRangeException(nameof(index)),
        };
        set
        {
            switch (index)
            {
                case 0: R = value; break;
                case 1: G = value; break;
                case 2: B = value; break;
                case 3: A = value; break;
                default: throw new ArgumentOutOfRangeException(nameof(index));
            }
        }
    }

    // Each channel clamped between min's and max's, by default 0..1.
    public readonly Color Clamp(Color? min = null, Color? max = null)
    {
        Color low = min ?? new Color(0f, 0f, 0f, 0f), high = max ?? new Color(1f, 1f, 1f, 1f);
        return new Color(Mathf.Clamp(R, low.R, high.R), Mathf.Clamp(G, low.G, high.G),
            Mathf.Clamp(B, low.B, high.B), Mathf.Clamp(A, low.A, high.A));
    }

    // From 0..255 channels.
    public static Color Color8(byte r8, byte g8, byte b8, byte a8 = 255) =>
        new(r8 / 255f, g8 / 255f, b8 / 255f, a8 / 255f);

    public readonly Color Lerp(Color to, float weight) => new(
        Mathf.Lerp(R, to.R, weight), Mathf.Lerp(G, to.G, weight),
        Mathf.Lerp(B, to.B, weight), Mathf.Lerp(A, to.A, weight));

    // The sRGB transfer curve applied to R, G and B; alpha is kept.
    public readonly Color LinearToSrgb() => new(ToSrgb(R), ToSrgb(G), ToSrgb(B), A);

    public readonly Color SrgbToLinear() => new(ToLinear(R), ToLinear(G), ToLinear(B), A);

    public static Color operator *(Color color, float scale) =>
        new(color.R * scale, color.G * scale, color.B * scale, color.A * scale);
    public static Color operator *(Color left, Color right) =>
        new(left.R * right.R, left.G * right.G, left.B * right.B, left.A * right.A);

    public static bool operator ==(Color left, Color right) => left.Equals(right);
    public static bool operator !=(Color left, Color right) => !left.Equals(right);

    public readonly bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
    public override readonly bool Equals(object? obj) => obj is Color other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);

    public override readonly string ToString() =>
        $"({R.ToString(CultureInfo.InvariantCulture)}, {G.ToString(CultureInfo.InvariantCulture)}, " +
        $"{B.ToString(CultureInfo.InvariantCulture)}, {A.ToString(CultureInfo.InvariantCulture)})";

    private static float ToSrgb(float linear) =>
        linear < 0.0031308f ? linear * 12.92f : 1.055f * MathF.Pow(linear, 1f / 2.4f) - 0.055f;

    private static float ToLinear(float srgb) =>
        srgb < 0.04045f ? srgb / 12.92f : MathF.Pow((srgb + 0.055f) / 1.055f, 2.4f);
}
