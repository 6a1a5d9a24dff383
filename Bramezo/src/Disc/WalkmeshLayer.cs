using Bramezo.Battling;

namespace Bramezo.Disc;

/// <summary>One layer of a field walkmesh: its triangles and the positions they index, three axes per vertex.</summary>
public sealed class WalkmeshLayer
{
    public required WalkmeshTriangle[] Triangles { get; init; }
    public required short[] Vertices { get; init; }
    public int VertexCount => Vertices.Length / 3;

    /// <summary>A face's plane normal - the cross of its two edges from the first vertex, each edge normalised first.</summary>
    public (int X, int Y, int Z) Normal(int triangle)
    {
        var t = Triangles[triangle];
        return PlaneNormal(Vertices, t.A, t.B, t.C);
    }

    public static (int X, int Y, int Z) PlaneNormal(short[] vertices, int a, int b, int c)
    {
        BattlingVector Edge(int to)
        {
            BattlingMath.Normalize(
                vertices[to * 3] - vertices[a * 3], vertices[to * 3 + 1] - vertices[a * 3 + 1], vertices[to * 3 + 2] - vertices[a * 3 + 2], out BattlingDirection direction);
            return new BattlingVector(direction.X, direction.Y, direction.Z);
        }
        var cross = BattlingMath.OuterProduct12(Edge(b), Edge(c));
        return (cross.X, cross.Y, cross.Z);
    }

    /// <summary>A vertex's two horizontal axes packed into one word, X high and Z low.</summary>
    public int Packed(int vertex) => Pack(Vertices[vertex * 3], Vertices[vertex * 3 + 2]);
    public static int Pack(int x, int z) => (x << 16) + z;

    /// <summary>The first triangle whose vertical projection holds the point - every side's NormalClip non-negative - and its height there; -1 when none does.</summary>
    public int Surface(int x, int z, out int height)
    {
        // The point is packed the same way as the corners so NormalClip gets all three in one
        // form.
        int point = Pack(x, z);
        // Triangles are tried in order and the first match wins, so array order decides where
        // projections overlap.
        for (int triangle = 0; triangle < Triangles.Length; triangle++)
        {
            var t = Triangles[triangle];
            int a = Packed(t.A), b = Packed(t.B), c = Packed(t.C);
            if (BattlingMath.NormalClip(a, b, point) >= 0 && BattlingMath.NormalClip(b, c, point) >= 0 && BattlingMath.NormalClip(c, a, point) >= 0)
            {
                height = Height(triangle, x, z);
                return triangle;
            }
        }
        // The height is 0 when no triangle holds the point, so callers must check for -1 first.
        height = 0;
        return -1;
    }

    /// <summary>The height of a triangle's plane over a horizontal point.</summary>
    public int Height(int triangle, int x, int z)
    {
        var t = Triangles[triangle];
        return PlaneHeight(Vertices, t.A, t.B, t.C, x, z);
    }

    public static int PlaneHeight(short[] vertices, int a, int b, int c, int x, int z)
    {
        var (vx, vy, vz) = PlaneNormal(vertices, a, b, c);
        // A vertical face has no single height over a point, and dividing by zero would throw.
        if (vy == 0)
            return 0;
        int anchorX = vertices[a * 3], anchorY = vertices[a * 3 + 1], anchorZ = vertices[a * 3 + 2];
        // From the plane equation: height = anchorY - (vx*dx + vz*dz) / vy, with x and z wrapped
        // to 16 bits like the vertices. A flat face has vx and vz of 0 and gives anchorY
        // everywhere.
        int fraction = -(vx * ((short)x - anchorX)) - vz * ((short)z - anchorZ);
        // int.MinValue / -1 throws in C#, so that case keeps the dividend. The result is then cut
        // to 16 bits.
        return (short)(anchorY + (fraction == int.MinValue && vy == -1 ? fraction : fraction / vy));
    }
}
