/*
 * Runs up to 64 live particle groups for field actors. Start copies an actor's eight template
 * banks into a free slot and builds each particle's quad from a shape table read out of the
 * overlay image. Frame, called once per frame, counts down bank delays, births idle particles
 * through Born, and advances them through Update. Draw then projects each visible particle into
 * the Drawn list, and any group with nothing left pending is freed. Stop ends emission early, and
 * Free and Clear release slots. The file also holds the bank record with its reset defaults, the
 * template set with its spill banks, and a three-slot party sprite bank cache that reloads banks
 * in place.
 */
using System.Numerics;
using Bramezo.Battling;
using Bramezo.Disc;

namespace Bramezo.Field;

/// <summary>Native live particle groups: the 64-group table at 800ab5c8, the 7,728-byte groups of 801cd9fc/801cde78, and the particle packets/OT at 801f1800.</summary>
public sealed class FieldParticleGroups
{
    public const int Groups = 64;
    public const int ParticleSize = 192;
    /// <summary>
    /// A null entry marks a free slot. Owner holds the actor for the same index and is -1 when the
    /// slot is free, which the constructor, Free and Clear keep in step.
    /// </summary>
    public readonly FieldParticleGroup?[] Group = new FieldParticleGroup?[Groups];
    public readonly short[] Owner = new short[Groups];
    /// <summary>1ff1c800: the actor a group referred to most recently (801cd9fc offset 0x1b18).</summary>
    public int LastActor;
    /// <summary>
    /// Rebuilt on every Frame. Draw appends one entry per particle whose ordering-table index
    /// passes its range test.
    /// </summary>
    public readonly List<FieldParticleDraw> Drawn = new();

    private readonly byte[] _overlay;
    public FieldParticleGroups(byte[] overlay) { _overlay = overlay; Array.Fill(Owner, (short)-1); }
    private const int OverlayBase = unchecked((int)0x8006FAF0);
    /// <summary>
    /// Turns an absolute address into an offset in the overlay image by subtracting OverlayBase,
    /// then reads a signed 16-bit value there.
    /// </summary>
    private short OverlayHalf(int address) => BramezoBinary.S16(_overlay, address - OverlayBase);

    private const int ShapeTable = unchecked((int)0x800AF27C), ViewOctants = unchecked((int)0x800AF474);
    public const ushort ParticleClut = 0x3dd0;
    /// <summary>
    /// Bits 5-6 carry rate &amp; 3 and the low five bits are always set. For example, rate 2 gives
    /// (2&lt;&lt;5)|31 = 95.
    /// </summary>
    private static ushort Page(int rate) => (ushort)(((rate & 3) << 5) | 15 | 16);

    /// <summary>
    /// Takes the first null slot in index order and returns its index, or -1 when all 64 slots are
    /// taken.
    /// </summary>
    public int Start(int actor, FieldParticles templates)
    {
        var slot = Array.IndexOf(Group, null);
        if (slot < 0) return -1; // 1f1cbe60 only reports 'Particle: group set over' and advances the actor stream.
        LastActor = actor;
        var state = new FieldParticleGroup();
        Owner[slot] = (short)actor;
        for (var bank = 0; bank < 8; bank++)
        {
            // Each group gets its own bank copies, so Frame's countdowns and the scale written at
            // birth never touch the templates. A bank with count 0 gets an empty particle array,
            // and Frame skips it.
            var copy = state.Banks[bank] = templates.Bank[bank].Copy();
            if (copy.Count == 0)
            {
                state.Particles[bank] = Array.Empty<FieldParticle>();
                continue;
            }
            if (copy.Count < 0) throw new InvalidOperationException($"Particle bank {bank} of actor {actor} has count {copy.Count}: 800a99a8 allocates a negative size (80031bdc).");
            var particles = state.Particles[bank] = new FieldParticle[copy.Count];
            // The rate is ((Flags>>8)+1)&3, so a blend field of 0,1,2,3 gives 1,2,3,0. For
            // example, Flags 0x0300 gives (3+1)&3 = 0.
            for (var i = 0; i < particles.Length; i++) particles[i] = Build(copy.Shape, ((copy.Flags >> 8) + 1) & 3);
        }
        // The slot is published only after every bank is built. If a negative count throws,
        // Group[slot] stays null and the slot still counts as free.
        Group[slot] = state;
        return slot;
    }

