/*
 * Keeps 80 drifting world-map clouds and turns the visible ones into textured screen quads each
 * frame. Start lays the clouds out over a 4 by 4 grid of 2048-unit blocks, using offsets read from
 * the program's memory, and picks a random height, drift speed and look for each cloud. Draw first
 * advances the clouds through Move and builds one billboard rotation from pitch and yaw. It then
 * culls clouds outside a yaw wedge and picks a level of detail from each cloud's projected centre
 * depth. AddBillboard projects each quad, rejects it or appends it to the caller's list, and
 * counts it toward a per-frame cap.
 */
using System;
using System.Collections.Generic;
using Bramezo.Battling;
using Bramezo.Field;

namespace Bramezo;

/// <summary>World-map cloud generator and billboard renderer.</summary>
public sealed class WorldMapClouds
{
    public const uint InitAddress = 0x800863E0;
    public const uint MoverAddress = 0x80086700;
    public const uint DrawAddress = 0x80086798;
    public const uint TemplateAddress = 0x800865A0;

    /// <summary>
    /// 80 clouds, which is the 4 by 4 blocks times 5 clouds per block that Start fills.
    /// </summary>
    public const int Count = 0x50;
    /// <summary>
    /// Used for all three shade bytes of every quad; Page and Clut are likewise the same for every
    /// quad.
    /// </summary>
    public const byte Shade = 0x26;
    public const ushort Page = 0x3F;
    public const ushort Clut = 0x7F93;

    /// <summary>
    /// Cloud positions in fixed point with 12 fractional bits. X and Z stay in [0, 0x2000000),
    /// which is 8192 whole units, because Move wraps them.
    /// </summary>
    public readonly int[] X = new int[Count];
    public readonly int[] Y = new int[Count];
    public readonly int[] Z = new int[Count];
    /// <summary>
    /// Per-frame steps added by Move, set once by Start.
    /// </summary>
    public readonly short[] DriftX = new short[Count];
    public readonly short[] DriftZ = new short[Count];
    /// <summary>
    /// 0 or 1, shifted left by 2 in Draw to pick a group of texture words.
    /// </summary>
    public readonly short[] Look = new short[Count];

    /// <summary>
    /// Process-wide flag, so the memory check in Expect runs at most once after it succeeds.
    /// </summary>
    private static bool _verified;

    public static void Expect(WorldMapProgram program)
    {
        // The flag is only set after program.Expect returns, so a check that throws is retried on
        // the next call.
        if (_verified)
        {
            return;
        }

        program.Expect("cloud routine",
            (0x8008643C, 0x0014B2C0), (0x80086440, 0x0012AAC0),
            (0x80086454, 0x8C22AF30), (0x80086470, 0x8C22AF38),
            (0x80086484, 0x0C00FE8E), (0x8008648C, 0x00021283),
            (0x80086494, 0x000210C0), (0x80086498, 0x2442FE00),
            (0x800864A4, 0x2A020050), (0x800864B4, 0x2A420004),
            (0x800864E8, 0x30420003), (0x80086514, 0x001212C0),
            (0x80086524, 0x30420001), (0x80086530, 0x2A620050),
            (0x80086704, 0x3C0901FF), (0x8008670C, 0x3C0BFE00),
            (0x80086710, 0x3C0A0200), (0x800865E4, 0x24130026),
            (0x800865F4, 0x2414002C), (0x8008660C, 0x240603C0),
            (0x80086608, 0x24050001), (0x80086604, 0x00002021),
            (0x8008662C, 0x24040130), (0x80086630, 0x240501FE),
            (0x80086640, 0x24050001), (0x800867DC, 0x24E7ADB0),
            (0x80086824, 0x24C6AD50), (0x80086864, 0x2484AD40),
            (0x80086888, 0x3C0401FF), (0x800868E8, 0x2442A180),
            (0x800869B4, 0x24C40400), (0x80086A24, 0x2484FE97),
            (0x80086A58, 0x24840169), (0x80086AC4, 0x3C157F85),
            (0x80086AC8, 0x36B5E000), (0x80086B1C, 0x284200F1),
            (0x80086E5C, 0x28620581), (0x80086E64, 0x28620401),
            (0x80087000, 0x28A20D01), (0x80087094, 0x28630B01),
            (0x80086F38, 0x2C420140), (0x80086F74, 0x2C4200D8),
            (0x8008735C, 0x24C60180), (0x80087360, 0x24E7FE80),
            (0x8008744C, 0x24A50060), (0x8008745C, 0x2484FFA0),
            (0x800876D0, 0x2A620050));
        _verified = true;
    }

