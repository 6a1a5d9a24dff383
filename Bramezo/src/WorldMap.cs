/*
 * Defines the world-map sea object tasks, a ring of shadows, and the control rules for movement.
 * Each task hands its own init and update routine numbers to WorldMapSeaObjectTask. Each task then
 * reads or writes state through its Slot words and the instances in the frame it is given. The
 * spinning pair turns two instances together about Y. The story object shows or hides a body and
 * its hanging parts depending on the frame's progress. The standing cylinder places an instance
 * and registers a cylinder on every update. WorldMapShadows collects positions through Register,
 * and Draw drains them into projected, semi-transparent quads. WorldMapControlRules turns held
 * input into a heading and a step.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using Bramezo.Battling;
using Bramezo.Field;

namespace Bramezo;

/// <summary>
/// Task that turns the two instances fetched through Table from Pairs by one shared angle. Resume
/// re-runs WritePackets when asked for PacketRoutine and passes every other routine to the base.
/// </summary>
public sealed class WorldMapSpinningPair : WorldMapSeaObjectTask
{
    public const uint InitRoutine = 0x800879A8;
    public const uint UpdateRoutine = 0x80087A8C;

    // A pair of instances that orbit each other about the sea object's Y axis.
    private const long Pairs = 0x8009B64C;
    public static readonly int Page = WorldMapInstancePackets.TexturePage(0, 3, 416, 160);

    private readonly int _first, _second;

    public WorldMapSpinningPair(WorldMapPackage map, int slot)
        : base(map, slot, InitRoutine, UpdateRoutine)
    {
        Expect("spinning pair task",
            (0x80087904, 0x800879A8, "86424c78140bbe4e"),
            (0x800879A8, 0x80087B84, "e986b1f40d7fe437"));
        _first = Table(Pairs, 4, 0);
        _second = Table(Pairs, 4, 1);
    }

    public override IEnumerable<int> Owned => [_first, _second];
    public const uint PacketRoutine = 0x800879E0;

    public override short Init(WorldMapSeaObjectFrame frame)
    {
        // Slot word 0x50 holds the current angle and 0x54 holds the step added on each update.
        // Starting at 0 with a step of 16, the angle returns to 0 after 256 updates.
        Slot.Word(0x50, 0);
        Slot.Word(0x54, 16);
        return WritePackets(frame);
    }

    private short WritePackets(WorldMapSeaObjectFrame frame)
    {
        // Both instances get the same semi-transparent Page. The method always returns 1.
        foreach (int instance in (int[])[_first, _second])
            frame.Instances[instance].Packets.SemiTransparentPage(Page);
        return 1;
    }

    public override short Resume(uint routine, WorldMapSeaObjectFrame frame) =>
        routine == PacketRoutine ? WritePackets(frame) : base.Resume(routine, frame);

    public override short Update(WorldMapSeaObjectFrame frame)
    {
        // The 0xFFF mask keeps the angle in 0..4095. For example, 4088 + 16 = 4104 wraps to 8.
        int angle = (Slot.Word(0x50) + Slot.Word(0x54)) & 0xFFF;
        Slot.Word(0x50, angle);
        foreach (int instance in (int[])[_first, _second])
        {
            var record = frame.Instances[instance];
            // Only the Y angle varies, and Turned is set on each record after its rotation is
            // rewritten.
            BattlingMath.RotMatrix(0, (short)angle, 0, ref record.Rotation);
            record.Turned = true;
        }
        ScratchAngles = (0, (short)angle, 0);
        return 1;
    }
}

/// <summary>
/// Task for the Body instance and its hanging instances, which appear only while the low 16 bits of
/// frame progress equal Progress.
/// </summary>
public sealed class WorldMapStoryObject : WorldMapSeaObjectTask
{
    public const uint InitRoutine = 0x80088B40;
    public const uint UpdateRoutine = 0x80088D00;

    // Hanging instance IDs, followed by a -1 sentinel.
    private const long Hanging = 0x8009AFDC;
    public const int Body = 0x45, Progress = 0x99;

    public const uint HideRoutine = 0x80088C90;

    private readonly List<int> _hanging = [];

    public WorldMapStoryObject(WorldMapPackage map, int slot)
        : base(map, slot, InitRoutine, UpdateRoutine)
    {
        Expect("story object task",
            (0x80088B40, 0x80088C90, "42e02827d5043f7a"),
            (0x80088C90, 0x80088D00, "6368e965a7365f12"),
            (0x80088D00, 0x80088D64, "79766fc90e81f156"));
        // Reads 16-bit values two bytes apart until one equals -1. The sentinel itself is never
        // added, so a table starting with -1 leaves _hanging empty.
        for (long cursor = Hanging; Program.Half(cursor) != -1; cursor += 2)
            _hanging.Add((int)Program.Half(cursor));
    }

    /// <summary>
    /// Yields Body first, then the hanging instances in table order.
    /// </summary>
    public override IEnumerable<int> Owned
    {
        get
        {
            yield return Body;
            foreach (int instance in _hanging)
                yield return instance;
        }
    }

    /// <summary>
    /// Slot words 0x28, 0x2C and 0x30 hold X, Y and Z shifted left by 12. Shifting right by 12
    /// drops the fraction, so 8192 &lt;&lt; 12 comes back as 8192.
    /// </summary>
    private void Stand(WorldMapLandmarkInstance[] instances)
    {
        var record = instances[Body];
        record.X = Slot.Word(0x28) >> 12;
        record.Y = Slot.Word(0x2C) >> 12;
        record.Z = Slot.Word(0x30) >> 12;
        record.Moved = true;
    }

    public override short Init(WorldMapSeaObjectFrame frame)
    {
        // Every hanging instance is parented to Body before any hide or placement, whichever
        // branch follows.
        foreach (int instance in _hanging)
            frame.Instances[instance].Parent = Body;
        Slot.Phase = 0;
        short result;
        // When progress does not match, all owned instances are hidden and the method returns 3.
        // Stand still runs afterwards, using whatever the slot words already hold.
        if ((frame.Progress & 0xFFFF) != Progress)
        {
            frame.Instances[Body].Hidden = 1;
            foreach (int instance in _hanging)
                frame.Instances[instance].Hidden = 1;
            result = 3;
        }
        else
        {
            // Stores the position as 8192, 0, 16672, each shifted left by 12 so that Stand reads
            // these values back.
            Slot.Word(0x28, 8192 << 12);
            Slot.Word(0x30, 16672 << 12);
            Slot.Word(0x2C, 0);
            result = 1;
        }
        Stand(frame.Instances);
        return result;
    }

    public override short Update(WorldMapSeaObjectFrame frame)
    {
        // Re-places Body only while progress matches; otherwise the instances are left as they
        // are.
        if ((frame.Progress & 0xFFFF) == Progress)
            Stand(frame.Instances);
        return 1;
    }

    public override short Resume(uint routine, WorldMapSeaObjectFrame frame)
    {
        if (routine != HideRoutine)
            return base.Resume(routine, frame);
        // Hides the same set and returns the same 3 as the mismatch branch of Init.
        frame.Instances[Body].Hidden = 1;
        foreach (int instance in _hanging)
            frame.Instances[instance].Hidden = 1;
        return 3;
    }
}

/// <summary>
/// Task configured by a Shape. Init places one instance, and Update registers a cylinder for the
/// slot on every call.
/// </summary>
public sealed class WorldMapStandingCylinder : WorldMapSeaObjectTask
{
    private readonly Shape _shape;
    private readonly int _instance;

    public WorldMapStandingCylinder(WorldMapPackage map, int slot, Shape shape)
        : base(map, slot, shape.Init, shape.Update)
    {
        _shape = shape;
        Expect("standing cylinder task", shape.Words);
        // A non-negative Shape.Instance is used directly; otherwise the instance comes from Table.
        // Fixed uses 0x4B, so its zero Table is never read.
        _instance = shape.Instance >= 0 ? shape.Instance : Table(shape.Table, 2, 0);
    }

    public override IEnumerable<int> Owned => [];

    public override short Init(WorldMapSeaObjectFrame frame)
    {
        // Lift is 0x40000 for Buoy and 0 for Tower and Fixed.
        PlaceAt(frame.Instances[_instance], _shape.Lift);
        return 1;
    }

    public override short Update(WorldMapSeaObjectFrame frame)
    {
        // Passes the raw slot words, without the 12-bit shift that Stand applies, together with
        // the shape's Radius and Height under SlotIndex.
        frame.Cylinders.Register(SlotIndex, Slot.Word(0x28), Slot.Word(0x2C), Slot.Word(0x30),
            _shape.Radius, _shape.Height);
        return 1;
    }

    public static readonly Shape Tower = new Shape(
        0x80088EA0, 0x80088F1C, 0x8009B6B0, -1, 0, 0xC9, 0x392,
        (0x80088EA0, 0x80088F54, "85c124cb3e629823"));
    public static readonly Shape Buoy = new Shape(
        0x80088D64, 0x80088DE4, 0x8009B69C, -1, 0x40000, 0x68, 0x60,
        (0x80088D64, 0x80088E1C, "335bf076d54d9853"));
    public static readonly Shape Fixed = new Shape(
        0x80088E1C, 0x80088E68, 0, 0x4B, 0, 0x10C, 0x1A6,
        (0x80088E1C, 0x80088EA0, "f613d15476bd15b9"));
    public static readonly Shape[] Shapes = [Tower, Buoy, Fixed];

    /// <summary>
    /// Init and Update are the routine numbers given to the base, and Words is the single range
    /// handed to Expect.
    /// </summary>
    public readonly record struct Shape(
        uint Init, uint Update, long Table, int Instance, int Lift,
        int Radius, int Height, (long Start, long Exclusive, string Digest) Words);
}

/// <summary>
/// Task whose Init and Update both return 3 without touching the slot or any instance.
/// </summary>
public sealed class WorldMapIdleObject : WorldMapSeaObjectTask
{
    public const uint InitRoutine = 0x80088F54;
    public const uint UpdateRoutine = 0x80088F5C;
    public WorldMapIdleObject(WorldMapPackage map, int slot)
        : base(map, slot, InitRoutine, UpdateRoutine)
    {
        Expect("idle object task", (0x80088F54, 0x80088F64, "f32c1e6d52a6ccd0"));
    }
    public override IEnumerable<int> Owned => [];
    public override short Init(WorldMapSeaObjectFrame frame) => 3;
    public override short Update(WorldMapSeaObjectFrame frame) => 3;
}

public sealed class WorldMapShadows
{
    public const int Walker = 0, Gear = 1, Ship = 2;
    public const ushort Page = 30;
    public const ushort Clut = 32658;

    /// <summary>
    /// Sixteen entries, each storing x and z shifted right by 12 and truncated to short, with the
    /// kind between them.
    /// </summary>
    private readonly (short X, short Kind, short Z)[] _ring = new (short X, short Kind, short Z)[16];
    public int Count { get; private set; }

    public void Register(int kind, int x, int z)
    {
        _ring[Count] = ((short)(x >> 12), (short)kind, (short)(z >> 12));
        // Count wraps with & 15. The 17th Register writes entry 0 again, and Count becomes 1, so
        // Take returns only that entry.
        Count = (Count + 1) & 15;
    }

    /// <summary>Empties the ring, returning its entries in order.</summary>
    public List<(int Kind, int X, int Z)> Take()
    {
        // Copies entries 0 to Count-1 in order, then resets Count. Old ring data is left in place
        // but ignored from then on.
        var shadows = new List<(int Kind, int X, int Z)>();
        for (int index = 0; index < Count; index++)
            shadows.Add((_ring[index].Kind, _ring[index].X, _ring[index].Z));
        Count = 0;
        return shadows;
    }

    /// <summary>
    /// Static, so the checks in Expect run at most once for all instances together.
    /// </summary>
    private static bool _verified;

    private static void Expect(WorldMapProgram program)
    {
        if (_verified) return;
        // Each pair is an address and the 32-bit word expected there, passed under the label
        // "shadow draw".
        program.Expect("shadow draw",
            (0x80074814, 0x2403FFF0), (0x80074818, 0x24020010), (0x80074A68, 0x24021800), (0x80074AEC, 0x24021800), (0x80074AF4, 0x24021000), (0x80074AFC, 0x24024800),
            (0x80074DA8, 0x28621000), (0x80074AC4, 0x3C048007), (0x80074AC8, 0x9484EE66),
            (0x8007465C, 0x2402002C), (0x80074638, 0x24160080), (0x80074634, 0x24170040), (0x80074664, 0x24020048), (0x8007463C, 0x241500F0), (0x80074640, 0x2414008F),
            (0x80074644, 0x241300FF), (0x8007464C, 0x24040120), (0x80074650, 0x240501FE), (0x800746A0, 0x24060380), (0x800746A4, 0x24070100), (0x80074654, 0x24020009),
            (0x80074A40, 0x10620007), (0x80074A50, 0x1062000A),
            (0x80074B04, 0x0C012773), (0x80074AD0, 0x0C012BFB), (0x80074ADC, 0x0C0126B3),
            (0x800749AC, 0x0C024DD0), (0x80074998, 0x0C024E5E), (0x800749BC, 0x0C012920), (0x800749CC, 0x0C01235F),
            (0x80074CF0, 0x4A280030), (0x80074D80, 0x4A180001), (0x80074B90, 0x4A49E012), (0x80074C70, 0x4A480012),
            (0x800746B8, 0x0C010EFF));
        _verified = true;
    }

    public void Draw(WorldMapPackage map, in BattlingMatrix view, int targetX, int targetZ,
        int shipHeading, int offsetY, List<WorldMapQuad> quads)
    {
        var program = map.Program;
        // The list is cleared before the empty check, so a call with no shadows hands back an
        // empty list.
        quads.Clear();
        if (Count == 0) return;
        Expect(program);
        // Take drains the ring, so each registered shadow is drawn once.
        foreach (var (kind, ix, iz) in Take())
        {
            // Restores the 12-bit scale, but the low bits are lost. For example, an x of 0x12345
            // was stored as 0x12 and returns as 0x12000.
            int x = ix << 12, z = iz << 12;
            int height = map.GroundHeight(x, z);
            var normal = map.GroundNormal(x, z);
            var plane = new BattlingVector(normal.X, normal.Y, normal.Z);
            // Builds a basis on the ground. Right is the cross product of the Z axis with the
            // normal, and back is the cross product of the normal with right, each normalized. The
            // rows are right, normal and back.
            var lateral = BattlingMath.OuterProduct12(new BattlingVector(0, 0, 1 << 12), plane);
            BattlingMath.Normalize(lateral.X, lateral.Y, lateral.Z, out var right);
            var forward = BattlingMath.OuterProduct12(plane, new BattlingVector(right.X, right.Y, right.Z));
            BattlingMath.Normalize(forward.X, forward.Y, forward.Z, out var back);
            var matrix = new BattlingMatrix
            {
                M00 = right.X, M01 = right.Y, M02 = right.Z,
                M10 = normal.X, M11 = normal.Y, M12 = normal.Z,
                M20 = back.X, M21 = back.Y, M22 = back.Z,
            };
            // Relative to 4096 for one unit, Gear is scaled 1.5 on every axis. Ship is first
            // turned by shipHeading, then scaled 1.5, 1 and 4.5.
            if (kind == Gear)
                BattlingMath.ScaleMatrix(ref matrix, 6144, 6144, 6144);
            else if (kind == Ship)
            {
                var yaw = map.Program.BaseMatrixValue();
                BattlingMath.RotMatrixY(shipHeading, ref yaw);
                BattlingMath.MulMatrix0(matrix, yaw, ref matrix);
                BattlingMath.ScaleMatrix(ref matrix, 6144, 4096, 18432);
            }
            var shadow = matrix;
            BattlingMath.MulMatrix0(view, matrix, ref shadow);
            // X and height are taken relative to the target as x - targetX, while Z is reversed as
            // targetZ - z.
            var centre = BattlingMath.ApplyShort(view, (x - targetX) >> 12, height >> 12,
                (targetZ - z) >> 12, true);
            var gte = new GteMatrix(
                shadow.M00, shadow.M01, shadow.M02,
                shadow.M10, shadow.M11, shadow.M12,
                shadow.M20, shadow.M21, shadow.M22,
                centre.X, centre.Y, centre.Z);
            // The corners span -16 to 16 on X and Z at Y = 0, in the order the quad uses for its
            // points.
            var corner = new (int, int, int)[] { (-16, 0, 16), (16, 0, 16), (-16, 0, -16), (16, 0, -16) };
            var projected = new GteProjection[4];
            // Only three corners are projected at first. If bit 31 of any of their flags is set,
            // the shadow is skipped before the fourth corner is projected.
            for (int index = 0; index < 3; index++)
                projected[index] = FieldProjection.Rtps(gte, corner[index], program.Projection, 160, offsetY);
            if (((projected[0].Flag | projected[1].Flag | projected[2].Flag) & 0x80000000u) != 0)
                continue;
            projected[3] = FieldProjection.Rtps(gte, corner[3], program.Projection, 160, offsetY);
            // Uses the nearest of the four corners as the depth, and drops the shadow when that
            // depth is 0x1000 or more.
            int depth = Math.Min(Math.Min(projected[0].Z, projected[1].Z), Math.Min(projected[2].Z, projected[3].Z));
            if (depth >= 0x1000) continue;
            quads.Add(new WorldMapQuad(depth,
                (short)projected[0].X, (short)projected[0].Y, (short)projected[1].X, (short)projected[1].Y,
                (short)projected[2].X, (short)projected[2].Y, (short)projected[3].X, (short)projected[3].Y,
                0x40, 0x40, 0x48, Page, Clut, 0xF080, 0xF08F, 0xFF80, 0xFF8F,
                SemiTransparent: true));
        }
        // Ordering runs once, after every shadow's quad has been added.
        WorldMapQuadOrder.DrawOrder(quads);
    }
}

/// <summary>
/// Movement tuning, with every value required and fixed once it is initialised.
/// </summary>
public sealed class WorldMapControlRules
{
    public required int?[] Directions { get; init; }
    public required int ShipTurn { get; init; }
    public required int DisembarkDistance { get; init; }
    public required int DisembarkStep { get; init; }
    public required int DisembarkMover { get; init; }
    public required int Descent { get; init; }
    public required int DrivingLift { get; init; }
    public required int ArrivalLift { get; init; }
    public required int ShipTerrain { get; init; }
    public required int SeaSpray { get; init; }
    public required int GearSpeed { get; init; }
    public required int GearWalkOut { get; init; }
    public required int Arrive { get; init; }
    public required BattlingArctangent Arctangent { get; init; }
    public required int[] FollowerSpacing { get; init; }
    public required int[] WalkerSpacing { get; init; }
    public required int WalkerSpeed { get; init; }
    public required int MemberWalkOut { get; init; }
    public required int LeaderSpeed { get; init; }
    public required int Trail { get; init; }
    public required int ParkedLift { get; init; }
    public required int ShipRadius { get; init; }
    public required int ShipHeight { get; init; }
    public required int GearRadius { get; init; }
    public required int GearHeight { get; init; }
    public required bool[] CylinderMoves { get; init; }
    public required int BoardLift { get; init; }
    public required int Rise { get; init; }

    /// <summary>Turns the heading toward the held direction and fills the step; returns false
    /// with the heading untouched when no direction is held.</summary>
    public bool Steer(int held, int camera, ref int heading, out int vx, out int vz)
    {
        // Bits 12 to 15 of held select Directions[direction - 1]. For example, held 0x3000 gives
        // direction 3 and reads Directions[2]. A null entry or a direction from 13 to 15 leaves
        // the heading unchanged.
        int direction = (held & 0x0000FFFF) >> 12;
        if (direction >= 1 && direction <= 12 && Directions[direction - 1] is int offset)
            heading = offset == 0 ? camera & 0xFFFF : camera + offset & 0xFFF;
        vx = vz = 0;
        // Returns false with a zero step only when bits 12 to 15 are all clear. Directions 13 to
        // 15 still step along the current heading.
        if ((held & 0x0000F000) == 0) return false;
        // Steps along the sine of the heading on X and the negated cosine on Z.
        vx = BattlingMath.Sin((short)heading);
        vz = -BattlingMath.Cos((short)heading);
        return true;
    }
}
