/*
 * Holds field records and parses field lighting from little-endian bytes: three 16-byte light
 * entries, then an ambient colour at 0x30. Also works out which VRAM rectangles a compass page and
 * its palette occupy.
 */
using System.Buffers.Binary;

namespace Bramezo.Disc;

public sealed record FieldSceneObject(int Id, int Flags, int Model, double[] Position, double[] RotationRadians,
    bool Sprite, bool Grounded, double SurfaceOffset);

public readonly record struct FieldEntrance(short X, short Z, byte Layer, byte Camera, byte Facing);

public readonly record struct FieldLight(short X, short Y, short Z, ushort Red, ushort Green, ushort Blue);

/// <summary>A field view setup: three directional lights followed by ambient colour.</summary>
public sealed record FieldViewSetup(FieldLight[] Lights, ushort AmbientRed, ushort AmbientGreen, ushort AmbientBlue)
{
    public static FieldViewSetup Read(ReadOnlySpan<byte> source)
    {
        // The bytes are copied to an array because the local reader functions cannot capture a
        // span.
        var view = source.ToArray();
        short S(int at) => BinaryPrimitives.ReadInt16LittleEndian(view.AsSpan(at));
        ushort U(int at) => BinaryPrimitives.ReadUInt16LittleEndian(view.AsSpan(at));
        if (view.Length < 0x36) throw new InvalidDataException("Field view setup is shorter than 0x36 bytes.");
        var lights = new FieldLight[3];
        for (int i = 0; i < 3; i++)
            lights[i] = new(S(i * 16), S(i * 16 + 2), S(i * 16 + 4), U(i * 16 + 8), U(i * 16 + 10), U(i * 16 + 12));
        return new(lights, U(0x30), U(0x32), U(0x34));
    }
}

public readonly record struct FieldCompassPage(int X, int Y, int Depth, int Clut, int Texels, int Height)
{
    public RgbaImage Decode(PsxVram vram) => vram.DecodeSpan(X, Y, Texels, Height, Depth, Clut);
    /// <summary>
    /// A VRAM column holds 4&gt;&gt;Depth texels, so the width rounds up; for example, 10 texels at
    /// depth 0 gives (10+3)/4 = 3. The palette row sits at x = (Clut&amp;0x3f)*16 and y =
    /// Clut&gt;&gt;6.
    /// </summary>
    public (int X, int Y, int Width, int Height)[] Reads => [(X, Y, (Texels + (4 >> Depth) - 1) / (4 >> Depth), Height),
        ((Clut & 0x3f) * 16, Clut >> 6, Depth == 0 ? 16 : 256, 1)];
}