    /// <summary>
    /// A shape entry is 24 bytes: x, y, width and height halves, then eight texel halves. Corners
    /// are stored times 16 in the order top-left, top-right, bottom-left, bottom-right. For
    /// example, x=8 and width=16 give left=(16-8)*16=128 and right=(8+16)*16=384.
    /// </summary>
    private FieldParticle Build(int shape, int rate)
    {
        // Clamps the signed 16-bit value to 0..255.
        static byte Texel(int value) => unchecked((short)value) < 0 ? (byte)0 : unchecked((short)value) < 256 ? (byte)value : (byte)255;
        var entry = ShapeTable + shape * 24;
        var x = (ushort)OverlayHalf(entry); var y = (ushort)OverlayHalf(entry + 2);
        var width = (ushort)OverlayHalf(entry + 4); var height = (ushort)OverlayHalf(entry + 6);
        var particle = new FieldParticle();
        var left = (short)((width << 4) - (x << 4));
        var top = (short)((height << 4) - (y << 4));
        var right = (short)((x << 4) + (width << 4));
        var bottom = (short)((y << 4) + (height << 4));
        particle.Corners[0] = left; particle.Corners[1] = top;
        particle.Corners[2] = right; particle.Corners[3] = top;
        particle.Corners[4] = left; particle.Corners[5] = bottom;
        particle.Corners[6] = right; particle.Corners[7] = bottom;
        // These are u,v pairs per corner. Every v gets 64 added (63 on the bottom row), and u on
        // the right-hand corners is pulled in by one. For example, a right u of 31 becomes 30.
        int[] offsets = { 0, 64, -1, 64, 0, 63, -1, 63 };
        for (var corner = 0; corner < 8; corner++) particle.Texels[corner] = Texel((ushort)OverlayHalf(entry + 8 + corner * 2) + offsets[corner]);
        particle.Clut = ParticleClut;
        particle.Page = Page(rate);
        // Both double-buffer packets start at the neutral colour 128 on every channel.
        for (var buffer = 0; buffer < 2; buffer++) particle.Packets[buffer].R = particle.Packets[buffer].G = particle.Packets[buffer].B = 128;
        return particle;
    }

    /// <summary>
    /// Acts on every group owned by the actor. Bank 0's delay and emission are always zeroed, and
    /// every non-empty bank's emission is zeroed, so idle slots are never born again.
    /// </summary>
    public void Stop(int actor, int mode)
    {
        for (var group = 0; group < Groups; group++)
        {
            if (Owner[group] != actor || Group[group] is not { } state) continue;
            state.Banks[0].EmissionTicks = 0; state.Banks[0].Delay = 0;
            for (var bank = 0; bank < 8; bank++)
            {
                var source = state.Banks[bank];
                if (source.Count == 0) continue;
                source.EmissionTicks = 0;
                if (mode == 0) continue;
                // With a non-zero mode, Life=1 makes Update skip drawing and drop each live
                // particle to Live 0 on its next frame.
                foreach (var particle in state.Particles[bank]) particle.Life = 1;
            }
        }
    }

