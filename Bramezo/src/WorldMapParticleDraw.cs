using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Security.Cryptography;
using Bramezo.Battling;
using Bramezo.Field;

namespace Bramezo;

/// <summary>
/// Projects the world map's 256 particles into textured four-corner packets, orders
/// them by depth slot and digests what was drawn.
/// </summary>
public static class WorldMapParticleDraw
{
    public const uint Address = 0x80089C78;

    /// <summary>The horizontal screen centre the projection adds.</summary>
    public const int OffsetX = 0xA0;

    private static bool _verified;

    /// <summary>
    /// Checks once that the program's particle draw holds the words this port expects.
    /// </summary>
    public static void Expect(WorldMapProgram program)
    {
        if (_verified)
        {
            return;
        }

        program.Expect("particle draw", [
            (0x80089C84, 0x3C05800A), (0x80089C88, 0x24A5C808),
            (0x80089CD8, 0x24A5A180), (0x80089D40, 0x26F7B040),
            (0x80089D68, 0x26D6AFF0), (0x80089DD4, 0x24021000),
            (0x80089E28, 0x30420001), (0x80089E38, 0x0C012C63),
            (0x80089E44, 0x0C012773), (0x80089EE4, 0x2508B058),
            (0x80089F38, 0x0C024D4D), (0x80089FA4, 0x4A486012),
            (0x8008A04C, 0x4A280030), (0x8008A09C, 0x4A180001),
            (0x8008A0CC, 0x28420140), (0x8008A11C, 0x284200D8),
            (0x8008A170, 0x28420C00), (0x8008A1FC, 0x2508AFF6),
            (0x8008A234, 0x00021103), (0x8008A238, 0x8CC30070),
        ]);
        _verified = true;
    }

    /// <summary>
    /// Projects every live particle and adds a packet for each one that is on screen
    /// and nearer than the far edge; returns whether any particle was live.
    /// </summary>
    public static bool Draw(
        WorldMapProgram program,
        WorldMapEffects effects,
        in BattlingMatrix view,
        int targetX,
        int targetZ,
        WorldMapPackage map,
        int h,
        int offsetY,
        List<WorldMapParticlePacket> packets)
    {
        Expect(program);

        var particles = effects.Particles;
        var any = false;
        // The view without its translation places each particle relative to the target.
        var origin = view with { Tx = 0, Ty = 0, Tz = 0 };
        for (var i = 0; i < 256; i++)
        {
            // Each particle is a 76-byte record, so the 256 records span 19456 bytes.
            var at = i * 76;
            var shape = BinaryPrimitives.ReadInt16LittleEndian(particles.AsSpan(at + 6));
            if (shape == 0)
            {
                continue;
            }

            // This is set before any culling, so Draw returns true even when every live particle
            // is culled.
            any = true;
            // Each particle starts from a fresh base matrix, so one particle's rotation and scale
            // never carry into the next.
            var matrix = program.BaseMatrixValue();
            // Bit 0 of the flags byte turns the particle about Z by its +2 halfword.
            if ((particles[at + 71] & 0x01) != 0)
            {
                BattlingMath.RotMatrixZ(BinaryPrimitives.ReadInt16LittleEndian(particles.AsSpan(at + 2)), ref matrix);
            }

            // The +56 and +58 halfwords scale X and Y, while Z takes the fixed 4096.
            BattlingMath.ScaleMatrix(
                ref matrix,
                BinaryPrimitives.ReadUInt16LittleEndian(particles.AsSpan(at + 56)),
                BinaryPrimitives.ReadUInt16LittleEndian(particles.AsSpan(at + 58)),
                4096);

            // The +8 and +16 words are the horizontal place, taken relative to the
            // target and wrapped around the map.
            var wx = (BinaryPrimitives.ReadInt32LittleEndian(particles.AsSpan(at + 8)) >> 12) - targetX;
            // >> 12 drops the 12 fraction bits, so a word of 20480 gives 5. The +12 height is
            // shifted the same way but is not taken relative to the target.
            var wz = (BinaryPrimitives.ReadInt32LittleEndian(particles.AsSpan(at + 16)) >> 12) - targetZ;
            // The wrap has to run before the offset is rotated, or a particle across the map seam
            // would be placed a whole map away.
            WorldMapSeaObjects.WrapUnits(map, ref wx, ref wz);

            // Z goes in negated, and the rotated offset becomes the translation added to the
            // view's own.
            var world = BattlingMath.ApplyShort(
                origin,
                wx,
                BinaryPrimitives.ReadInt32LittleEndian(particles.AsSpan(at + 12)) >> 12,
                -wz,
                translate: false);

            var placed = new GteMatrix(
                matrix.M00,
                matrix.M01,
                matrix.M02,
                matrix.M10,
                matrix.M11,
                matrix.M12,
                matrix.M20,
                matrix.M21,
                matrix.M22,
                view.Tx + world.X,
                view.Ty + world.Y,
                view.Tz + world.Z);

            var v0 = Corner(program, 0, shape);
            var v1 = Corner(program, 1, shape);
            var v2 = Corner(program, 2, shape);
            var p0 = FieldProjection.Rtps(in placed, v0, h, OffsetX, offsetY);
            var p1 = FieldProjection.Rtps(in placed, v1, h, OffsetX, offsetY);
            var p2 = FieldProjection.Rtps(in placed, v2, h, OffsetX, offsetY);
            var flag = p0.Flag | p1.Flag | p2.Flag;
            // If any corner sets bit 31 of its flag, the particle is dropped without projecting
            // the fourth corner.
            if ((flag & 0x80000000u) != 0)
            {
                continue;
            }

            var p3 = FieldProjection.Rtps(in placed, Corner(program, 3, shape), h, OffsetX, offsetY);
            flag |= p3.Flag;
            if ((flag & 0x80000000u) != 0)
            {
                continue;
            }

            // Left out only when all four corners lie right of or below the screen.
            if (p0.X >= 320 &&
                p1.X >= 320 &&
                p2.X >= 320 &&
                p3.X >= 320)
            {
                continue;
            }

            // A quad with even one corner left of 320 or above 216 is kept.
            if (p0.Y >= 216 &&
                p1.Y >= 216 &&
                p2.Y >= 216 &&
                p3.Y >= 216)
            {
                continue;
            }

            // The last corner's depth is what sorts into the table.
            if (p3.Z >= 3072)
            {
                continue;
            }

            // Depth is p3.Z below 3072, so Slot is at most 191. Index keeps the record slot and
            // breaks ties in DrawOrder.
            packets.Add(new WorldMapParticlePacket(
                i,
                p3.Z,
                (short)p0.X,
                (short)p0.Y,
                (short)p1.X,
                (short)p1.Y,
                (short)p2.X,
                (short)p2.Y,
                (short)p3.X,
                (short)p3.Y,
                particles[at + 64],
                particles[at + 65],
                particles[at + 66],
                BinaryPrimitives.ReadUInt16LittleEndian(particles.AsSpan(at + 72)),
                UvBits(program, 0x8009AFF0 + (shape * 8)),
                UvBits(program, 0x8009AFF2 + (shape * 8)),
                UvBits(program, 0x8009AFF4 + (shape * 8)),
                UvBits(program, 0x8009AFF6 + (shape * 8))));
        }

        return any;
    }

