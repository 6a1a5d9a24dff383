namespace Godot;

public partial struct Color
{
    public Color(float @r, float @g, float @b, float @a = 1f) { }
    public float A;
    public float B;
    public Color Clamp(Color? @min = null, Color? @max = null) => default!;
    public static Color Color8(byte @r8, byte @g8, byte @b8, byte @a8 = 255) => default!;
    public float G;
    public Color Lerp(Color @to, float @weight) => default!;
    public Color LinearToSrgb() => default!;
    public static bool operator ==(Color @left, Color @right) => default!;
    public static bool operator !=(Color @left, Color @right) => default!;
    public static Color operator *(Color @color, float @scale) => default!;
    public static Color operator *(float @scale, Color @color) => default!;
    public static Color operator *(Color @left, Color @right) => default!;
    public float R;
    public Color SrgbToLinear() => default!;
    public float this[int @index] { get => default!; set { } }
    public static Color operator +(Color @left, Color @right) => default!;
    public static Color operator -(Color @left, Color @right) => default!;
    public static Color operator -(Color @color) => default!;
    public static Color operator /(Color @color, float @scale) => default!;
    public static Color operator /(Color @left, Color @right) => default!;
    public static bool operator <(Color @left, Color @right) => default!;
    public static bool operator >(Color @left, Color @right) => default!;
    public static bool operator <=(Color @left, Color @right) => default!;
    public static bool operator >=(Color @left, Color @right) => default!;
}
