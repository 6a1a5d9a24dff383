namespace Bramezo.Battling;

/// <summary>The 128x128 grid of battle terrain cells. Each word keeps its high halfword, whose
/// bits 24 and 25 give the surface class, and the altitude in its low halfword scaled by 12.
/// Heights come from the plane through one of the two triangles of a cell.</summary>
public sealed class BattlingTerrain
{
    public const int Side = 128;
    public const int CellCount = Side * Side;
    public const int Centre = 16256;
    public const int FighterRadius = 16000;
    private const int WallRounds = 4096;
    private readonly uint[] _cells = new uint[CellCount];

    public BattlingTerrain(ReadOnlySpan<uint> file)
    {
        if (file.Length < CellCount) throw new ArgumentException("The Battling terrain has 128 x 128 cells.", nameof(file));
        // The signed low halfword is multiplied by 12 and kept in 16 bits. Altitude 100 becomes
        // 1200, while 3000 gives 36000, which reads back as -29536.
        for (int i = 0; i < CellCount; i++) _cells[i] = file[i] & 0xFFFF0000 | (ushort)((short)file[i] * 12);
    }

    /// <summary>A cell word: the high halfword as read and the scaled altitude.</summary>
    public uint Cell(int index) => _cells[index];

    /// <summary>The surface class of the cell under (x, z): bits 24 and 25 of its word.</summary>
    public int SurfaceClass(int x, int z) =>
        unchecked((int)_cells[(z >> 8 << 7) + (x >> 8)] >>> 24 & 3);

    private static short Corner(uint cell, bool classAdjusted)
    {
        int altitude = (short)cell;
        if (classAdjusted)
        {
            uint type = cell & 0x3000000;
            if (type == 0x1000000) altitude += 0x100;
            else if (type == 0x3000000) altitude += 0x40;
        }
        return (short)altitude;
    }

    /// <summary>The terrain height under a position. The side of the cell's diagonal the
    /// position lies on picks the triangle; its two edges give the plane normal, which is
    /// divided by the square root of its largest magnitude and then normalised.
    /// 'classAdjusted' raises class 1 corners by 0x100 and class 3 corners by 0x40.
    /// 'planeY' is the normal's y before normalising.</summary>
    public int Height(in BattlingVector position, bool classAdjusted, out int planeY)
    {
        int x = position.X, z = position.Z;
        // The cell and its neighbours at +1, +Side and +Side+1 must lie in the grid; an index past
        // the end throws.
        int cell = (z >> 8 << 7) + (x >> 8);
        short x0 = (short)(x & ~255), z0 = (short)(z & ~255);
        short x1 = (short)((x & ~255) + 256), z1 = (short)((z & ~255) + 256);
        short h00 = Corner(_cells[cell], classAdjusted), h11 = Corner(_cells[cell + Side + 1], classAdjusted);
        short h10 = Corner(_cells[cell + 1], classAdjusted), h01 = Corner(_cells[cell + Side], classAdjusted);
        int ax, ay, az, bx, by, bz;
        // This is 256 times the local z minus the local x, so a negative value picks the triangle
        // with corners h00, h10 and h11.
        if ((z0 - z1) * x + (x1 - x0) * z + x0 * z1 - x1 * z0 < 0)
        {
            ax = x1 - x0; ay = h10 - h00; az = 0;
            bx = x1 - x0; by = h11 - h00; bz = z1 - z0;
        }
        else
        {
            ax = x1 - x0; ay = h11 - h00; az = z1 - z0;
            bx = 0; by = h01 - h00; bz = z1 - z0;
        }
        short ex = (short)ax, ey = (short)ay, ez = (short)az;
        short fx = (short)bx, fy = (short)by, fz = (short)bz;
        // Both edges span a full 256 in x and z, so ny is always -65536 here whatever the heights.
        // A flat cell gives the normal (0, -65536, 0).
        int nx = ey * fz - ez * fy;
        int ny = ez * fx - ex * fz;
        int nz = ex * fy - ey * fx;
        int nxa = nx < 0 ? -nx : nx;
        int nya = ny < 0 ? -ny : ny;
        int nza = nz < 0 ? -nz : nz;
        // Dividing by the square root of the largest magnitude shrinks the normal before it is
        // normalised.
        int length = BattlingMath.SquareRoot0(nxa >= nya && nxa >= nza ? nxa : nya >= nza ? nya : nza);
        nx /= length; ny /= length; nz /= length;
        planeY = ny;
        BattlingDirection plane;
        BattlingMath.Normalize(nx, ny, nz, out plane);
        int planeConstant = x0 * plane.X + h00 * plane.Y + z0 * plane.Z;
        int offset = x * plane.X + position.Y * plane.Y + z * plane.Z;
        // This solves the plane for y at the position's x and z; position.Y only enters through
        // the offset.
        return position.Y + (planeConstant - offset) / plane.Y;
    }

    /// <summary>Slides a delta along the arena wall: when the moved position lies beyond the
    /// radius from the centre, the delta is turned into the frame of the direction to the
    /// centre, its outward component is dropped and then stepped back by the overshoot plus 8
    /// until the position is inside. Returns the rounds walked, or 0 when the full delta
    /// already stays inside.</summary>
    public static int WallSlide(in BattlingVector position, ref BattlingVector delta, int radius, int staleY)
    {
        // Positions are taken relative to the arena centre, which is 16256 on both axes.
        int x = position.X + delta.X - Centre;
        int z = position.Z + delta.Z - Centre;
        // Inside the radius, delta stays unchanged.
        if (radius >= Reach(x, z)) return 0;
        BattlingDirection direction;
        BattlingMath.Normalize(x, staleY, z, out direction);
        BattlingMatrix swap = default;
        swap.M00 = direction.Z; swap.M02 = (short)-direction.X; swap.M11 = 1 << 12;
        swap.M20 = direction.X; swap.M22 = direction.Z;
        // Local z is the delta's component along the direction from the centre, and local x is its
        // component across it.
        BattlingMath.Apply(swap, delta, out var local);
        BattlingMatrix undo;
        BattlingMath.Transpose(swap, out undo);
        // Dropping the outward component leaves only the slide along the wall.
        local.Z = 0;
        for (int rounds = 1; rounds <= WallRounds; rounds++)
        {
            BattlingMath.Apply(undo, local, out delta);
            int overshoot = Reach(position.X + delta.X - Centre, position.Z + delta.Z - Centre) - radius;
            if (overshoot <= 0) return rounds;
            local.Z = local.Z - 8 - overshoot;
        }
        // After 4096 rounds without getting inside the radius, the slide throws.
        throw new InvalidOperationException("The Battling wall slide does not settle for this radius; retail would not return either.");
    }

    /// <summary>The distance from the centre in x and z, each component truncated to 16 bits.</summary>
    private static int Reach(int x, int z) =>
        BattlingMath.SquareRoot0((short)x * (short)x + (short)z * (short)z);
}