    /// <summary>
    /// The order the packets are drawn in: the greatest depth slot first.
    /// </summary>
    public static void DrawOrder(List<WorldMapParticlePacket> packets)
    {
        // Greatest slot first; within a slot the higher index first.
        packets.Sort((a, b) => a.Slot == b.Slot ? b.Index.CompareTo(a.Index) : b.Slot.CompareTo(a.Slot));
    }

    /// <summary>
    /// An order-sensitive digest of the drawn packets.
    /// </summary>
    public static string Digest(IReadOnlyList<WorldMapParticlePacket> packets)
    {
        // Each of the 18 fields is widened to four bytes, making 72 bytes a packet. An empty list
        // still hashes, just over no bytes.
        var bytes = new byte[packets.Count * 18 * 4];
        var at = 0;
        void Put(int value)
        {
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(at), value);
            at += 4;
        }

        // The field order and the packet order both feed the hash, so changing either changes the
        // digest. Shorts go in sign-extended.
        foreach (var packet in packets)
        {
            Put(packet.Index);
            Put(packet.Depth);
            Put(packet.X0);
            Put(packet.Y0);
            Put(packet.X1);
            Put(packet.Y1);
            Put(packet.X2);
            Put(packet.Y2);
            Put(packet.X3);
            Put(packet.Y3);
            Put(packet.R);
            Put(packet.G);
            Put(packet.B);
            Put(packet.Page);
            Put(packet.Uv0);
            Put(packet.Uv1);
            Put(packet.Uv2);
            Put(packet.Uv3);
        }

        // Only the first 8 of SHA-1's 20 bytes are kept, which gives 16 lowercase hex characters.
        return Convert.ToHexString(SHA1.HashData(bytes)[..8]).ToLowerInvariant();
    }

    // A corner of the shape's quad, 32 bytes a shape and 8 a corner.
    private static (int X, int Y, int Z) Corner(WorldMapProgram program, int corner, short shape)
    {
        // For example, shape 2 corner 3 reads at 0x8009B040 + 64 + 24 = 0x8009B098. The last two
        // bytes of each corner are never read.
        var at = 0x8009B040 + (shape * 32) + (corner * 8);
        return ((int)program.Half(at), (int)program.Half(at + 2), (int)program.Half(at + 4));
    }

    private static ushort UvBits(WorldMapProgram program, long address) => (ushort)program.Half(address);
}