    /// <summary>801ce6e8 zeroes the selected group's 2,592-byte particle section before clearing its record at 801ce7c0;
    /// 801ce7f8/801ce818 zero the entire group, and 1ff1c994 scans the valid owner column for the target actor.</summary>
    public void Free(int group) { Group[group] = null; Owner[group] = -1; }
    /// <summary>
    /// Also empties Drawn, unlike Free.
    /// </summary>
    public void Clear() { Array.Clear(Group); Array.Fill(Owner, (short)-1); Drawn.Clear(); }
    public bool Any => Group.Any(group => group != null);
    /// <summary>
    /// The order inside a bank matters. A pending Delay counts down and keeps the group alive
    /// without touching particles. Idle slots are born only while EmissionTicks is non-zero. The
    /// emission countdown happens after the particle pass.
    /// </summary>
    public void Frame(IFieldParticleSource source, in FieldParticleView view)
    {
        Drawn.Clear();
        for (var group = 0; group < Groups; group++)
        {
            var state = Group[group]; if (state == null) continue;
            var alive = false;
            for (var bank = 0; bank < 8; bank++)
            {
                var b = state.Banks[bank]; if (b.Count == 0) continue;
                // This is passed to Born as the spacing, which adds StartDelay for each birth in
                // this bank this frame. With StartDelay 1, three births get Birth 1, 2 and 3.
                var starts = 0;
                if (b.Delay != 0) { alive = true; b.Delay--; continue; } // 801ce8dc precedes every particle: objects remain, no RNG occurs.
                var particles = state.Particles[bank];
                for (var i = 0; i < b.Count; i++)
                {
                    var p = particles[i];
                    if (p.Live == 0)
                    {
                        if (b.EmissionTicks == 0) continue; // 801ce8dc skips the start test and leaves the slot permanently inactive.
                        // A particle born here is updated in the same frame. With Birth 1, Update
                        // counts it down to 0 and places it right away.
                        Born(source, b, p, ref starts, in view);
                    }
                    Update(source, b, p, in view, group, bank, i);
                    alive = true;
                }
                if (b.EmissionTicks != 0)
                {
                    // An EmissionTicks of 0x7fff is never counted down, so such a bank keeps
                    // emitting until Stop zeroes it.
                    if ((ushort)b.EmissionTicks != 0x7fff) b.EmissionTicks--;
                    alive = true;
                }
            }
            // The group is freed only when no bank had a pending delay, a live particle or
            // emission left.
            if (!alive) Free(group);
        }
    }

    /// <summary>
    /// Scales Random by n over 2^15. For example, Random 16384 with n 4095 gives
    /// (67092480+1)&gt;&gt;15 = 2047.
    /// </summary>
    private static int Scaled(IFieldParticleSource source, int n) => ((source.Random() * n) + 1) >> 15;

    /// <summary>
    /// Flags bit 0 picks a random angle, bit 7 fixes the start radius at StartRange instead of a
    /// random one, and bit 6 keeps the start spread off Z. The end point shares the same random
    /// circle angle with its own random radius. The velocity is stored as end minus start, and
    /// Update later normalises it.
    /// </summary>
    private void Born(IFieldParticleSource source, FieldParticleBank b, FieldParticle p, ref int spacing, in FieldParticleView view)
    {
        p.RetiringUnwrittenFrame = false;
        p.Live = 1; p.Birth = (ushort)(b.StartDelay + spacing); spacing = spacing + (ushort)b.StartDelay; p.Life = (ushort)b.EndDelay;
        p.Angle = (b.Flags & 1) != 0 ? (short)(source.Random() & 4095) : b.Angle;
        var start = (b.Flags & 128) == 0 ? Scaled(source, (ushort)b.StartRange) : (ushort)b.StartRange;
        var angle = Scaled(source, 4095);
        var sx = (BattlingMath.Cos(angle) * start) >> 12;
        var sz = (b.Flags & 64) == 0 ? (BattlingMath.Sin(angle) * start) >> 12 : 0;
        // The sum of view heading and actor facing, masked to 0..4095, is divided by 512 to get an
        // index 0..7 into a byte table in the overlay. The byte read there picks the Views pair.
        // For example, 1000+200 gives index 2.
        var octant = _overlay[ViewOctants + ((((short)view.ViewHeading + (short)source.EntityFacing(b.Actor)) & 4095) / 512) - OverlayBase];
        sx += b.StartX + b.Views[octant * 2]; sz += b.StartZ + b.Views[octant * 2 + 1];
        var sy = b.StartY;
        p.X = sx; p.Z = sz; p.Y = sy;
        var end = Scaled(source, (ushort)b.EndRange);
        var ex = b.EndX + ((BattlingMath.Cos(angle) * end) >> 12);
        var ez = b.EndZ + ((BattlingMath.Sin(angle) * end) >> 12);
        p.Vx = ex - sx; p.Vy = b.EndY - sy; p.Vz = ez - sz;
        p.Gx = b.GravityX; p.Gy = b.GravityY; p.Gz = b.GravityZ;
        p.Width = b.Width; p.Height = b.Height; p.Depth = b.Depth;
        p.WidthDelta = b.WidthDelta; p.HeightDelta = b.HeightDelta; p.DepthDelta = b.DepthDelta;
        p.R = b.Red; p.G = b.Green; p.B = b.Blue; p.RedDelta = b.RedDelta; p.GreenDelta = b.GreenDelta; p.BlueDelta = b.BlueDelta;
    }

