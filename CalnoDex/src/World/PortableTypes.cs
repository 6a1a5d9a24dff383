/*
 * Holds value records for world lines, triangles and camera views, plus a tint that pulls each
 * colour channel toward a reserve chosen by Base; the Rgba32 overload rescales channels to
 * 0..Unit, tints each one and scales back.
 */
using System;
using System.Numerics;
using CalnoDex.Imaging;

namespace CalnoDex.World;

public readonly record struct PortableGeometryTintOffset(
    int Base,
    int Red,
    int Green,
    int Blue,
    int Unit = 255,
    int Ceiling = 255)
{
    public int Apply(int red, int green, int blue, int channel, int keep)
    {
        int source = channel switch { 0 => red, 1 => green, _ => blue };
        int redRate = channel switch { 0 => Red, 1 => Green, _ => Blue };
        // Base 0 adds the channel's rate to the source, 1 and 2 add it to the source halved or
        // quartered, and 3 adds it to the mean of all three channels; any other Base makes the
        // reserve 0.
        int reserve = Base switch { 0 => source + redRate, 1 => (source >> 1) + redRate, 2 => (source >> 2) + redRate, 3 => (red + green + blue) / 3 + redRate, _ => 0 };
        // keep is a weight out of 32, so 32 returns the source and 0 the reserve; source 100,
        // reserve 40 and keep 16 give 40 + 60*16/32 = 70.
        return Math.Clamp(reserve + (source - reserve) * keep / 32, 0, Ceiling);
    }

    public Rgba32 Apply(Rgba32 colour, int keep)
    {
        int unit = Unit;
        int redSource = (int)Math.Round(colour.Red * unit / 255d);
        int greenSource = (int)Math.Round(colour.Green * unit / 255d);
        int blueSource = (int)Math.Round(colour.Blue * unit / 255d);
        byte[] output = new byte[3];
        for (int channel = 0; channel < 3; channel++)
        {
            // Scales back to 0..255 and clamps to a byte, while alpha passes through unchanged.
            output[channel] = (byte)Math.Clamp((int)Math.Round(Apply(
                redSource,
                greenSource,
                blueSource,
                channel,
                keep) * 255d / unit), 0, 255);
        }
        return new Rgba32(output[0], output[1], output[2], colour.Alpha);
    }
}
public readonly record struct PortableLine(
    Vector3 Start,
    Vector3 End,
    Rgba32 StartColour,
    Rgba32 EndColour);

public readonly record struct PortableTriangle(
    string TextureId,
    PortableFieldBlend Blend,
    Vector3 A,
    Vector3 B,
    Vector3 C,
    Vector2 UvA,
    Vector2 UvB,
    Vector2 UvC,
    Vector4 ColourA,
    Vector4 ColourB,
    Vector4 ColourC,
    float Pull = 0,
    bool DepthTest = false);

public readonly record struct PortableCameraView(
    Vector3 Position,
    Vector3 Right,
    Vector3 Up,
    Vector3 Forward,
    Matrix4x4 ViewMatrix,
    Matrix4x4 WorldMatrix,
    float FovDegrees,
    float Near);
