using System;
using Bramezo.Battling;
using Bramezo.Disc;

namespace Bramezo.Field;

/// <summary>
/// Walk-surface queries of FUN_8007059c (LOCATE), FUN_80070420 (WLKCHK),
/// FUN_80070308 (MVSTEP), FUN_800700cc and FUN_8007042c, over the <c>WLK0</c> data of a
/// walkmesh it does not own.
/// </summary>
public sealed class FieldWalkSurface
{
    /// <summary>
    /// Walk-trace sink: one line per step and crossing.
    /// </summary>
    public static Action<string>? Trace;

    /// <summary>The ratan2 the slide measures edge angles with.</summary>
    private readonly Func<int, int, int> _ratan2;

    public Bramezo.Disc.FieldWalkmesh Mesh { get; }

    public FieldWalkSurface(Bramezo.Disc.FieldWalkmesh mesh, Func<int, int, int> ratan2)
    {
        Mesh = mesh;
        _ratan2 = ratan2;
    }

    public int Layers => Mesh.Layers.Length;

    /// <summary>LOCATE at the point; off every surface it answers triangle 0, height 0 and a
    /// zero normal.</summary>
    public int Locate(int layer, int x, int z, out int height, out (int X, int Y, int Z) normal)
    {
        // Indexes Mesh.Layers directly, so a bad layer throws the array's own exception rather
        // than the message from Layer.
        var walk = Mesh.Layers[layer];
        int triangle = walk.Surface(x, z, out height);
        if (triangle < 0)
        {
            height = 0;
            normal = default;
            return 0;
        }
        normal = walk.Normal(triangle);
        return triangle;
    }

    /// <summary>
    /// The material 4(sp) ORs into WLK0 flags4 (0x80080968): zero when the layer is suspended
    /// for the body, the world material of the triangle otherwise.
    /// </summary>
    public int Material(uint flags4, int layer, short triangle)
    {
        // Bit layer+3 of flags4 suspends a layer: layer 0 reads bit 3, layer 2 reads bit 5. The &
        // 31 keeps the shift within a uint.
        if ((flags4 >> ((layer + 3) & 31) & 1u) != 0u)
            return 0;
        return (int)MaterialOf(layer, triangle);
    }

    /// <summary>The raw WLK0 material word of a triangle of a layer.</summary>
    public uint MaterialOf(int layer, int triangle)
    {
        var walk = Layer(layer);
        // The unsigned compare also rejects negative triangles, with the same message.
        if ((uint)triangle >= (uint)walk.Triangles.Length)
            throw new InvalidOperationException($"80080968: triangle {triangle} is outside walk layer {layer}'s {walk.Triangles.Length} triangles.");

        int index = walk.Triangles[triangle].Material;
        if (index >= Mesh.Materials.Length)
            throw new InvalidOperationException($"80080968: material {index} of layer {layer} triangle {triangle} is past the walkmesh's {Mesh.Materials.Length} material words.");
        return Mesh.Materials[index];
    }

    private Bramezo.Disc.WalkmeshLayer Layer(int layer)
    {
        // The unsigned compare also rejects negative layers.
        if ((uint)layer >= (uint)Mesh.Layers.Length)
            throw new InvalidOperationException($"The walk surface has {Mesh.Layers.Length} layers; layer {layer} (+0x10) has no triangles (800afb24 + 4 * layer).");
        return Mesh.Layers[layer];
    }

    /// <summary>The layer mask of the walk loops: flags4's suspension bit clears it per layer,
    /// the suspended flag alike (0x80080968).</summary>
    private static uint Mask(uint flags4, int layer, bool suspended)
    {
        // The mask is all ones or zero. A zero mask clears every material bit, so a suspended
        // layer raises no class, barrier, jump or steep walls.
        bool off = (flags4 >> ((layer + 3) & 31) & 1u) != 0u | suspended;
        return off ? 0u : uint.MaxValue;
    }

