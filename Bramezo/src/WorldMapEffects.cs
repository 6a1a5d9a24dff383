using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Bramezo.Battling;

namespace Bramezo;

/// <summary>
/// The world-map effect pools: an emitter table of 0x200 records of 0x54 bytes, eight per group, and a
/// particle pool of 0x100 records of 0x4c bytes. Emitter words: +0x04 repeat counters (high half the
/// repeats, low half the delay), +0x08 particle limit, +0x0a live particles, +0x0c lifetime word,
/// +0x10/+0x12 spawn interval and countdown, +0x14..0x1a place, +0x1c..0x20 direction,
/// +0x4f flags (0x80 on, 0x10 repeater).
/// </summary>
public sealed class WorldMapEffects
{
    public const int EmitterCount = 0x200, EmitterSize = 0x54, ParticleCount = 0x100, ParticleSize = 0x4c, GroupSize = 8;
    public const uint Init = 0x8008_8f64u, Start = 0x8008_9160U, Stop = 0x8008_94c8U, Release = 0x8008_9514U, Tick = 0x8008_9748U, Move = 0x8008_9580u;

    public readonly byte[] Emitters;       // 0x200 loaded records
    public readonly byte[] Particles = new byte[ParticleCount * ParticleSize];
    private readonly WorldMapProgram _program;
    private int _delay;       // the per-tick delay counter
    private int _repeats;     // the repeat count

    private WorldMapEffects(WorldMapProgram program, byte[] emitters) { _program = program; Emitters = emitters; }

    public static WorldMapEffects Load(WorldMapPackage package)
    {
        var section = package.Section("effects");
        // At least 0xa800 bytes are needed; anything past the 0x200 records is ignored.
        if (section.Length < EmitterCount * EmitterSize)
            throw new InvalidDataException($"World-map {package.Configuration} effect section is {section.Length:x} bytes, not 0x200 emitters of 0x54.");
        package.Program.ExpectEffects();
        return new WorldMapEffects(package.Program, section.Slice(0, EmitterCount * EmitterSize).ToArray());
    }