    public static WorldMapClouds Start(WorldMapProgram program, System.Func<int> random)
    {
        Expect(program);
        var clouds = new WorldMapClouds();
        var zone = 0;
        // Block offsets of blockX << 11 step by 2048 units, so four blocks cover the 8192-unit
        // period that Move wraps at.
        for (var blockZ = 0; blockZ < 4; blockZ++)
        {
            for (var blockX = 0; blockX < 4; blockX++)
            {
                for (var cloud = 0; cloud < 5; cloud++)
                {
                    clouds.X[zone] = (program.Word((uint)(0x8009AF30 + (cloud * 0x10))) + (blockX << 11))
                        << 12;
                    clouds.Z[zone] = (program.Word((uint)(0x8009AF38 + (cloud * 0x10))) + (blockZ << 11))
                        << 12;
                    // Shifts bind looser than arithmetic, so the whole height is shifted. For
                    // example, random() = 2048 gives -(2) * 8 - 512 = -528, stored as -528 << 12.
                    clouds.Y[zone] = -(random() >> 10) * 8 - 512 << 12;
                    zone++;
                }
            }
        }
        for (zone = 0; zone < Count; zone++)
        {
            // A magnitude of 1 to 4. For example, 4 gives DriftX 14188 and DriftZ -8192 per frame,
            // so clouds move toward +X and -Z.
            var magnitude = (random() & 3) + 1;
            clouds.DriftX[zone] = (short)(magnitude * 3547);
            clouds.DriftZ[zone] = (short)(-(magnitude << 11));
            clouds.Look[zone] = (short)(random() & 1);
        }
        return clouds;
    }

    public void Move()
    {
        for (var cloud = 0; cloud < Count; cloud++)
        {
            var x = X[cloud] + DriftX[cloud];
            var z = Z[cloud] + DriftZ[cloud];
            // A single correction per axis is enough because a drift is far smaller than the
            // 0x2000000 period.
            if (x > 0x1FFFFFF) x -= 0x2000000;
            if (x < 0) x += 0x2000000;
            if (z > 0x1FFFFFF) z -= 0x2000000;
            if (z < 0) z += 0x2000000;
            X[cloud] = x;
            Z[cloud] = z;
        }
    }