    /// <summary>The edge of the triangle a step leaves through, in the WLKCHK column order, with
    /// the next triangle along it (or -1 off the layer). Off a corner the old point decides
    /// which of the two edges is crossed.</summary>
    private static short Cross(Bramezo.Disc.WalkmeshTriangle t, Bramezo.Disc.WalkmeshLayer walk, int point, int old, ref int edge)
    {
        int a = walk.Packed(t.A);
        int b = walk.Packed(t.B);
        int c = walk.Packed(t.C);
        // Each edge whose line the point lies outside sets one bit: 1 for AB, 2 for BC, 4 for CA.
        // Zero means the point is inside. The edge written out is that same bit, which WallEdge
        // maps back to vertices.
        int which = (BattlingMath.NormalClip(a, b, point) < 0 ? 1 : 0)
                  | (BattlingMath.NormalClip(b, c, point) < 0 ? 2 : 0)
                  | (BattlingMath.NormalClip(c, a, point) < 0 ? 4 : 0);
        edge = which;
        switch (which)
        {
            case 0: return short.MaxValue; // F
            case 1: return t.AB;
            case 2: return t.BC;
            // With two bits set, the point is past a corner. The side of the line from the shared
            // vertex (b for 3, a for 5, c for 6) to the point on which old lies picks the edge.
            case 3:
                // Both corner decisions look at old (0x8007042c).
                if (BattlingMath.NormalClip(b, point, old) < 0)
                {
                    edge = 1;
                    return t.AB;
                }
                edge = 2;
                return t.BC;
            case 4: return t.CA;
            case 5:
                if (BattlingMath.NormalClip(a, point, old) < 0)
                {
                    edge = 4;
                    return t.CA;
                }
                edge = 1;
                return t.AB;
            case 6:
                if (BattlingMath.NormalClip(c, point, old) >= 0)
                {
                    edge = 4;
                    return t.CA;
                }
                edge = 2;
                return t.BC;
            default: return -1; // 7
        }
    }

    /// <summary>WLKCHK's blocked edge: the triangle's own (A,B),(B,C) or (C,A) edge for a 1/2/4
    /// crossing, false when it is gone.</summary>
    private static bool WallEdge(Bramezo.Disc.WalkmeshLayer walk, int triangle, int crossed, ref Edge edge)
    {
        var t = walk.Triangles[triangle];
        // A crossed value of 0 (a refusal inside the triangle holding the point) or 7 leaves edge
        // as it was.
        var (a, b) = crossed switch { 1 => ((int)t.A, (int)t.B), 2 => ((int)t.B, (int)t.C), 4 => ((int)t.C, (int)t.A), _ => (-1, -1) };
        if (a < 0) return false;
        var v = walk.Vertices;
        // Vertices are flat X,Y,Z triples, so vertex n starts at 3n.
        edge.X0 = v[a * 3]; edge.Y0 = v[a * 3 + 1]; edge.Z0 = v[a * 3 + 2];
        edge.X1 = v[b * 3]; edge.Y1 = v[b * 3 + 1]; edge.Z1 = v[b * 3 + 2];
        return true;
    }