    /// <summary>
    /// While Birth is non-zero it only counts down. On the frame it reaches 0 the particle is
    /// placed and its velocity is set, with no movement or drawing. Flags bits 4-5 pick the frame:
    /// 0 or 3 use the actor's position and facing, with 3 also taking the actor's scale; 1 uses a
    /// rig bone matrix; 2 uses the actor's whole matrix. Positions are stored shifted left by 12.
    /// </summary>
    private void Update(IFieldParticleSource source, FieldParticleBank b, FieldParticle p, in FieldParticleView view, int group, int bank, int index)
    {
        if (p.Birth != 0)
        {
            if (--p.Birth != 0) return;
            var space = (b.Flags >> 4) & 3;
            var player = false;
            GteMatrix matrix;
            int x, y, z;
            if (space is 0 or 3)
            {
                player = true;
                matrix = RotMatrixZyx(0, (short)source.EntityFacing(b.Actor), 0);
                var position = source.EntityPosition(b.Actor);
                // Only the high 16 bits of each entity coordinate are kept.
                x = (short)(position.X >> 16); y = (short)(position.Y >> 16); z = (short)(position.Z >> 16);
                if (space == 3) b.Word50 = (short)source.EntityScale(b.Actor);
                else b.Word50 = 4096;
            }
            else
            {
                if (space == 1)
                {
                    if (source.RigRecordFrameIfWritten(b.Rig, b.Bone) is not { } written)
                    {
                        // An unwritten bone frame is accepted only on a particle's final frame
                        // with emission over. It is then marked retiring and never moved or drawn.
                        if (p.Life != 1 || b.EmissionTicks != 0) throw new InvalidOperationException($"800a9f18: group {group} owner {Owner[group]} bank {bank} particle {index} rig {b.Rig} bone {b.Bone} birth 1 life {p.Life} emission {b.EmissionTicks}: 801e72cc left an observable stack rotation unwritten.");
                        b.Word50 = 4096;
                        p.RetiringUnwrittenFrame = true;
                        return;
                    }
                    matrix = written;
                }
                else matrix = source.WholeMatrix(b.Actor);
                (x, y, z) = PsxGte.RotTrans(in matrix, b.StartX, b.StartY, b.StartZ);
                b.Word50 = 4096;
            }
            // With the translation cleared, the velocity and local offset below are rotated but
            // not moved.
            var transform = matrix; transform.TX = 0; transform.TY = 0; transform.TZ = 0;
            var velocity = PsxGte.RotTransShort(in transform, p.Vx, p.Vy, p.Vz);
            Battling.BattlingMath.Normalize(velocity.Item1, velocity.Item2, velocity.Item3, out var unit);
            // The normalised components are in 4096 units. For example, unit.X 4096 with the reset
            // Speed 0x8000 and SpeedScale 1 gives 32768 per frame, which is 8 whole units.
            p.Vx = ((unit.X * b.Speed) >> 12) * b.SpeedScale;
            p.Vy = ((unit.Y * b.Speed) >> 12) * b.SpeedScale;
            p.Vz = ((unit.Z * b.Speed) >> 12) * b.SpeedScale;
            // For actor-anchored particles the offset is scaled by Word50/4096 first, so 4096
            // leaves it unchanged.
            if (player) { p.X = (p.X * b.Word50) >> 12; p.Y = (p.Y * b.Word50) >> 12; p.Z = (p.Z * b.Word50) >> 12; }
            var localized = PsxGte.RotTrans(in transform, p.X, p.Y, p.Z);
            var lx = localized.Item1; var ly = localized.Item2; var lz = localized.Item3;
            if (player)
            {
                // Only the height offset goes through the camera rotation, built from pitch-1024
                // and the negated heading. Its X and Z parts are added to the offset, while Y is
                // replaced.
                var camera = RotMatrixZyx(unchecked((short)(view.Pitch - 1024)), unchecked((short)-view.ViewHeading), 0);
                var world = RotLong(in camera, 0, ly, 0);
                lx += world.X; ly = world.Y; lz += world.Z;
                if (b.Word50 == 0) throw new InvalidOperationException($"800a9f18: particle scale (group +0x50, actor {b.Actor} +0xf4) is 0; the division by it (800aa480) has no result.");
                // The result is a position shifted by 12 and divided by Word50/4096. For example,
                // 4096 gives invert 4096 (a plain <<12), and 8192 gives 2048, which halves it.
                // Draw re-applies the scale through the scaled view matrix for space 3.
                var invert = 0x01000000 / b.Word50;
                p.X = (x + lx) * invert; p.Y = (y + ly) * invert; p.Z = (z + lz) * invert;
            }
            else { p.X = (x + lx) << 12; p.Y = (y + ly) << 12; p.Z = (z + lz) << 12; }
            return;
        }
        if (p.RetiringUnwrittenFrame)
        {
            if (p.Life != 1 || b.EmissionTicks != 0) throw new InvalidOperationException("800a9f18: an unwritten retiring particle cannot become observable.");
        }
        else
        {
            // Gravity is added to the velocity before the velocity is added to the position, so it
            // shows in the same frame.
            p.Vx += p.Gx; p.Vy += p.Gy; p.Vz += p.Gz;
        }
        p.Width += p.WidthDelta; p.Height += p.HeightDelta; p.Depth += p.DepthDelta;
        if (!p.RetiringUnwrittenFrame) { p.X += p.Vx; p.Y += p.Vy; p.Z += p.Vz; }
        // Deltas are bytes read as signed. With the reset Red 128 and RedDelta 252 (-4), red goes
        // 124, 120 and so on, clamped at 0.
        p.R = Step(p.R, unchecked((sbyte)p.RedDelta));
        p.G = Step(p.G, unchecked((sbyte)p.GreenDelta));
        p.B = Step(p.B, unchecked((sbyte)p.BlueDelta));
        // The Life 1 frame is never drawn. For example, EndDelay 28 gives 27 drawn frames before
        // Live drops to 0 and the slot can be born again.
        if (p.Life != 1) Draw(p, b, in view, group, bank, index);
        if (--p.Life == 0) p.Live = 0;
    }