    private short ReadHalf(byte[] data, int at) => BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(at));
    private void WriteHalf(byte[] data, int at, int value) => BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(at), (short)value);
    private int ReadWord(byte[] data, int at) => BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at));
    private void WriteWord(byte[] data, int at, int value) => BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(at), value);

    /// <summary>Clears the counters and vectors of every emitter and zeroes the particle pool.
    /// </summary>
    public void Initialise()
    {
        for (int group = 0; group < EmitterCount; group++)
        {
            int e = group * EmitterSize; WriteWord(Emitters, e + 4, 0);
            // Flags, limits, intervals and the width at +0x1a are left unchanged.
            foreach (int off in new[] { 0x0a, 0x12, 0x18, 0x16, 0x14, 0x20, 0x1e, 0x1c })
                WriteHalf(Emitters, e + off, 0);
        }
        Array.Clear(Particles);
    }

    /// <summary>Start one trail on a config group's eight emitters.
    /// The place and direction are the optional vectors copied into every emitter (the direction negated);
    /// a missing one clears the emitter's vector.
    /// </summary>
    public void StartGroup(int group, (short X, short Y, short Z, short Width)? place, (short X, short Y, short Z)? direction)
    {
        // Only the group's first emitter decides whether all eight reset their counters. A group
        // that is already lit keeps its counters and only takes the new place and direction.
        bool wasMoving = (Emitters[group * GroupSize * EmitterSize + 0x4f] & 0x80) != 0;
        for (int emitter = 0; emitter < GroupSize; emitter++)
        {
            int e = (group * GroupSize + emitter) * EmitterSize;
            if (!wasMoving)
            {
                Emitters[e + 0x4f] |= 0x80; WriteHalf(Emitters, e + 0x0a, 0);
                WriteHalf(Emitters, e + 0x12, ReadHalf(Emitters, e + 0x10)); // the head reset
                // The word at +0 holds the starting repeat and delay counters.
                WriteWord(Emitters, e + 0x04, ReadWord(Emitters, e));
            }
            if (place is { } p) { WriteHalf(Emitters, e + 0x14, p.X); WriteHalf(Emitters, e + 0x16, p.Y); WriteHalf(Emitters, e + 0x18, p.Z); WriteHalf(Emitters, e + 0x1a, p.Width); }
            else { WriteWord(Emitters, e + 0x14, 0); WriteHalf(Emitters, e + 0x18, 0); }
            if (direction is { } d) { WriteHalf(Emitters, e + 0x1c, (short)-d.X); WriteHalf(Emitters, e + 0x1e, (short)-d.Y); WriteHalf(Emitters, e + 0x20, (short)-d.Z); }
            else { WriteWord(Emitters, e + 0x1c, 0); WriteHalf(Emitters, e + 0x20, 0); }
        }
    }

    /// <summary>The terrain trail: terrain type 3 under the walker lights the group at their position and
    /// heading, anything else turns it off.
    /// </summary>
    public void TerrainTrail(WorldMapPackage map, int group, int x, int y, int z, int heading)
    {
        map.Program.Expect("terrain trail 8008c1dc", (0x8008_c1fc, 0x0c02_4fc6u), (0x8008_c20c, 0x2403_0003u),
            (0x8008_c210, 0x1443_0015u), (0x8008_c250, 0x8e22_005cu), (0x8008_c258, 0x0c02_2458u), (0x8008_c268, 0x0c02_2532u));
        if ((short)map.TerrainType(x, z) == 3)
            StartGroup(group, ((short)(x >> 12), (short)(y >> 12), (short)(z >> 12), 0), (0, (short)heading, 0));
        else StopGroup(group);
    }

    public IEnumerable<int> GroupsOn()
    {
        for (int group = 0; group < EmitterCount / GroupSize; group++)
            if ((Emitters[group * GroupSize * EmitterSize + 0x4f] & 0x80) != 0) yield return group;
    }

    public void StopGroup(int group)
    {
        for (int emitter = 0; emitter < GroupSize; emitter++)
            Emitters[(group * GroupSize + emitter) * EmitterSize + 0x4f] &= 0x7f; // let the live particles run down (the routine only clears the flag)
    }

    /// <summary>End the lifetime of every live particle of a group's eight emitter indices.
    /// </summary>
    public void ReleaseGroup(int group)
    {
        for (int p = 0; p < ParticleCount; p++)
        {
            int pp = p * ParticleSize, owner = ReadHalf(Particles, pp);
            // A zero lifetime makes the next MoveParticles free the particle and lower its
            // emitter's live count. Owners group*8 to group*8+7 belong to the group.
            if (owner >= group * GroupSize && owner < group * GroupSize + GroupSize && ReadHalf(Particles, pp + 6) != 0) WriteHalf(Particles, pp + 4, 0);
        }
    }

    /// <summary>One tick: run the repeat counters of the emitters that are on, spawn a due particle into
    /// the first free slot, then move the whole pool.
    /// </summary>
    public void Frame(Func<int> random, BattlingArctangent arctangent)
    {
        for (int emitter = 0; emitter < EmitterCount; emitter++)
        {
            int e = emitter * EmitterSize, flags = Emitters[e + 0x4f];
            if ((flags & 0x80) == 0) continue;
            if ((flags & 0x10) != 0) // a repeater
            {
                int time = ReadWord(Emitters, e + 4);
                _repeats = time >> 16; _delay = (short)time;
                // Counters are split as repeats in the high half and delay in the low half; the
                // delay must reach zero before a repeat is used.
                if (_delay != 0) { _delay--; Store(e); continue; } // counted down
                // The flag is known to be set here, so the XOR turns the emitter off.
                if (_repeats == 0) { Emitters[e + 0x4f] = (byte)(flags ^ 0x80); Store(e); continue; } // exhausted: off
                _repeats--;
                // falls through to spawning for this tick (the repeat writes back the new counters)
            }
            int head = ReadHalf(Emitters, e + 0x12);
            if (head != 0) { WriteHalf(Emitters, e + 0x12, head - 1); Store(e); continue; }
            // The countdown reloads before the limit and slot checks, so an interval of 3 spawns
            // at most every 4th tick. A tick that finds no room still waits a full interval.
            WriteHalf(Emitters, e + 0x12, ReadHalf(Emitters, e + 0x10));
            int live = ReadHalf(Emitters, e + 8);
            if (ReadHalf(Emitters, e + 0x0e) == 0 || live <= 0 || ReadHalf(Emitters, e + 0x0a) >= live) { Store(e); continue; }
            int freeIndex = -1;
            for (int p = 0; p < ParticleCount; p++)
                if (ReadHalf(Particles, p * ParticleSize + 6) == 0) { freeIndex = p; break; }
            if (freeIndex >= 0) Spawn(emitter, flags, freeIndex * ParticleSize, random, arctangent);
            Store(e);
        }
        MoveParticles();
    }

    private void Store(int e) { WriteWord(Emitters, e + 4, (_repeats << 16) | _delay); }

    // One launch with the emitter's flags: a source point spread around the place and the rotated source
    // offset, a velocity toward a spread target point scaled by the emitter's speed, then the acceleration,
    // colour and remaining words.
    private void Spawn(int index, int flags, int p, Func<int> random, BattlingArctangent arctangent)
    {
        int e = index * EmitterSize;
        BattlingDirection Direction(bool flat)
        {
            // Each component is drawn in -0x800..0x7ff; a flat direction has no Y.
            int y = flat ? 0 : (random() & 0xfff) - 0x800; int x = (random() & 0xfff) - 0x800;
            int z = (random() & 0xfff) - 0x800;
            BattlingMath.Normalize(x, y, z, out var d); return d;
        }
        int Spread(bool fixedSpread, int offset)
        {
            int s = (ushort)ReadHalf(Emitters, e + offset);
            // A fixed spread uses the stored value itself instead of drawing below it.
            if (fixedSpread) return s;
            if (s == 0) throw new InvalidOperationException($"World-map emitter {index} divides a draw by a zero spread (80089748 traps).");
            return random() % s;
        }
        WriteHalf(Particles, p, index);
        // The low half is the lifetime; the high half lands on +6, the live flag, and Frame never
        // spawns while emitter +0x0e is zero, so a spawned particle is always live.
        WriteWord(Particles, p + 4, ReadWord(Emitters, e + 0x0c));
        BattlingMatrix matrix = default;
        BattlingMath.RotMatrixYXZ(ReadHalf(Emitters, e + 0x1c), ReadHalf(Emitters, e + 0x1e), ReadHalf(Emitters, e + 0x20), ref matrix);
        int sx = ReadHalf(Emitters, e + 0x14) << 12, sy = ReadHalf(Emitters, e + 0x16) << 12, sz = ReadHalf(Emitters, e + 0x18) << 12;
        var sourceOffset = BattlingMath.ApplyShort(matrix, ReadHalf(Emitters, e + 0x24), ReadHalf(Emitters, e + 0x26), ReadHalf(Emitters, e + 0x28));
        var sourceDirection = Direction((flags & 0x20) != 0);
        int sourceRange = Spread((flags & 4) != 0, 0x40);
        int sourceX = sourceDirection.X * sourceRange + (sourceOffset.X << 12) + sx;
        int sourceY = sourceDirection.Y * sourceRange + (sourceOffset.Y << 12) + sy;
        int sourceZ = sourceDirection.Z * sourceRange + (sourceOffset.Z << 12) + sz;
        WriteWord(Particles, p + 8, sourceX); WriteWord(Particles, p + 12, sourceY); WriteWord(Particles, p + 16, sourceZ);

        var targetOffset = BattlingMath.ApplyShort(matrix, ReadHalf(Emitters, e + 0x2c), ReadHalf(Emitters, e + 0x2e), ReadHalf(Emitters, e + 0x30));
        var targetDirection = Direction((flags & 0x40) != 0);
        int targetRange = Spread((flags & 8) != 0, 0x42);
        // The shift binds after the additions, so the whole target-minus-source difference drops
        // from 20.12 fixed point to whole units before normalising.
        int velocityX = targetDirection.X * targetRange + (targetOffset.X << 12) + sx - sourceX >> 12;
        int velocityY = targetDirection.Y * targetRange + (targetOffset.Y << 12) + sy - sourceY >> 12;
        int velocityZ = targetDirection.Z * targetRange + (targetOffset.Z << 12) + sz - sourceZ >> 12;
        BattlingMath.Normalize(velocityX, velocityY, velocityZ, out var unit);
        int speed = ReadWord(Emitters, e + 0x34);
        WriteWord(Particles, p + 0x18, unit.X * speed >> 12); WriteWord(Particles, p + 0x1c, unit.Y * speed >> 12); WriteWord(Particles, p + 0x20, unit.Z * speed >> 12);
        WriteHalf(Particles, p + 2, arctangent.Atan2(unit.Y, unit.X));
        WriteWord(Particles, p + 0x28, ReadHalf(Emitters, e + 0x38)); WriteWord(Particles, p + 0x2c, ReadHalf(Emitters, e + 0x3a)); WriteWord(Particles, p + 0x30, ReadHalf(Emitters, e + 0x3c));
        WriteWord(Particles, p + 0x40, ReadWord(Emitters, e + 0x4c)); WriteWord(Particles, p + 0x44, ReadWord(Emitters, e + 0x50));
        WriteWord(Particles, p + 0x38, ReadWord(Emitters, e + 0x44)); WriteWord(Particles, p + 0x3c, ReadWord(Emitters, e + 0x48));
        // The emitter's two low flag bits go to bits 5 and 6; for example flags & 3 = 2 gives
        // 0xdd.
        WriteHalf(Particles, p + 0x48, ((flags & 3) << 5) | 0x9d);
        WriteHalf(Emitters, e + 0x0a, ReadHalf(Emitters, e + 0x0a) + 1);
    }

    // For every live particle run down its lifetime, freeing it (and its emitter's count) at zero;
    // otherwise integrate position and velocity, step the colour channels and the halfwords at +0x38/+0x3a.
    private void MoveParticles()
    {
        for (int i = 0; i < ParticleCount; i++)
        {
            int p = i * ParticleSize;
            if (ReadHalf(Particles, p + 6) == 0) continue;
            // The lifetime is read as a signed halfword, so negative values also free the slot.
            if (ReadHalf(Particles, p + 4) <= 0)
            {
                int owner = ReadHalf(Particles, p) * EmitterSize;
                WriteHalf(Emitters, owner + 0x0a, ReadHalf(Emitters, owner + 0x0a) - 1);
                // Zeroing the word at +4 clears the live flag at +6 too, which frees the slot for
                // the next spawn search.
                WriteHalf(Particles, p, 0); WriteWord(Particles, p + 4, 0);
                continue;
            }
            WriteHalf(Particles, p + 4, ReadHalf(Particles, p + 4) - 1);
            for (int axis = 0; axis < 3; axis++) // position by velocity, then velocity by acceleration
            {
                int velocity = ReadWord(Particles, p + 0x18 + axis * 4);
                // The position moves by the old velocity before the acceleration is added.
                WriteWord(Particles, p + 8 + axis * 4, ReadWord(Particles, p + 8 + axis * 4) + velocity);
                WriteWord(Particles, p + 0x18 + axis * 4, velocity + ReadWord(Particles, p + 0x28 + axis * 4));
            }
            int rgb = ReadWord(Particles, p + 0x40), steps = ReadWord(Particles, p + 0x44);
            int modified = rgb & unchecked((int)0xff000000);
            for (int channel = 0; channel < 3; channel++)
                modified |= Math.Clamp((rgb >> (channel * 8) & 0xff) + (sbyte)(steps >> (channel * 8)), 0, 0xff) << (channel * 8);
            WriteWord(Particles, p + 0x40, modified);
            WriteHalf(Particles, p + 0x38, ReadHalf(Particles, p + 0x38) + ReadHalf(Particles, p + 0x3c));
            WriteHalf(Particles, p + 0x3a, ReadHalf(Particles, p + 0x3a) + ReadHalf(Particles, p + 0x3e));
        }
    }

    /// <summary>Live particles.
    /// </summary>
    public int Live { get { int n = 0; for (int i = 0; i < ParticleCount; i++) if (ReadHalf(Particles, i * ParticleSize + 6) != 0) n++; return n; } }

    /// <summary>(emitter table, particle pool) 16-hex prefixes, for the baseline comparison harness.
    /// </summary>
    public (string Emitters, string Particles) Digests()
    {
        static string Hash(byte[] data) => Convert.ToHexString(SHA1.HashData(data))[..16].ToLowerInvariant();
        // The digest works on a copy, so clearing fields leaves the live table unchanged.
        var emitters = (byte[])Emitters.Clone();
        for (int e = 0; e < EmitterCount; e++)
        {
            // Only repeaters' counters enter the digest.
            if ((emitters[e * EmitterSize + 0x4f] & 0x10) == 0) Array.Clear(emitters, e * EmitterSize + 4, 4);
            Array.Clear(emitters, e * EmitterSize + 0x1a, 2); // the place widths are left out
        }
        return (Hash(emitters), Hash(Particles));
    }
}