    /// <summary>WLKCHK (FUN_80070420): walks the body's own layer from its triangle towards the
    /// stepped point, refusing crossings by the material's class bits, the layer-0 barrier bit,
    /// the airborne jump classes and steep surfaces below the feet. Answers -1 on a blocked
    /// crossing (with the blocked edge) or after 32 crossings, else 0.</summary>
    private int Walk(Fixed3 step, Body body, bool suspended, bool steep, bool height, ref Edge edge, out (short X, short Y, short Z) point, out uint material)
    {
        point = default;
        material = 0;
        int layer = body.Layer;
        var walk = Layer(layer);
        short triangle = body.Triangles[layer];
        // -1 means the body has no triangle on this layer. The step is refused without touching
        // edge.
        if (triangle == -1)
            return -1;
        // the feet loop packs the integer point of the step (0x800704b8)
        int x = (body.Position.X + step.X) >> 16;
        int z = (body.Position.Z + step.Z) >> 16;
        point = ((short)x, 0, (short)z);
        // x goes in the upper half and z is added into the lower half. Old is packed the same way
        // from the current whole position, so NormalClip sees both alike.
        int packedPoint = (x << 16) + z;
        int packedOld = ((body.Position.X >> 16) << 16) + (body.Position.Z >> 16);
        uint mask = Mask(body.Flags4, layer, suspended);
        // Starting on a bit-22 triangle turns the steep height test off for the whole walk.
        bool startSteep = steep && (MaterialOf(layer, triangle) & mask & (1 << 22)) != 0;
        int guard = 0;
        int crossed = 0, from = triangle;
        do
        {
            from = triangle;
            if ((uint)triangle >= (uint)walk.Triangles.Length)
                throw new InvalidOperationException($"Walk layer {layer} has no triangle {triangle} (8007c694 / 8007bef4).");
            short next = Cross(walk.Triangles[triangle], walk, packedPoint, packedOld, ref crossed);
            if (next == short.MaxValue)
                guard = 255; // F
            else triangle = next;
            if (triangle == -1)
                break;
            uint m = MaterialOf(layer, triangle) & mask;
            // Only grounded walks report the material.
            if (steep) material = m;
            // flags0 bits 8-10 are tested against material bits 5-7. Material bit 23 blocks on
            // layer 0 only. The airborne jump test compares flags0 bits 9-10 with material bits
            // 3-4.
            bool wall = ((body.Flags0 >> 8) & 7u & (m >> 5)) != 0u | ((m & (1 << 23)) != 0 && layer == 0);
            string why = wall ? "class" : "";
            // the airborne loop refuses the jump classes as well
            if (!steep && ((body.Flags0 >> 9) & 3u & (m >> 3)) != 0u) { wall = true; why = "jumpclass"; }
            // The steep test leaves the surface height in point.Y even when no height was asked
            // for. A surface below the whole feet height is refused.
            if (!wall & steep && (m & (1 << 22)) != 0u && !startSteep)
            {
                point.Y = (short)walk.Height(triangle, point.X, point.Z);
                if (point.Y < (short)(body.Position.Y >> 16)) { wall = true; why = $"steep(h={point.Y}<feet={(short)(body.Position.Y >> 16)})"; }
            }
            Trace?.Invoke($"cross T{triangle} mat={m:x8} why={why} stop={wall} layer={layer}");
            // from keeps the triangle being left; its crossed edge becomes the wall.
            if (wall) triangle = -1;
        }
        while (triangle != -1 && ++guard < 32);

        // guard equals 32 only when the crossing cap is hit; arrival leaves it at 256.
        if (triangle == -1 || guard == 32)
        {
            // The result is ignored. After a refusal inside the destination triangle, crossed is 0
            // and edge keeps its earlier contents.
            WallEdge(walk, from, crossed, ref edge);
            Trace?.Invoke($"walk blocked layer={layer} from=T{from} crossed={crossed} edge=({edge.X0},{edge.Y0},{edge.Z0})->({edge.X1},{edge.Y1},{edge.Z1}) count={guard} matFrom={MaterialOf(layer, from):x8} feet={body.Position.Y >> 16} point=({x},{z}) startSteep={startSteep} classes={(body.Flags0 >> 8 & 7)}");
            return -1;
        }
        // Without height, point.Y is 0 or whatever the steep test stored.
        if (height)
            point.Y = (short)walk.Height(triangle, point.X, point.Z);
        return 0;
    }

    /// <summary>The movement block's WLKCHK (FUN_80070308): the crossing check of a step.</summary>
    public int CheckCrossing(Body body, Fixed3 step, bool ground, bool suspended)
    {
        var edge = new Edge();
        // ground serves as the steep flag, and no height is computed.
        return Walk(step, body, suspended, ground, false, ref edge, out _, out _);
    }

    /// <summary>The crossing check of a step behind FUN_800700cc's side probes: -1 when any
    /// probe is blocked, the step's own crossing check otherwise.</summary>
    public int CheckStep(Body body, Fixed3 step, int direction, bool ground, bool suspended)
    {
        var edge = new Edge();
        if (ProbeBlocked(body, step, direction, ground, suspended, ref edge))
            return -1;
        return Walk(step, body, suspended, ground, false, ref edge, out _, out _);
    }

    /// <summary>The slide along a blocked edge: the turn between the direction and the edge's
    /// angle decides the way along the edge, and outside the allowed turn the step stands
    /// still.</summary>
    private void Slide(int direction, Edge edge, ref Fixed3 vector)
    {
        // Angles run 0-4095 per turn.
        int angle = (3072 - (short)direction) & 4095;
        int bound = (-_ratan2(edge.Z1 - edge.Z0, edge.X1 - edge.X0)) & 4095;
        angle = (angle + bound) & 4095;
        // A turn within 128 of zero stands still: 100 or 4000 stops, 200 slides.
        if ((uint)(angle - 128) >= 3841u)
        {
            Trace?.Invoke($"slide blocked turn={angle:x4} edge=({edge.X0},{edge.Z0})->({edge.X1},{edge.Z1})");
            vector = default;
        }
        else
        {
            int dx, dz;
            // Under half a turn the slide heads towards the edge's first vertex, otherwise towards
            // its second.
            if (angle < 2048) { dx = edge.X0 - edge.X1; dz = edge.Z0 - edge.Z1; }
            else { dx = edge.X1 - edge.X0; dz = edge.Z1 - edge.Z0; }
            BattlingMath.Normalize(dx, 0, dz, out var unit);
            // The slide keeps the horizontal length of the step, not its heading.
            int length = Root(vector.X >> 12, vector.Z >> 12);
            vector = new Fixed3(unit.X * length, 0, unit.Z * length);
        }
    }