    public void Draw(WorldMapProgram program, uint hook, in BattlingMatrix view,
        ReadOnlySpan<short> camera, short pitch, short yaw, int targetX, int targetZ,
        int h, int offsetY, GteDepthCue cue, List<WorldMapQuad> quads)
    {
        Expect(program);
        // Only the mover hook is accepted, and Move is called directly in its place; any other
        // hook throws.
        if (hook != MoverAddress)
        {
            throw new NotSupportedException($"The cloud draw 80086798 calls the frame hook {hook:x8}; only the cloud mover 80086700 is converted.");
        }
        Move();

        // Adding 7 to a negative value before the shift makes it divide by 8 toward zero. For
        // example, -6 gives 0 instead of -1.
        var facing = pitch + 1024;
        facing = ((facing < 0 ? facing + 7 : facing) >> 3);
        // Each matrix starts from the program's base matrix before the rotations are applied,
        // giving a yaw, then an X tilt, then the opposite yaw.
        var base1 = program.BaseMatrixValue();
        var xMatrix = program.BaseMatrixValue();
        var inverse = program.BaseMatrixValue();
        var cloudRotation = new BattlingMatrix();
        var billboard = new BattlingMatrix();
        BattlingMath.RotMatrixX(facing, ref xMatrix);
        BattlingMath.RotMatrixY(-yaw, ref inverse);
        BattlingMath.RotMatrixY(yaw, ref base1);
        BattlingMath.MulMatrix0(in xMatrix, in inverse, ref cloudRotation);
        BattlingMath.MulMatrix0(in base1, in cloudRotation, ref billboard);

        // The view with its translation removed is used both to rotate cloud offsets and to build
        // the shared cloud rotation; the translation is added back per cloud in position.
        var clip = view with { Tx = 0, Ty = 0, Tz = 0 };
        var clouds = new BattlingMatrix();
        BattlingMath.MulMatrix0(in clip, in billboard, ref clouds);
        // Each of these packs the cosine in the high 16 bits and the sine in the low 16 bits, for
        // the directions 361 units on either side of yaw. They are used as the two edges of the
        // culling wedge.
        var farClip = (BattlingMath.Cos(yaw - 361) << 16) | BattlingMath.Sin(yaw - 361) & 0xFFFF;
        var nearClip = (BattlingMath.Cos(yaw + 361) << 16) | BattlingMath.Sin(yaw + 361) & 0xFFFF;
        var distanceX = camera[0] * 2 + (-BattlingMath.Sin(yaw) >> 1);
        var distanceZ = camera[2] * 2 + (-BattlingMath.Cos(yaw) >> 1);
        // The masks wrap the target into the same period as the cloud positions.
        var targetX0 = targetX & 0x1FFFFFF;
        var targetZ0 = targetZ & 0x1FFFFFF;

        var bright = new (int X, int Y, int Z)[12];
        var soft = new (int X, int Y, int Z)[48];
        for (var index = 0; index < bright.Length; index++)
            bright[index] = (
                (int)program.Half((uint)(0x8009AD50 + index * 8)),
                (int)program.Half((uint)(0x8009AD52 + index * 8)),
                (int)program.Half((uint)(0x8009AD54 + index * 8)));
        for (var index = 0; index < soft.Length; index++)
            soft[index] = (
                (int)program.Half((uint)(0x8009ADB0 + index * 8)),
                (int)program.Half((uint)(0x8009ADB2 + index * 8)),
                (int)program.Half((uint)(0x8009ADB4 + index * 8)));

        var emitted = 0;
        for (var cloud = 0; cloud < Count; cloud++)
        {
            // The cap is only checked between clouds, so the last cloud drawn can push emitted
            // past 241.
            if (emitted >= 241)
            {
                return;
            }

            int x = X[cloud] - targetX0 >> 12;
            int z = Z[cloud] - targetZ0 >> 12;
            // These lines pick the nearest tiled copy of the cloud. For example, a difference of
            // -7900 becomes -7900 + 8192 = 292.
            if (x < -0x1000) x += 0x2000; else if (x >= 0x1000) x -= 0x2000;
            if (z < -0x1000) z += 0x2000; else if (z >= 0x1000) z -= 0x2000;
            z = -z;
            // Packs the cloud's offset from the shifted camera point as high Z and low X, the same
            // layout as the clip directions; a positive result from either test culls the cloud.
            var transformed = z - distanceZ << 16 | x - distanceX & 0xFFFF;
            if (BattlingMath.NormalClip(transformed, nearClip, 0) > 0
                || BattlingMath.NormalClip(0, farClip, transformed) > 0)
            {
                continue;
            }

            var worldOffset = BattlingMath.ApplyShort(in clip, x, Y[cloud] >> 12, z, false);
            var position = new GteMatrix(
                clouds.M00, clouds.M01, clouds.M02,
                clouds.M10, clouds.M11, clouds.M12,
                clouds.M20, clouds.M21, clouds.M22,
                view.Tx + worldOffset.X,
                view.Ty + worldOffset.Y,
                view.Tz + worldOffset.Z);
            var center = Project(in position, (0, 0, 0), h, offsetY, cue);
            // The centre is projected only to test its flags and read its depth for the
            // level-of-detail choice.
            if ((center.Flag & 0x7F85E000u) != 0)
            {
                continue;
            }

            var look = Look[cloud] << 2;
            // Far clouds get up to three 64-texel quads taken from the bright corner table. The
            // loop stops when a quad is over its 3328 depth limit (AddBillboard returns -1) or
            // deeper than 2816. A rejected quad returns 0 and does not stop the loop.
            if (center.Z > 1408)
            {
                for (var texture = 0; texture < 3; texture++)
                {
                    var color = (ushort)program.Half((uint)(0x8009AD40 + look++ * 2));
                    var currentDepth = AddBillboard(in position,
                        bright[texture * 4 + 0], bright[texture * 4 + 1],
                        bright[texture * 4 + 2], bright[texture * 4 + 3],
                        h, offsetY, cue, 0x80000000, color, 63, 3328, quads, ref emitted);
                    if (currentDepth < 0 || currentDepth > 2816)
                    {
                        break;
                    }
                }
            }
            else if (center.Z > 1024)
            {
                // Middle distances draw twelve 32-texel quads from the soft table, four corners
                // each. The texture word gets +0x2000 for vertex bits 2 and +0x20 for bit 1, so
                // vertex 3 adds 0x2020.
                for (var texture = 0; texture < 3; texture++)
                {
                    for (var vertex = 0; vertex < 4; vertex++)
                    {
                        var box = (texture * 4 + vertex) * 4;
                        var color = (ushort)(program.Half((uint)(0x8009AD40 + (look + texture) * 2))
                            + ((vertex & 2) << 12) + ((vertex & 1) << 5));
                        AddBillboard(in position, soft[box + 0], soft[box + 1],
                            soft[box + 2], soft[box + 3], h, offsetY, cue,
                            0x80000000, color, 31, int.MaxValue, quads, ref emitted);
                    }
                }
            }
            else
            {
                // Near clouds use the first bright corner as the origin of three layers, each 8
                // units lower than the one before. Each layer is checked at its origin and at its
                // 384-unit corners before being split into 4 by 4 tiles of 96 units with 16-texel
                // textures.
                var color = bright[0];
                for (var segment = 0; segment < 3; segment++)
                {
                    var midZ = (short)(color.Y - segment * 8);
                    if ((Project(in position, (color.X, midZ, color.Z), h, offsetY, cue).Flag
                        & 0x7F85E000u) != 0)
                    {
                        continue;
                    }
                    var edgeFlag = Project(in position, ((short)(color.X + 384), midZ, color.Z), h, offsetY, cue).Flag
                        | Project(in position, (color.X, midZ, (short)(color.Z - 384)), h, offsetY, cue).Flag
                        | Project(in position, ((short)(color.X + 384), midZ, (short)(color.Z - 384)), h, offsetY, cue).Flag;
                    // The summary bit lies outside this mask, so only the raw flag bits decide the
                    // layer test.
                    if ((Summary(edgeFlag) & 0x7F85E000u) != 0)
                    {
                        continue;
                    }
                    for (var row = 0; row < 4; row++)
                    for (var column = 0; column < 4; column++)
                    {
                        var left = (short)(color.X + column * 96);
                        var right = (short)(left + 96);
                        var top = (short)(color.Z - row * 96);
                        var bottom = (short)(top - 96);
                        // Each tile offsets the texture word by row << 12 and column << 4.
                        var texture = (ushort)program.Half((uint)(0x8009AD40 + (look + segment) * 2))
                            + (row << 12) + (column << 4);
                        AddBillboard(in position, (left, midZ, top), (right, midZ, top),
                            (left, midZ, bottom), (right, midZ, bottom), h, offsetY, cue,
                            0x7F85E000u, texture, 15, int.MaxValue, quads, ref emitted);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the sort depth when a quad is added and -1 when it is over depthLimit. It returns 0
    /// when projection flags or the screen tests reject it, and emitted only grows on add.
    /// </summary>
    private static int AddBillboard(
        in GteMatrix matrix, (int X, int Y, int Z) a, (int X, int Y, int Z) b,
        (int X, int Y, int Z) c, (int X, int Y, int Z) d, int h, int offsetY,
        GteDepthCue cue, uint errorMask, int uv, int size, int depthLimit,
        List<WorldMapQuad> quads, ref int emitted)
    {
        var p0 = Project(in matrix, a, h, offsetY, cue);
        var p1 = Project(in matrix, b, h, offsetY, cue);
        var p2 = Project(in matrix, c, h, offsetY, cue);
        // Passing errorMask 0x80000000 rejects on the summary bit alone, that is, on any flag in
        // the wider 0x7F87E000 set.
        if ((Summary(p0.Flag | p1.Flag | p2.Flag) & errorMask) != 0)
        {
            return 0;
        }

        var p3 = Project(in matrix, d, h, offsetY, cue);
        if ((Summary(p3.Flag) & errorMask) != 0)
        {
            return 0;
        }
        // The casts to ushort turn negative coordinates into large values, so a quad is dropped
        // only when all four corners are left or right of the 320-wide screen. The same applies
        // below with a height of 216.
        if ((ushort)p0.X >= 320 && (ushort)p1.X >= 320
            && (ushort)p2.X >= 320 && (ushort)p3.X >= 320)
        {
            return 0;
        }
        if ((ushort)p0.Y >= 216 && (ushort)p1.Y >= 216
            && (ushort)p2.Y >= 216 && (ushort)p3.Y >= 216)
        {
            return 0;
        }

        var depthSortZ = Math.Max(p0.Z, p1.Z);
        if (depthSortZ < p2.Z) depthSortZ = p2.Z;
        else if (depthSortZ < p3.Z) depthSortZ = p3.Z;
        if (depthSortZ > depthLimit)
        {
            return -1;
        }
        // The four texture corners OR size into the low byte, the high byte, or both. For example,
        // uv 0 with size 63 gives 0, 0x3F, 0x3F00 and 0x3F3F.
        quads.Add(new WorldMapQuad(depthSortZ, (short)p0.X, (short)p0.Y, (short)p1.X, (short)p1.Y,
            (short)p2.X, (short)p2.Y, (short)p3.X, (short)p3.Y,
            Shade, Shade, Shade, Page, Clut, (ushort)uv, (ushort)(uv | size),
            (ushort)(uv | (size << 8)), (ushort)(uv | (size * 0x101)), true));
        ++emitted;
        return depthSortZ;
    }

    /// <summary>
    /// Sets bit 31 when any bit of 0x7F87E000 is set, so a mask of just that bit catches any of
    /// them.
    /// </summary>
    private static uint Summary(uint flag)
        => (flag & 0x7F87E000u) == 0 ? flag : flag | 0x80000000u;
    /// <summary>
    /// Projects with a fixed X screen offset of 160, half the 320 width tested in AddBillboard.
    /// </summary>
    private static GteProjection Project(in GteMatrix matrix, (int X, int Y, int Z) vector,
        int h, int offsetY, GteDepthCue cue)
        => FieldProjection.Rtps(in matrix, vector, h, 160, offsetY, cue);
}
