// The engine's stand-in (see stubs/README.md): Godot's scalar maths helpers.
namespace Godot;

public static partial class Mathf
{
    public const float Pi = 3.1415927f;
    public const float Tau = 6.2831855f;

    // The tolerance that the Is*Approx checks of all the maths types use.
    internal const float Epsilon = 1e-5f;

    public static float Abs(float s) => MathF.Abs(s);

    public static float Acos(float s) => MathF.Acos(s);

    // The signed shortest turn from one angle to the other, within [-Pi, Pi]: from 0 to 3Pi/2 is
    // -Pi/2.
    public static float AngleDifference(float from, float to)
    {
        float difference = (to - from) % Tau;
        return 2f * difference % Tau - difference;
    }

    public static float Atan(float s) => MathF.Atan(s);

    public static float Atan2(float y, float x) => MathF.Atan2(y, x);

    public static float Ceil(float s) => MathF.Ceiling(s);

    // Unlike Math.Clamp, a min above max does not throw: min wins.
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

    public static float Cos(float s) => MathF.Cos(s);

    public static float DegToRad(float deg) => deg * (Pi / 180f);

    public static float Floor(float s) => MathF.Floor(s);

    public static int FloorToInt(float s) => (int)MathF.Floor(s);

    // Equal within Epsilon, or within Epsilon times the size of a for large values.
    public static bool IsEqualApprox(float a, float b)
    {
        if (a == b)
            return true;
        float tolerance = MathF.Max(Epsilon * MathF.Abs(a), Epsilon);
        return MathF.Abs(a - b) < tolerance;
    }

    internal static bool IsZeroApprox(float s) => MathF.Abs(s) < Epsilon;

    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;

    // Decibels from a linear amplitude: 20 * log10(linear).
    public static float LinearToDb(float linear) => MathF.Log(linear) * 8.685889638065037f;

    public static float Max(float a, float b) => a > b ? a : b;

    public static float Min(float a, float b) => a < b ? a : b;

    // The remainder taking the sign of b: PosMod(-1, 8) is 7.
    public static int PosMod(int a, int b)
    {
        int c = a % b;
        if ((c < 0 && b > 0) || (c > 0 && b < 0))
            c += b;
        return c;
    }

    public static float PosMod(float a, float b)
    {
        float c = a % b;
        if ((c < 0 && b > 0) || (c > 0 && b < 0))
            c += b;
        return c;
    }

    public static float RadToDeg(float rad) => rad * (180f / Pi);

    // Halfway cases go to the even neighbour, as MathF.Round does.
    public static float Round(float s) => MathF.Round(s);

    public static int RoundToInt(float s) => (int)MathF.Round(s);

    public static float Sin(float s) => MathF.Sin(s);

    // The nearest multiple of step; a zero step leaves s as it is.
    public static float Snapped(float s, float step) => step != 0f ? MathF.Floor(s / step + 0.5f) * step : s;

    public static float Sqrt(float s) => MathF.Sqrt(s);

    public static float Tan(float s) => MathF.Tan(s);

    // Wraps value into [min, max): Wrap(370, 0, 360) is 10; an empty range gives min.
    public static float Wrap(float value, float min, float max)
    {
        float range = max - min;
        return IsZeroApprox(range) ? min : value - range * MathF.Floor((value - min) / range);
    }
}
