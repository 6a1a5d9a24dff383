using System;
using System.Buffers.Binary;
using System.IO;
using System.Numerics;
using Bramezo.Battling;

namespace Bramezo.Battle;

/// <summary>
/// The arena's collision mesh: eight-byte vertices and fourteen-byte
/// triangles (three corners, three neighbours, a material and a stamp byte).
/// </summary>
public sealed class BattleTerrain
{
    private readonly short[] _vertices;
    private readonly short[] _triangles;
    private readonly byte[] _materials;
    private readonly byte[] _stamps;
    private byte _stamp;
    public int Count => _materials.Length;

    public BattleTerrain(byte[] configuration)
    {
        // Both offsets zero means an arena without ground. Every lookup then finds no face and
        // returns the caller's y.
        int vertexOffset = BinaryPrimitives.ReadInt32LittleEndian(configuration.AsSpan(0x50C));
        int triangleOffset = BinaryPrimitives.ReadInt32LittleEndian(configuration.AsSpan(0x510));
        if (vertexOffset == 0 && triangleOffset == 0)
        {
            _vertices = Array.Empty<short>();
            _triangles = Array.Empty<short>();
            _materials = Array.Empty<byte>();
            _stamps = Array.Empty<byte>();
            return;
        }
        // The vertex block must lie after the 0x514-byte header and before the triangle block, and
        // the triangle block's count word must fit in the data.
        if (vertexOffset < 0x514 || vertexOffset >= triangleOffset || triangleOffset > configuration.Length - 4) throw new InvalidDataException($"Battle terrain offsets {vertexOffset:#x}/{triangleOffset:#x} are invalid.");
        // Vertices are eight bytes apart and only their first three halves are kept: a 0x80-byte
        // gap gives 16 vertices.
        int count = (triangleOffset - vertexOffset) / 8;
        int triangles = BinaryPrimitives.ReadInt32LittleEndian(configuration.AsSpan(triangleOffset));
        if (triangles <= 0 || triangleOffset + 4 + triangles * 14 > configuration.Length) throw new InvalidDataException($"Battle terrain has {triangles} triangles.");
        _vertices = new short[count * 3];
        for (int i = 0; i < count; i++)
            for (int k = 0; k < 3; k++)
                _vertices[i * 3 + k] = BinaryPrimitives.ReadInt16LittleEndian(configuration.AsSpan(vertexOffset + i * 8 + k * 2));
        _triangles = new short[triangles * 6];
        _materials = new byte[triangles];
        _stamps = new byte[triangles];
        for (int i = 0; i < triangles; i++)
        {
            int at = triangleOffset + 4 + i * 14;
            // Halves 0-2 are vertex indices and halves 3-5 are neighbour faces. A negative
            // neighbour ends the walk on that side.
            for (int k = 0; k < 6; k++) _triangles[i * 6 + k] = BinaryPrimitives.ReadInt16LittleEndian(configuration.AsSpan(at + k * 2));
            _materials[i] = configuration[at + 12];
            _stamps[i] = configuration[at + 13];
        }
    }

    private (int X, int Y, int Z) Vertex(int triangle, int corner)
    {
        int index = _triangles[triangle * 6 + corner];
        return (_vertices[index * 3], _vertices[index * 3 + 1], _vertices[index * 3 + 2]);
    }

    /// <summary>Ground height, searching from a neighbor hint and scanning every face on a miss.</summary>
    public (int Triangle, int Y) Ground(int x, int y, int z, int hint)
    {
        // A hint that is negative or at or past Count finds nothing here and falls back to the
        // full scan.
        int triangle = Find(x, z, hint, 4);
        if (triangle < 0) triangle = Scan(x, z);
        if (triangle < 0 || Count == 0) return (triangle, y);
        return (triangle, Height(triangle, x, y, z));
    }

    /// <summary>
    /// The neighbor walk: descends up to depth faces from the hint, stamping
    /// visited faces so none is tested twice. The stamp advances after each
    /// search, and a wrap clears every face's stamp.
    /// </summary>
    public int Find(int x, int z, int hint, int depth)
    {
        if (Count == 0 || hint >= Count) return -1;
        int triangle = -1;
        // The stamp is not advanced between attempts, so faces tested in an earlier attempt are
        // not tested again.
        for (int attempt = 0; attempt < depth; attempt++)
        {
            triangle = Walk(x, z, hint, depth);
            if (triangle >= 0) break;
        }
        // Advancing the stamp lets the next search treat every face as unvisited without clearing
        // the array.
        _stamp++;
        if (_stamp == 0) // a wrap restarts the stamps
        {
            // Restart at 1, since cleared stamps are 0 and would otherwise read as visited.
            _stamp = 1;
            Array.Clear(_stamps);
        }
        return triangle;
    }