    private static byte Step(byte value, int change) => (byte)Math.Clamp(value + change, 0, 255);

    /// <summary>
    /// Builds a rotation about Z by Angle, translated by the integer position, and composes it with
    /// the view matrix, pre-scaled for space 3. It keeps the composed translation, scales the axes
    /// by Width, Height and Depth, and scales again for space 3. Then it projects the four corners.
    /// </summary>
    private void Draw(FieldParticle p, FieldParticleBank b, in FieldParticleView view, int group, int bank, int index)
    {
        var space = (b.Flags >> 4) & 3; var type = (b.Flags >> 1) & 3; var scale = b.Word50;
        var particle = RotMatrixZyx(0, 0, p.Angle);
        particle.TX = p.X >> 12; particle.TY = p.Y >> 12; particle.TZ = p.Z >> 12;
        var viewMatrix = space != 3 ? view.View : PsxGte.ScaleMatrix(view.View, scale, scale, scale);
        var draw = PsxGte.CompMatrix(viewMatrix, particle);
        particle.TX = draw.TX; particle.TY = draw.TY; particle.TZ = draw.TZ;
        draw = PsxGte.ScaleMatrix(particle, p.Width, p.Height, p.Depth);
        if (space == 3) draw = PsxGte.ScaleMatrix(draw, scale, scale, scale);
        ref var packet = ref p.Packets[view.Buffer & 1];
        packet.R = p.R; packet.G = p.G; packet.B = p.B;
        var flag = 0;
        for (var c = 0; c < 4; c++)
        {
            var projected = FieldProjection.Rtps(draw, ((int)p.Corners[c * 2], (int)p.Corners[c * 2 + 1], 0), view.H, view.OffsetX, view.OffsetY);
            var x = unchecked((short)projected.X); var y = unchecked((short)projected.Y);
            flag += projected.Z;
            switch (c) { case 0: packet.X0 = x; packet.Y0 = y; break; case 1: packet.X1 = x; packet.Y1 = y; break; case 2: packet.X2 = x; packet.Y2 = y; break; default: packet.X3 = x; packet.Y3 = y; break; }
        }
        // The four projected depths are summed, and *256>>12 divides the sum by 16. For example,
        // four depths of 1000 give 4000*256>>12 = 250, before OtShift and the type offset (-16 for
        // types 0 and 1, +16 for type 3).
        var z = Math.Clamp((256 * flag) >> 12, 0, 65535) >> view.OtShift;
        var ot = type switch { 0 or 1 => z - 16, 2 => z, _ => z + 16 };
        // The unsigned test keeps only indices 1..4095. An ot of 0 wraps to a huge value and is
        // rejected.
        if ((uint)(ot - 1) >= 4095) return;
        // The entry takes the packet chosen by the low bit of view.Buffer, so the two buffers
        // alternate between the particle's two packets.
        Drawn.Add(new FieldParticleDraw(group, bank, index, ot, packet, p, ((b.Flags >> 8) + 1) & 3, b.Shape));
    }

