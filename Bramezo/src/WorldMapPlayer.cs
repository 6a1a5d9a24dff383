using Bramezo;
using Bramezo.Battling;
#nullable enable

namespace Bramezo;

/// <summary>The world-map screen offset task: the screen centre's vertical lift. Travel modes 1-5 start at 140,
/// modes 6 and 7 start at 120 and settle there. Message 9 falls 1/frame down to 120, message 10 rises 1/frame up
/// to 140, and a consuming status mailbox answers each frame.</summary>
public sealed class WorldMapScreenOffset
{
    private static bool _verified;
    public const int Low = 140;
    public const int High = 120;
    public int CentreY { get; private set; }
    public int State { get; private set; }
    public int Message { get; private set; }
    public int Accumulated { get; private set; }
    /// <summary>The projection centre earlier in the same frame (draw precedes step).</summary>
    public int ProjectedY { get; private set; }
    /// <summary>The status mailbox: 1 while a move runs or a message waits, 3 once settled.</summary>
    public int Status { get; private set; }

    /// <summary>
    /// A travel mode ≤ 0 or ≥ 8 keeps the given centreY. Modes 6–7 start at 120 in State 1, so the
    /// first Frame steps, clamps back to 120 and settles.
    /// </summary>
    public WorldMapScreenOffset(WorldMapProgram program, int travelMode, int centreY = 0)
    {
        Expect(program);
        CentreY = centreY;
        if (travelMode > 0)
        {
            if (travelMode < 6) CentreY = Low;
            else if (travelMode < 8) { CentreY = High; State = 1; }
        }
        // CentreY is kept with 12 fraction bits, so 140 becomes 573440.
        Accumulated = CentreY << 12;
        Status = 1;
        ProjectedY = CentreY;
    }

    private static void Expect(WorldMapProgram program)
    {
        // The check runs only for the first program seen in the process.
        if (_verified) return;
        program.Expect("screen offset task",
            (2148082236, 0x8c42be24), (2148082244, 0x8c63be10), (2148082260, 0x28620006), (2148082268, 0x2402008c),
            (2148082276, 0xac22be0c), (2148082288, 0x28620008), (2148082300, 0x24020078), (2148082312, 0x24020001),
            (2148082316, 0xa4820020), (2148082332, 0x00021300), (2148082336, 0xac820050), (2148082344, 0x24020001),
            (2148082368, 0x24020009), (2148082388, 0x2402000a), (2148082396, 0x24020002), (2148082472, 0x24050003),
            (2148082484, 0x2442f000), (2148082504, 0x28420078), (2148082516, 0x34638000), (2148082524, 0x24020078),
            (2148082536, 0x24421000), (2148082556, 0x2842008c), (2148082568, 0x3463c000), (2148082572, 0x2402008c),
            (2148082588, 0xa4800020), (2148082596, 0x00a01021), (2147948952, 0x8ca5be0c), (2147948956, 0x0c01284b));
        _verified = true;
    }

    /// <summary>Posts a message when the mailbox is free.</summary>
    public bool Send(int message)
    {
        if (Message != 0) return false;
        Status = 1;
        Message = message;
        return true;
    }

    public void Frame()
    {
        // ProjectedY is taken before this frame's step.
        ProjectedY = CentreY;
        // Once settled at status 3, frames do nothing until Send sets status 1 again.
        if (Status != 1) return;
        if (Message == 9)
        {
            Message = 0;
            State = 1;
        }
        else if (Message == 10)
        {
            Message = 0;
            State = 2;
        }
        Status = 1;
        switch (State)
        {
            case 0:
                Status = 3;
                break;
            case 1:
                // The lift moves one unit per frame. From 140 it takes 20 frames to reach 120, and
                // status 3 follows on the next frame. The clamp also clears the fractional bits.
                Accumulated -= 1 << 12;
                CentreY = Accumulated >> 12;
                if (CentreY < High)
                {
                    CentreY = High;
                    Accumulated = High << 12;
                    State = 0;
                }
                break;
            case 2:
                Accumulated += 1 << 12;
                CentreY = Accumulated >> 12;
                if (CentreY >= Low)
                {
                    CentreY = Low;
                    Accumulated = Low << 12;
                    State = 0;
                }
                break;
        }
    }
}

/// <summary>The world-map cylinder collision buffer: a mover's ring of up to 32 cylinders and the last
/// mover cylinder test it answered.</summary>
public sealed class WorldMapCylinders
{
    /// <summary>One registered cylinder. Construct with positional fields.</summary>
    public readonly record struct Cylinder(int Owner, int X, int Y, int Z, int Height, int Radius);

    public readonly Cylinder[] Entries = new Cylinder[32];
    public int Count;
    /// <summary>The last test: 0 clear, 1 near (within 16 units of touching), 2 overlap.</summary>
    public int Hit;
    public int Owner;