    /// <summary>
    /// Each component is cut to 16 bits before squaring, so x and z must fit a short.
    /// </summary>
    private static int Root(int x, int z) =>
        BattlingMath.SquareRoot0((short)x * (short)x + (short)z * (short)z);

    /// <summary>A contour probe step 64 units out at the angle (FUN_800700cc).</summary>
    private Fixed3 Probe(Fixed3 step, int angle) => new(
        step.X + (BattlingMath.Cos(angle) << 6),
        step.Y,
        step.Z - (BattlingMath.Sin(angle) << 6));

    /// <summary>FUN_800700cc's probes of a step: ahead and at both sides, grounded and airborne
    /// in their own order (0x800700cc).</summary>
    private bool ProbeBlocked(Body body, Fixed3 step, int direction, bool ground, bool suspended, ref Edge edge)
    {
        // 256 is a sixteenth of a turn to each side.
        int facing = (short)direction;
        // The first blocked probe stops the rest, so edge holds that probe's wall for the slide.
        // Airborne probes go ahead first; grounded probes try the sides first.
        if (!ground)
            return Walk(Probe(step, facing & 4095), body, suspended, false, false, ref edge, out _, out _) == -1
                || Walk(Probe(step, (facing - 256) & 4095), body, suspended, false, false, ref edge, out _, out _) == -1
                || Walk(Probe(step, (facing + 256) & 4095), body, suspended, false, false, ref edge, out _, out _) == -1;
        return Walk(Probe(step, (facing - 256) & 4095), body, suspended, true, false, ref edge, out _, out _) == -1
            || Walk(Probe(step, (facing + 256) & 4095), body, suspended, true, false, ref edge, out _, out _) == -1
            || Walk(Probe(step, direction & 4095), body, suspended, true, false, ref edge, out _, out _) == -1;
    }

    /// <summary>The walkmesh half of FUN_80070ab4's step (the loops FUN_80070420 and 80070308,
    /// slide included): -1 when blocked, else 0 with the step carrying the walked height.</summary>
    public int Step(Body body, ref Fixed3 step, int direction, bool ground, bool suspended, ref Edge edge)
    {
        int facing = (short)direction;
        var vector = step;
        bool blocked = false;
        if (!ground)
        {
            // The slide changes only the vector that is walked; step still holds the original
            // move.
            blocked = ProbeBlocked(body, step, direction, false, suspended, ref edge);
            if (blocked) Slide(facing, edge, ref vector);
            if (Walk(vector, body, suspended, false, true, ref edge, out var sent, out _) == -1)
            {
                Trace?.Invoke($"airborne walk blocked feet={body.Position.Y >> 16} vec=({vector.X},{vector.Z})");
                return -1;
            }
            // flags0 bit 18 forces the body's elevation; otherwise a landing below the feet is refused
            if ((body.Flags0 & (1 << 18)) != 0)
                sent.Y = body.Elevation;
            else if (sent.Y << 16 < body.Position.Y)
            {
                Trace?.Invoke($"airborne landing blocked point=({sent.X},{sent.Y},{sent.Z}) feet={body.Position.Y >> 16} vec=({vector.X},{vector.Z})");
                return -1;
            }
            return Arrive(body, ref step, vector, sent.Y);
        }
        blocked = ProbeBlocked(body, step, direction, true, suspended, ref edge);
        if (blocked) Slide(facing, edge, ref vector);
        Trace?.Invoke($"ground step dir={direction} slide={blocked} vec=({vector.X},{vector.Z}) edge=({edge.X0},{edge.Z0})->({edge.X1},{edge.Z1}) tri=L{body.Layer}:T{body.Triangles[body.Layer]} at=({body.Position.X >> 16},{body.Position.Y >> 16},{body.Position.Z >> 16}) mat={body.Material:x8}");
        if (Walk(vector, body, suspended, true, true, ref edge, out var point, out uint material) == -1)
            return -1;
        // a point below the feet, material bit 21, matching bits 17/22 of both materials, or
        // (without those bits) a point below 64 units over the feet turns the step towards the
        // point's height and marks flags0 bit 26.
        int feet = (short)(body.Position.Y >> 16);
        // On plain material, a point 64 or more above the feet keeps the vector, and Arrive climbs
        // straight to it.
        if (point.Y < feet || (material & (1 << 21)) != 0
            || ((material & (1 << 22 | 1 << 17)) != 0
                ? (body.Material & (1 << 22 | 1 << 17)) != 0
                : point.Y < feet + 64))
        {
            // Negating x and z again below restores the step's heading, while y keeps the sign of
            // the rise or drop to the point.
            BattlingMath.Normalize((-vector.X) >> 8, (point.Y << 16) - body.Position.Y >> 8, (-vector.Z) >> 8, out var push);
            int magnitude = Root(vector.X >> 8, vector.Z >> 8);
            vector = new Fixed3(-(magnitude * push.X) >> 4, (magnitude * push.Y) >> 4, -(magnitude * push.Z) >> 4);
            // The turned vector is walked again, and its refusal refuses the whole step.
            if (Walk(vector, body, suspended, true, true, ref edge, out point, out _) == -1)
                return -1;
            body.Flags0 |= (1 << 26);
        }
        return Arrive(body, ref step, vector, point.Y);
    }