    /// <summary>801ce94c's three-axis GTE composition.</summary>
    public static GteMatrix RotMatrixZyx(short ax, short ay, short az)
    {
        var matrix = default(BattlingMatrix);
        BattlingMath.RotMatrixZyx(ax, ay, az, ref matrix);
        // The result has zero translation.
        return new GteMatrix(matrix.M00,matrix.M01,matrix.M02,matrix.M10,matrix.M11,matrix.M12,matrix.M20,matrix.M21,matrix.M22,0,0,0);
    }

    /// <summary>
    /// Copies the 3x3 rotation from the GteMatrix's 1-based cells into a BattlingMatrix and applies
    /// it to the vector. The translation is ignored.
    /// </summary>
    private static (int X, int Y, int Z) RotLong(in GteMatrix m, int x, int y, int z)
    {
        var n = new BattlingMatrix { M00 = m.M11, M01 = m.M12, M02 = m.M13, M10 = m.M21, M11 = m.M22, M12 = m.M23, M20 = m.M31, M21 = m.M32, M22 = m.M33 };
        BattlingMath.Apply(n, new BattlingVector(x, y, z), out var result);
        return (result.X, result.Y, result.Z);
    }
}

/// <summary>The 512-byte raw group banks copied to 801cfd90 for each newly activated group.</summary>
public sealed class FieldParticleBank
{
    /// <summary>
    /// Delay holds off the whole bank, EmissionTicks counts the frames in which idle slots may be
    /// born, and Count is the number of particle slots.
    /// </summary>
    public short Word00, Delay, EmissionTicks, Count;
    public int Speed;
    public short Rig, Bone;
    public short StartX, StartY, StartZ, EndX, EndY, EndZ, GravityX, GravityY, GravityZ, SpeedScale, StartRange, EndRange, Angle;
    /// <summary>
    /// Bit 0 gives a random angle, bits 1-2 the ordering type, bits 4-5 the space, bit 6 a flat
    /// start spread, bit 7 a fixed start radius, and bits 8-9 the blend rate.
    /// </summary>
    public ushort Flags;
    /// <summary>
    /// Word50 is the scale in 4096 units that Update writes when a particle is placed.
    /// </summary>
    public short Word50, Actor, Shape, StartDelay, EndDelay, Width, Height, Depth;
    public short WidthDelta, HeightDelta, DepthDelta;
    public byte Red, Green, Blue, RedDelta, GreenDelta, BlueDelta;
    /// <summary>
    /// Eight X/Z offset pairs, one of which Born picks through the overlay octant table.
    /// </summary>
    public readonly short[] Views = new short[16];

    public int Space => (Flags >> 4) & 3; public int Blend => (Flags >> 8) & 3; public int Order => (Flags >> 1) & 7;
    /// <summary>
    /// Views is copied into the new record's own array, so copies never share it.
    /// </summary>
    public FieldParticleBank Copy()
    {
        var result = new FieldParticleBank
        {
            Word00 = Word00, Delay = Delay, EmissionTicks = EmissionTicks, Count = Count, Speed = Speed,
            StartX = StartX, StartY = StartY, StartZ = StartZ, EndX = EndX, EndY = EndY, EndZ = EndZ,
            GravityX = GravityX, GravityY = GravityY, GravityZ = GravityZ, SpeedScale = SpeedScale,
            StartRange = StartRange, EndRange = EndRange, Flags = Flags,
            Word50 = Word50, Actor = Actor, Shape = Shape, StartDelay = StartDelay, EndDelay = EndDelay,
            Width = Width, Height = Height, Depth = Depth,
            WidthDelta = WidthDelta, HeightDelta = HeightDelta, DepthDelta = DepthDelta,
            Red = Red, Green = Green, Blue = Blue, RedDelta = RedDelta, GreenDelta = GreenDelta, BlueDelta = BlueDelta, Rig = Rig, Bone = Bone, Angle = Angle
        };
        Views.CopyTo(result.Views, 0);
        return result;
    }

