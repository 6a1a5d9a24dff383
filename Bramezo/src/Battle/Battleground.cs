using System;
using System.Collections.Generic;
using Bramezo.Battling;
using Bramezo.Disc;
using Bramezo.Field;

namespace Bramezo.Battle;

/// <summary>
/// A screen warp: two sets of triangles over a 20x14 grid of the copied
/// screen. Each corner's depth ripples with a wave of its distance from the
/// centre - a moving sine in one mode, a cosine of growing amplitude under a
/// turning view in the other - and the same wave shades it, while the view
/// recedes and the brightness falls.
/// </summary>
public sealed class BattleScreenWarp
{
    public const int Frames = 0xA4, Columns = 20, Rows = 14;
    public readonly bool Mode;
    public int Brightness, Phase, Amplitude, Count, Speed, TX, TY, TZ;
    public short AngleX, AngleY, AngleZ;
    public int After;

    private static readonly (short X, short Y)[][] Shapes = {
        new (short, short)[] { (-0x50, -0x50), (0xB0, -0x50), (-0x50, 0xB0) },
        new (short, short)[] { (0x50, -0xB0), (0x50, 0x50), (-0xB0, 0x50) },
    };
    public static readonly (int X, int Y)[] Kept = { (0x2C0, 0x100), (0x300, 0x100) };

    public readonly short[,,,,] Corners = new short[2, Rows, Columns, 3, 3]; // [set, row, column, corner, axis]
    public readonly int[,,,] Phases = new int[2, Rows, Columns, 3];
    public int FramesLeft = Frames;
    public ushort[][] KeptWords = Array.Empty<ushort[]>();

    public const int CopyX = 0x2C0;
    public const int CopyY = 0x100;

    public BattleScreenWarp(bool mode)
    {
        Mode = mode;
        Brightness = 0x80;
        Count = 0;
        Amplitude = 0;
        Speed = 0x40;
        Phase = 0;
        TZ = 0x2000;
        for (int set = 0; set < 2; set++)
        {
            for (int row = 0; row < Rows; row++)
            {
                for (int column = 0; column < Columns; column++)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        var (shapeX, shapeY) = Shapes[set][k];
                        // Corners are 0x100 apart per cell, so the grid spans -0xA00..0xA00 in x
                        // and -0x700..0x700 in y. Set 0 corner 0 of column 0 sits at x -0xA00.
                        int x = (short)(shapeX + (set == 0 ? -0x9B0 : -0x950) + column * 0x100);
                        int y = (short)(shapeY + (set == 0 ? -0x6B0 : -0x650) + row * 0x100);
                        Corners[set, row, column, k, 0] = (short)x;
                        Corners[set, row, column, k, 1] = (short)y;
                        // The largest square, 0xA00² + 0x700² = 9,764,864, fits in an int.
                        int magnitude = BattlingMath.SquareRoot0(x * x + y * y);
                        Phases[set, row, column, k] = mode ? magnitude * 2 : magnitude * 3 / 5;
                    }
                }
            }
        }
    }

    public void Tick()
    {
        if (Mode)
        {
            Speed++;
            Count++;
            // Phase speeds up with Speed: the first tick adds 0x80 + (0x41 >> 2) = 0x90.
            Phase += 0x80 + (Speed >> 2);
            Amplitude += 0x40;
            TZ -= 0x1E;
            // Brightness drops only after 0x65 ticks, by 4 a tick, so 0x80 reaches 0 thirty-two
            // ticks later.
            if (Count >= 0x65) Brightness -= 4;
        }
        else
        {
            Speed += 0xA;
            Amplitude += 0x600;
            AngleZ += 0xA;
            Count++;
            TZ -= Speed;
            // Here the drop is 20 a tick from tick 0x19, so brightness passes 0 after seven ticks.
            // The shade clamp in Draw holds colours at 0.
            if (Count >= 0x19) Brightness -= Columns;
        }
        // Nothing here stops at zero, so FramesLeft goes negative if ticking continues.
        FramesLeft--;
    }

    /// <summary>
    /// The view matrix and one triangle per grid cell and set; each corner's
    /// depth and shade come from the wave at its phase.
    /// </summary>
    public (GteMatrix Rotation, List<Triangle> Triangles) Draw()
    {
        var rotation = PsxGte.RotMatrix(AngleX, AngleY, AngleZ);
        rotation.TX = TX;
        rotation.TY = TY;
        rotation.TZ = TZ;

        var triangles = new List<Triangle>(Rows * Columns * 2);
        for (int set = 0; set < 2; set++)
            for (int row = 0; row < Rows; row++)
                for (int column = 0; column < Columns; column++)
                {
                    var vectors = new (int X, int Y, int Z)[3];
                    var shades = new int[3];
                    for (int k = 0; k < 3; k++)
                    {
                        int wave = (Mode
                            ? BattlingMath.Sin(Phase + Phases[set, row, column, k])
                            : BattlingMath.Cos(Phases[set, row, column, k])) * Amplitude;
                        int depth = wave / 4096;
                        // Draw rewrites the depth axis on every call. Only axes 0 and 1 come from
                        // the constructor.
                        Corners[set, row, column, k, 2] = (short)(depth >> 2);
                        // The shade is the brightness offset by the wave: a depth of 0x1000 adds
                        // 0x20. The result is clamped to 0..255.
                        shades[k] = Math.Clamp((depth >> 7) + Brightness, 0, 0xFF);
                        vectors[k] = (Corners[set, row, column, k, 0], Corners[set, row, column, k, 1], Corners[set, row, column, k, 2]);
                    }
                    // u wraps every four columns (0, 16, 32, 48, then 0) while PageX advances 16
                    // per column, so each triangle carries its own page.
                    int u = column * 16 & 0x3F, v = row * 16;
                    // Set 0 is each cell's upper-left half and set 1 its lower-right half,
                    // matching the corner order in Shapes.
                    var uv = set == 0
                        ? new[] { (u, v), (u + 16, v), (u, v + 16) }
                        : new[] { (u + 16, v), (u + 16, v + 16), (u, v + 16) };
                    triangles.Add(new Triangle(set, row, column, vectors, shades, uv, CopyX + column * 16));
                }
        return (rotation, triangles);
    }

    public readonly record struct Triangle(int Index, int Row, int Column, (int X, int Y, int Z)[] Vectors, int[] Colours, (int U, int V)[] Uv, int PageX);
}

