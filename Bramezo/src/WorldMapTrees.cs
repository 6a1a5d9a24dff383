/*
 * Reads per-chunk tree positions from the map's "trees" section and draws them as screen quads
 * around a target point. The constructor first checks the map program against fixed pairs, then
 * reads a 256-entry table of (offset, count) pairs, each pointing at 8-byte records. Keep must run
 * before Draw, because it sets the centre chunk that Draw needs. Draw then walks a 5×5 chunk
 * window, places each tree relative to the target, projects and culls four corners, and appends at
 * most Limit quads per call.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using Bramezo.Battling;
using Bramezo.Field;

namespace Bramezo;

public sealed class WorldMapTrees
{
    public const uint Address = 0x8008615C;
    public const uint KeepAddress = 0x800980D4;
    public const int Limit = 0x200;
    public const int DepthLimit = 0xE00;
    public const int Window = 5;
    public const ushort Page = 0x01E;
    public const ushort Uv0 = 0x4000;
    public const ushort Uv1 = 0x401F;
    public const ushort Uv2 = 0x6F00;
    public const ushort Uv3 = 0x6F1F;

    private readonly WorldMapPackage _map;
    public (int, int)? Centre { get; private set; }
    private readonly (short X, short Y, short Z)[][] _chunks = new (short, short, short)[256][];

    public WorldMapTrees(WorldMapPackage map)
    {
        _map = map;
        Expect(map.Program);
        var section = map.Section("trees");
        // 256 entries of 8 bytes each need 2048 bytes.
        if (section.Length < 2048) throw new System.IO.InvalidDataException($"World-map {map.Configuration} tree table is {section.Length} bytes, under its 256 entries.");
        for (var chunk = 0; chunk < 256; chunk++)
        {
            var offset = BinaryPrimitives.ReadInt32LittleEndian(section[(chunk * 8)..]);
            var count = BinaryPrimitives.ReadInt32LittleEndian(section[(chunk * 8 + 4)..]);
            // A zero or negative count leaves an empty array, so every slot Chunk returns is
            // non-null.
            var trees = _chunks[chunk] = new (short, short, short)[System.Math.Max(0, count)];
            if (count <= 0) continue;
            // The offset is counted from the section start. For example, count 3 at 0x900 needs a
            // section of at least 0x918 bytes.
            if (offset <= 0 || offset + count * 8 > section.Length) throw new System.IO.InvalidDataException($"World-map {map.Configuration} tree list {chunk} ({offset:x}, {count}) leaves its table.");
            for (var index = 0; index < count; index++)
            {
                var packet = section.Slice(offset + index * 8, 8);
                // Bytes 6–7 of each record are not read.
                trees[index] = (BinaryPrimitives.ReadInt16LittleEndian(packet), BinaryPrimitives.ReadInt16LittleEndian(packet[2..]), BinaryPrimitives.ReadInt16LittleEndian(packet[4..]));
            }
        }
    }

    public IReadOnlyList<(short X, short Y, short Z)> Chunk(int chunk) => _chunks[chunk];

    private static void Expect(WorldMapProgram program)
    {
        // The program must match this fixed table, labelled "tree draw", before any tree data is
        // parsed.
        program.Expect("tree draw",
        [
            (2148032864L, 604307432u), (2148032868L, 604176312u), (2148032872L, 604176408u),
            (2148033176L, 201403491u), (2148033180L, 270371u), (2148033212L, 704774160u),
            (2148033440L, 704774149u),
            (2148113476L, 706281984u), (2148113516L, 722386944u), (2148113532L, 722354176u),
            (2148113656L, 1246257170u), (2148113780L, 1244135472u), (2148113808L, 789512512u),
            (2148113844L, 789512408u), (2148113888L, 769134080u), (2148113916L, 1243086849u),
            (2148113932L, 771231744u),
            (2148032424L, 604242160u), (2148032432L, 637862384u), (2148032600L, 604110892u),
            (2147954052L, 604243968u), (2147954056L, 604244736u), (2147954068L, 201401004u),
            (2147954072L, 604311168u)
        ]);
    }

    /// <summary>
    /// The near fog value is 0xB00 when the map record's fourth item is 2 and 0x800 otherwise; the
    /// far value is always 0xE80.
    /// </summary>
    public static GteDepthCue Cue(WorldMapPackage map) =>
        GteDepthCue.InitGeom.FogNearFar(map.Program.MapRecords[map.Configuration].Item4 == 2 ? 0xB00 : 0x800,
            0xE80, map.Program.Projection);

    /// <summary>
    /// An arithmetic shift by 23 turns a position into chunk coordinates, so 0x01800000 gives 3.
    /// </summary>
    public void Keep(int targetX, int targetZ) => Centre = (targetX >> 23, targetZ >> 23);

    public void Draw(in BattlingMatrix view, int roll, int targetX, int targetZ, int h, int offsetY, GteDepthCue cue, List<WorldMapQuad> quads)
    {
        // Centre stays null until Keep has run.
        if (Centre is not { } centre) throw new System.InvalidOperationException("8008615c draws before 80097c38 built the chunk window.");
        var (_, wide, high, _) = _map.Program.MapRecords[_map.Configuration];
        var roll0 = _map.Program.BaseMatrixValue();
        BattlingMath.RotMatrixZ(-(short)roll, ref roll0);
        var view0 = view with { Tx = 0, Ty = 0, Tz = 0 };
        var count = 0;
        for (var dz = 0; dz < Window; dz++)
            for (var dx = 0; dx < Window; dx++)
            {
                // The window covers the centre chunk ±2 on each axis, wrapped against the map's
                // width and height.
                var cx = PsxMath.Mod(centre.Item1 - 2 + dx, wide);
                var cz = PsxMath.Mod(centre.Item2 - 2 + dz, high);
                var trees = _chunks[cz * wide + cx];
                for (var tree = 0; tree < trees.Length && count < Limit; tree++)
                {
                    var px = trees[tree].X - targetX;
                    // One map width is wide<<11 units. With wide 16 that is 0x8000, so a px of
                    // -0x5000 becomes 0x3000.
                    if (px < -0x4000) px += wide << 11;
                    if (px >= 0x4000) px -= wide << 11;
                    var pz = trees[tree].Z - targetZ;
                    if (pz < -0x4000) pz += high << 11;
                    if (pz >= 0x4000) pz -= high << 11;
                    // Z is negated before the rotation.
                    var tv = BattlingMath.ApplyShort(in view0, px, trees[tree].Y, -pz, false);
                    // Every tree shares the rolled base rotation; only the translation differs
                    // from tree to tree.
                    var gte = new GteMatrix(roll0.M00, roll0.M01, roll0.M02, roll0.M10, roll0.M11, roll0.M12, roll0.M20, roll0.M21, roll0.M22, view.Tx + tv.X, view.Ty + tv.Y, view.Tz + tv.Z);
                    var p0 = FieldProjection.Rtps(gte, Corners[0], h, 0xA0, offsetY);
                    var p1 = FieldProjection.Rtps(gte, Corners[1], h, 0xA0, offsetY);
                    var p2 = FieldProjection.Rtps(gte, Corners[2], h, 0xA0, offsetY, cue);
                    if (((p0.Flag | p1.Flag | p2.Flag) & 0x80000000u) != 0) continue;
                    // Negative X values read as large in the low 16 bits, so they also fail the
                    // 320 test.
                    if ((p0.X & 0xFFFF) >= 320 && (p1.X & 0xFFFF) >= 320 && (p2.X & 0xFFFF) >= 320) continue;
                    // The unsigned cast makes a negative Y count as beyond 216.
                    if ((uint)p0.Y >= 216 && (uint)p1.Y >= 216 && (uint)p2.Y >= 216) continue;
                    if (p2.Z >= DepthLimit) continue;
                    // The fourth corner is projected only for quads that survive culling.
                    var p3 = FieldProjection.Rtps(gte, Corners[3], h, 0xA0, offsetY);
                    // The cue intensity is capped at 0xFFF and shifted down by 8, so alpha runs
                    // from 0 to 15.
                    var alpha = System.Math.Min(cue.Ir0(FieldProjection.Divide(h, p3.Z)), 0xFFF) >> 8;
                    quads.Add(new WorldMapQuad(p2.Z, (short)p0.X, (short)p0.Y, (short)p1.X, (short)p1.Y, (short)p2.X, (short)p2.Y, (short)p3.X, (short)p3.Y, 128, 128, 128, Page, (ushort)(15 | ((496 + alpha) << 6)), Uv0, Uv1, Uv2, Uv3, false));
                    count++;
                }
            }
    }

    /// <summary>
    /// These corners span 48 units wide and 72 tall, with Y 0 at the base and the top at negative
    /// Y.
    /// </summary>
    private static readonly (int X, int Y, int Z)[] Corners =
    [
        (-24, -72, 0), (24, -72, 0), (-24, 0, 0), (24, 0, 0)
    ];
}