    /// 801cf55c for every actor message.
    public void Reset(int actor)
    {
        // Count 0 leaves the bank inert, so Start gives it no particles until a count is set.
        Actor = (short)actor; Word00 = 0; Delay = 0; EmissionTicks = 128; Count = 0;
        StartX = StartY = StartZ = 0; EndX = 0; EndY = -1000; EndZ = 0; Speed = 0x8000; Word50 = 0x800;
        SpeedScale = 1; GravityX = GravityY = GravityZ = 0; EndRange = 256; EndDelay = 28; StartRange = 0;
        Flags = 0; Angle = 0; StartDelay = 1; Shape = 0;
        Width = Height = Depth = 456; WidthDelta = HeightDelta = DepthDelta = 32;
        Red = 128; Green = 32; Blue = 0; RedDelta = 252; GreenDelta = 255; BlueDelta = 0;
        Array.Clear(Views);
    }
}

/// <summary>
/// Start copies the eight Bank entries into each group. Current can also select the fifteen Spill
/// records.
/// </summary>
public sealed class FieldParticles
{
    public const int Banks = 8;
    public int ResetActor, Mode, Rig, Bone, Selected, BankActor;
    public int Word44;
    public readonly FieldParticleBank[] Bank = new FieldParticleBank[Banks];
    public const int SpillBanks = 15;
    public readonly FieldParticleBank[] Spill = new FieldParticleBank[SpillBanks];
    public FieldParticles()
    {
        for (var i = 0; i < Banks; i++) Bank[i] = new FieldParticleBank();
        for (var i = 0; i < SpillBanks; i++) Spill[i] = new FieldParticleBank();
    }

    /// <summary>
    /// Selected 0-7 picks a bank, 8-22 picks Spill[Selected-8], and anything else throws.
    /// </summary>
    public FieldParticleBank Current => Selected >= 0 && Selected < Banks ? Bank[Selected] : Selected >= Banks && Selected < Banks + SpillBanks ? Spill[Selected - Banks]
        : throw new InvalidOperationException($"Particle bank {Selected} (800b2384) addresses {unchecked(0x800b02ccu + 120u * (uint)Selected):x8}, past the words modelled after the eight banks at 800b02cc.");
    /// <summary>
    /// Selected 8 is Spill[0], whose fields LoadOverlap and StoreOverlap share with movie and
    /// portrait state.
    /// </summary>
    public bool OverlapSelected => Selected == 8;

    public void LoadOverlap(FieldMovie movie, FieldPortraits portraits)
    {
        var particle = Spill[0];
        // Frame is split into low and high halves. For example, 0x00012345 gives EndX 0x2345 and
        // EndY 1.
        particle.EndX = unchecked((short)movie.Frame);
        particle.EndY = unchecked((short)(movie.Frame >> 16));
        particle.EndZ = portraits.Ids[0];
        particle.GravityX = portraits.Seconds[0];
        particle.GravityY = portraits.Ids[1];
        particle.GravityZ = portraits.States[1];
        particle.SpeedScale = portraits.Ids[2];
        particle.StartRange = portraits.States[2];
        particle.EndRange = portraits.Seconds[2];
    }

    public void StoreOverlap(FieldMovie movie, FieldPortraits portraits)
    {
        var particle = Spill[0];
        // The ushort cast stops a negative low half from sign-extending over the high half, so
        // 0x2345 | (1<<16) rebuilds 0x00012345.
        movie.Frame = (ushort)particle.EndX | (particle.EndY << 16);
        portraits.Ids[0] = particle.EndZ;
        portraits.Seconds[0] = particle.GravityX;
        portraits.Ids[1] = particle.GravityY;
        portraits.States[1] = particle.GravityZ;
        portraits.Ids[2] = particle.SpeedScale;
        portraits.States[2] = particle.StartRange;
        portraits.Seconds[2] = particle.EndRange;
    }