    /// <summary>The registration write into the next ring slot: owner (low 16 bits), x, y, z, height and radius
    /// as shorts.</summary>
    public void Register(int owner, int x, int y, int z, int radius, int height)
    {
        // Parameters arrive as radius, height but are stored as Height, Radius. Both are truncated
        // to shorts.
        // The ring wraps at 32, so the 33rd registration overwrites slot 0. The count goes on
        // past 32, so a full ring is still tested whole.
        Entries[Count & 31] = new Cylinder(owner & 0xffff, x, y, z, (short)height, (short)radius);
        Count++;
    }

    /// <summary>The clear: every slot, the count and both answer words.</summary>
    public void Clear()
    {
        Array.Clear(Entries);
        Count = 0;
        Hit = 0;
        Owner = 0;
    }

    /// <summary>The test as a mover runs it: the first slot whose vertical range touches and whose wrapped ground
    /// distance is within 16 units of touching sets the answer and its owner.</summary>
    public void Test(WorldMapPackage map, int x, int y, int z, int radius, int height)
    {
        Hit = 0;
        Owner = 0;
        for (var slot = 0; slot < Math.Min(Count, Entries.Length); slot++)
        {
            var cylinder = Entries[slot];
            // Y values are fixed-point with 12 fraction bits, and each cylinder spans from Y down
            // to Y - Height. Overlap needs a vertical gap under the other's height. For example,
            // mover y=0 with height 10 against a cylinder at Y=8 with height 5 gives 18 ≥ 15, so
            // the slot is skipped.
            var distance = y < cylinder.Y ? cylinder.Y - (y - (height << 12)) : y - (cylinder.Y - (cylinder.Height << 12));
            if (distance >> 12 >= height + cylinder.Height) continue;
            // Subtraction binds tighter than the shift, so the difference is taken first and then
            // reduced to whole units.
            var dx = cylinder.X - x >> 12;
            var dz = cylinder.Z - z >> 12;
            WorldMapSeaObjects.WrapUnits(map, ref dx, ref dz);
            var reach = BattlingMath.SquareRoot0(dx * dx + dz * dz);
            var touch = cylinder.Radius + radius;
            // With radii 10 and 6, touch is 16. A reach of 15 gives 2, 20 gives 1, and 32 is
            // skipped.
            if (reach < touch) Hit = 2;
            else if (reach >= touch + 16) continue;
            else Hit = 1;
            // The first matching slot answers, even a near hit ahead of a later overlap. Only the
            // low 8 bits of the owner are reported.
            Owner = cylinder.Owner & 0xff;
            return;
        }
    }
}

/// <summary>The zero-traffic object set's divider and basis helpers.</summary>
public static class WorldMapSeaObjects
{
    /// <summary>Wraps a unit offset across the map's period edge.</summary>
    public static void WrapUnits(WorldMapPackage map, ref int x, ref int z)
    {
        var (_, pw, ph, _) = map.Program.MapRecords[map.Configuration];
        // The period is the record size shifted by 11. For example, pw=16 gives 32768, so x=20000
        // becomes -12768. Only one period is corrected.
        var width = pw << 11;
        var depth = ph << 11;
        if (x < -16384) x += width;
        else if (x > 16384) x -= width;
        if (z < -16384) z += depth;
        else if (z > 16384) z -= depth;
    }

    /// <summary>Ground distance in units between two points.</summary>
    public static int DistanceXZ(int ax, int az, int bx, int bz)
    {
        // No edge wrapping is applied here.
        var dx = Math.Abs(ax - bx) >> 12;
        var dz = Math.Abs(az - bz) >> 12;
        return BattlingMath.SquareRoot0((dx * dx) + (dz * dz));
    }

    /// <summary>The player wrap as the movers carry it.</summary>
    public static void Wrap(WorldMapPackage map, ref int x, ref int z) => WorldMapMover.Wrap(ref x, ref z, map);

    /// <summary>The model matrix from a position: the first row the normalised outer product of (0, 0x1000, 0) with
    /// the position, the second the normalised outer product of the position with that row, the third the position;
    /// transposed.</summary>
    public static BattlingMatrix Frame(int x, int y, int z)
    {
        var position = new BattlingVector(x, y, z);
        var up = new BattlingVector(0, 4096, 0);
        var roll = BattlingMath.OuterProduct12(in up, in position);
        BattlingMath.Normalize(roll.X, roll.Y, roll.Z, out var rollUnit);
        var rollVector = new BattlingVector(rollUnit.X, rollUnit.Y, rollUnit.Z);
        var right = BattlingMath.OuterProduct12(in position, in rollVector);
        BattlingMath.Normalize(right.X, right.Y, right.Z, out var rightUnit);
        // The third row takes the position truncated to shorts.
        var matrix = new BattlingMatrix
        {
            M00 = rollUnit.X, M01 = rollUnit.Y, M02 = rollUnit.Z, M10 = rightUnit.X,
            M11 = rightUnit.Y, M12 = rightUnit.Z, M20 = (short)x, M21 = (short)y, M22 = (short)z,
        };
        BattlingMath.Transpose(in matrix, out var transposed);
        return transposed;
    }
}