    private int Walk(int x, int z, int triangle, int depth)
    {
        if (triangle < 0) return -1;
        // A face already stamped is not tested again, but its neighbours are still walked.
        if (_stamps[triangle] != _stamp)
        {
            _stamps[triangle] = _stamp;
            if (Inside(triangle, x, z)) return triangle;
        }
        // depth counts rings of neighbours: Find's 4 reaches faces up to four steps from the hint.
        if (depth <= 0) return -1;
        for (int n = 3; n < 6; n++)
        {
            int result = Walk(x, z, _triangles[triangle * 6 + n], depth - 1);
            if (result >= 0) return result;
        }
        return -1;
    }

    public int Scan(int x, int z)
    {
        for (int i = 0; i < Count; i++) if (Inside(i, x, z)) return i;
        return -1;
    }

    private bool Inside(int triangle, int x, int z)
    {
        static int Edge(int fromX, int fromZ, int toX, int toZ, int px, int pz) =>
            (int)((short)(toZ - fromZ) * (long)(short)(px - fromX) - (long)(short)(toX - fromX) * (short)(pz - fromZ));
        var (ax, _, az) = Vertex(triangle, 0);
        var (bx, _, bz) = Vertex(triangle, 1);
        var (cx, _, cz) = Vertex(triangle, 2);
        // A point is inside when no edge value is negative. Points on an edge therefore count, and
        // faces must all share one winding.
        if (Edge(ax, az, bx, bz, x, z) < 0) return false;
        if (Edge(bx, bz, cx, cz, x, z) < 0) return false;
        return Edge(cx, cz, ax, az, x, z) >= 0;
    }

    /// <param name="triangle">-1 while ground tracking has yet to find a face.</param>
    public int PlaneHeight(int triangle, int x, int y, int z)
    {
        if (Count == 0 || triangle < 0) return y;
        return Height(triangle, x, y, z);
    }

    private int Height(int triangle, int x, int y, int z)
    {
        var (ax, ay, az) = Vertex(triangle, 0);
        var (bx, by, bz) = Vertex(triangle, 1);
        var (cx, cy, cz) = Vertex(triangle, 2);
        var (ux, uy, uz) = VectorNormal(bx - ax, by - ay, bz - az);
        var (vx, vy, vz) = VectorNormal(cx - ax, cy - ay, cz - az);
        // The edge vectors are normalized and crossed, the products shifted right 12.
        int a = (short)ux, b = (short)uy, c = (short)uz;
        int d = (short)vx, e = (short)vy, f = (short)vz;
        long nx = ((long)b * f - (long)c * e) >> 12;
        long ny = ((long)c * d - (long)a * f) >> 12;
        long nz = ((long)a * e - (long)b * d) >> 12;
        // A face whose normal has no vertical part returns 0, not the caller's y.
        if ((int)ny == 0) return 0;
        // This solves the plane for y. On a flat face nx and nz are 0, so the result is the first
        // vertex's height ay.
        int dot = -((x - ax) * (int)nx) - (z - az) * (int)nz;
        return (short)(ay + dot / (int)ny);
    }

    /// <summary>
    /// Normalizes a vector by an inverse-square-root table entry; a zero
    /// vector stays zero.
    /// </summary>
    internal static (int X, int Y, int Z) VectorNormal(int x, int y, int z)
    {
        // Each component is cut to 16 bits first.
        int a = (short)x, b = (short)y, c = (short)z;
        // checked throws OverflowException once the square passes the int range, as three
        // components near 32767 would.
        int square = checked(a * a + b * b + c * c);
        if (square == 0) return (0, 0, 0);
        // Shift the square by an even number of bits into the table's range,
        // take the inverse-root entry, and shift back by half of that.
        int lead = BitOperations.LeadingZeroCount((uint)square) & ~1;
        // The shift puts the top bit on bit 6 or 7, giving 64..255. For 0x1000 there are 19
        // leading zeros, so lead is 18, normalized is 0x1000 >> 6 = 64 (entry 0), and the shift
        // back is (31 − 18) / 2 = 6.
        int normalized = lead >= 24 ? square << lead - 24 : square >> 24 - lead;
        int entry = BattlingMath.InverseRootTable[normalized - 64];
        int shift = (31 - lead) / 2;
        return (a * entry >> shift, b * entry >> shift, c * entry >> shift);
    }
}