    /// <summary>The move unit's tail of 0x80070ab4: the walked height minus the feet height in
    /// the step, and the walked height kept for the feet loop (0x80070874).</summary>
    private static int Arrive(Body body, ref Fixed3 step, Fixed3 vector, short height)
    {
        // Example: height 10 with feet 0x00080000 gives step.Y 0x00020000 and WalkHeight 10.
        step = new Fixed3(vector.X, (height << 16) - body.Position.Y, vector.Z);
        body.WalkHeight = (short)((body.Position.Y + step.Y) >> 16);
        return 0;
    }

    /// <summary>FUN_8007d3d4, the walk loop of the windows check: the body's feet point plus
    /// velocity walked over one layer. Returns -1 off the layer, else 0 with the layer's surface
    /// top, its depth (the triangle's flag byte in units over the surface), the triangle and
    /// its normal.</summary>
    public int LayerSurface(Body body, int layer, bool suspended, out int top, out int depth, out short triangle, out (int X, int Y, int Z) normal)
    {
        // These zeros are what a -1 answer leaves.
        top = depth = 0;
        triangle = 0;
        normal = default;
        var walk = Layer(layer);
        short start = body.Triangles[layer];
        if (start == -1)
            return -1;
        // Velocity moves the point here, not a step.
        int x = (body.Position.X + body.Velocity.X) >> 16;
        int z = (body.Position.Z + body.Velocity.Z) >> 16;
        int packedPoint = (x << 16) + z;
        int packedOld = ((body.Position.X >> 16) << 16) + (body.Position.Z >> 16);
        uint mask = Mask(body.Flags4, layer, suspended);
        int guard = 0;
        int crossed = 0;
        short current = start;
        Bramezo.Disc.WalkmeshTriangle t;
        do
        {
            if ((uint)current >= (uint)walk.Triangles.Length)
                throw new InvalidOperationException($"Walk layer {layer} has no triangle {current} (8007d3d4).");
            short next = Cross(walk.Triangles[current], walk, packedPoint, packedOld, ref crossed);
            if (next == short.MaxValue)
                guard = 255; // F
            else current = next;
            if (current == -1)
                return -1;
        }
        while (++guard < 32);
        // 32 crossings without arriving count as off the layer.
        if (guard == 32)
            return -1;
        t = walk.Triangles[current];
        normal = walk.Normal(current);
        int heightOf = walk.Height(current, (short)x, (short)z);
        triangle = current;
        // The flag byte is signed and scaled by 4, with negatives clamped: 0x05 gives 20, 0xF0
        // gives 0.
        int bits = ((sbyte)t.Flags) << 2;
        if (bits < 0) bits = 0;
        // material bit 23 is a barrier through the floor
        if ((MaterialOf(layer, current) & mask & (1 << 23)) != 0)
        {
            top = depth = int.MaxValue;
            return 0;
        }
        // on the body's own layer a moving body reuses the height the feet loop last stored
        if (body.Layer == layer)
        {
            // A stopped body measures the surface afresh.
            if (body.Velocity != default)
                heightOf = body.WalkHeight;
        }
        top = heightOf;
        depth = heightOf + bits;
        return 0;
    }

    /// <summary>A body on the surface loops: its flag words, the triangles it stands on (one per
    /// layer), the layer it walks by, its position and velocity, the last walked height, the
    /// forced elevation and its material.</summary>
    public sealed class Body
    {
        public uint Flags0, Flags4;
        /// <summary>
        /// Four entries, so only layers 0-3 can be walked.
        /// </summary>
        public short[] Triangles = new short[4];
        public int Layer;
        public Fixed3 Position;
        public Fixed3 Velocity;
        public short WalkHeight;
        public short Elevation;
        public int Material;
    }

    public struct Edge
    {
        public short X0, Y0, Z0, X1, Y1, Z1;
    }
}