/// <summary>
/// A spline over five control points: each step is a weighted sum of four
/// points taken from a weight table, eight steps per segment.
/// </summary>
public static class BattleSpline
{
    public static (int X, int Y, int Z) Point(int[] weights, int kind, int step, ReadOnlySpan<(short X, short Y, short Z)> points)
    {
        // The product is shifted right 12, so a weight of 0x1000 passes a coordinate through. Each
        // product is then clamped to 16 bits.
        static int Gpf(int w, int p) => Math.Clamp((int)((long)w * p >> 12), short.MinValue, short.MaxValue);
        int x = 0, y = 0, z = 0;
        for (int t = 0; t < 4; t++)
        {
            // The table holds rows of four weights per kind and step. Kinds 0 and 4 are read, so
            // it needs at least 160 entries.
            int w = weights[(kind * 8 + step) * 4 + t];
            x += Gpf(w, points[t].X);
            y += Gpf(w, points[t].Y);
            z += Gpf(w, points[t].Z);
        }
        // The sum is divided by four with an arithmetic shift, which rounds toward negative.
        return (x >> 2, y >> 2, z >> 2);
    }

    /// <summary>The ribbon's sixteen interpolated segments, endpoints included.</summary>
    public static List<((int X, int Y, int Z), (int X, int Y, int Z))> Segments(int[] weights, ReadOnlySpan<(short X, short Y, short Z)> points)
    {
        if (points.Length != 5) throw new ArgumentException($"800c08cc is ported for five control points (the ribbon's); {points.Length} given.");
        var output = new List<((int X, int Y, int Z), (int X, int Y, int Z))>(16);
        // Kind 0 runs over points 0-3 and kind 4 over points 1-4. Together, 7 + 8 + 1 gives the
        // sixteen segments.
        var last = Point(weights, 0, 0, points[..4]);
        for (int step = 1; step < 8; step++)
        {
            var point = Point(weights, 0, step, points[..4]);
            output.Add((last, point));
            last = point;
        }
        for (int step = 0; step < 8; step++)
        {
            // Because last carries over, the first segment here starts where step 7 of kind 0
            // ended.
            var point = Point(weights, 4, step, points[1..]);
            output.Add((last, point));
            last = point;
        }
        // The final segment ends exactly on the fifth control point.
        output.Add((last, ((int, int, int))points[4]));
        return output;
    }
}