    public void Reset(int actor)
    {
        Word44 = 0;
        foreach (var bank in Bank) bank.Reset(actor);
    }
    /// <summary>
    /// Modes 1-3 become 0x10, 0x20 and 0x30, the values of Flags bits 4-5, and anything else is
    /// left as it is.
    /// </summary>
    public void MapMode() => Mode = Mode switch
    {
        0 => 0,
        1 => 0x010,
        2 => 0x020,
        3 => 0x030,
        _ => Mode
    };
}

/// <summary>
/// Drawings holds the drawing id for each of three slots, with 255 meaning empty. A slot's
/// SpriteBank, once made, is reused through Reload.
/// </summary>
public sealed class FieldPartySpriteBanks
{
    public int Mode { get; private set; }
    public bool TryGet(int slot, out (int, SpriteBank) loaded) => _banks.TryGetValue(slot, out loaded);
    /// <summary>
    /// The first load in a slot creates a bank. Later loads reload that bank in place and pass it,
    /// with its previous data, to replaced.
    /// </summary>
    public SpriteBank Load(int slot, int drawing, byte[] data, Action<SpriteBank, byte[]> replaced)
    {
        if ((uint)slot >= 3) throw new ArgumentOutOfRangeException(nameof(slot));
        Drawings[slot] = drawing;
        if (!_banks.TryGetValue(slot, out var current))
        {
            var bank = new SpriteBank(data);
            _banks[slot] = (drawing, bank);
            return bank;
        }
        var previous = current.Bank.Data;
        current.Bank.Reload(data);
        _banks[slot] = (drawing, current.Bank);
        replaced(current.Bank, previous);
        return current.Bank;
    }
    /// <summary>
    /// Requires mode 1 or 2 and exactly three drawings. It does nothing when the mode is unchanged
    /// unless forced. A drawing of 255 marks the slot empty but leaves any loaded bank in _banks.
    /// </summary>
    public void Prepare(int mode, ReadOnlySpan<int> drawings, Func<int, byte[]> read, Action<SpriteBank, byte[]> replaced, bool force = false)
    {
        if (mode is not (1 or 2) || drawings.Length != 3) throw new ArgumentException("Native field graphics preparation needs mode 1/2 and three slots.");
        if (Mode == mode && !force) return;
        for (var s = 0; s < 3; s++)
        {
            var drawing = drawings[s];
            Drawings[s] = drawing;
            if (drawing != 255) Load(s, drawing, read(drawing), replaced);
        }
        Mode = mode;
    }
    /// <summary>
    /// Reloads each slot that has both a drawing and a bank, and returns true if at least one did.
    /// </summary>
    public bool Restore(Func<int, byte[]> read, Action<SpriteBank, byte[]> replaced)
    {
        var restored = false;
        for (var s = 0; s < 3; s++)
        {
            var drawing = Drawings[s];
            if (drawing == 255 || !_banks.ContainsKey(s)) continue;
            Load(s, drawing, read(drawing), replaced);
            restored = true;
        }
        return restored;
    }
    /// EV_DEL_PTYSPR's 801d3ba4 shifts name/pending/resident equally, then clears slot 2.
    public void RemoveSlot(int slot, Action<SpriteBank, byte[]> replaced)
    {
        // Shifts the slots above the removed one down by one. For example, removing slot 0 moves 1
        // to 0 and 2 to 1. The moved data is cloned because Load hands the target's old data to
        // replaced. A following slot without a bank shifts only its drawing id.
        for (var current = slot; current < 2; current++)
        {
            var drawing = Drawings[current + 1];
            if (drawing != 255 && _banks.TryGetValue(current + 1, out var moved)) Load(current, drawing, (byte[])moved.Bank.Data.Clone(), replaced);
            else Drawings[current] = drawing;
        }
        Drawings[2] = 255;
    }
    public void InvalidateMode() => Mode = 0;
    /// <summary>
    /// Drops every bank, empties all slots and clears the mode, so the next Prepare always loads.
    /// </summary>
    public void Retire() { _banks.Clear(); Array.Fill(Drawings, 255); Mode = 0; }
    private readonly Dictionary<int, (int Drawing, SpriteBank Bank)> _banks = new();
    public readonly int[] Drawings = { 255, 255, 255 };
}
