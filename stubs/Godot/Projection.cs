// The engine's stand-in (see stubs/README.md): a 4x4 projection matrix as Godot's cameras report it.
namespace Godot;

// Columns X, Y, Z and W, built the OpenGL way: view space looks down -Z, and clip depth is -1 at
// the near plane and 1 at the far one.
public partial struct Projection : IEquatable<Projection>
{
    public Vector4 X;
    public Vector4 Y;
    public Vector4 Z;
    public Vector4 W;

    public Projection(Vector4 x, Vector4 y, Vector4 z, Vector4 w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }

    // fovyDegrees is the vertical field of view and aspect is width / height. With flipFov the
    // angle is the horizontal field of view instead.
    public static Projection CreatePerspective(
        float fovyDegrees, float aspect, float zNear, float zFar, bool flipFov = false)
    {
        float halfHeight = zNear * MathF.Tan(Mathf.DegToRad(fovyDegrees) / 2f);
        if (flipFov)
            halfHeight /= aspect;
        float halfWidth = halfHeight * aspect;
        return CreateFrustum(-halfWidth, halfWidth, -halfHeight, halfHeight, zNear, zFar);
    }

    // size is the height of the view (its width with flipFov); aspect is width / height.
    public static Projection CreateOrthogonalAspect(
        float size, float aspect, float zNear, float zFar, bool flipFov = false)
    {
        float width = flipFov ? size : size * aspect;
        float height = width / aspect;
        return CreateOrthogonal(-width / 2f, width / 2f, -height / 2f, height / 2f, zNear, zFar);
    }

    // As CreateOrthogonalAspect's size and aspect, for the near plane of a perspective frustum
    // whose centre is shifted by offset.
    public static Projection CreateFrustumAspect(
        float size, float aspect, Vector2 offset, float zNear, float zFar, bool flipFov = false)
    {
        float width = flipFov ? size : size * aspect;
        float height = width / aspect;
        return CreateFrustum(-width / 2f + offset.X, width / 2f + offset.X,
            -height / 2f + offset.Y, height / 2f + offset.Y, zNear, zFar);
    }

    // A perspective projection whose near plane spans left..right and bottom..top.
    private static Projection CreateFrustum(
        float left, float right, float bottom, float top, float zNear, float zFar)
    {
        float width = right - left, height = top - bottom, depth = zFar - zNear;
        return new Projection(
            new Vector4(2f * zNear / width, 0f, 0f, 0f),
            new Vector4(0f, 2f * zNear / height, 0f, 0f),
            new Vector4((right + left) / width, (top + bottom) / height, -(zFar + zNear) / depth, -1f),
            new Vector4(0f, 0f, -2f * zFar * zNear / depth, 0f));
    }

    private static Projection CreateOrthogonal(
        float left, float right, float bottom, float top, float zNear, float zFar)
    {
        float width = right - left, height = top - bottom, depth = zFar - zNear;
        return new Projection(
            new Vector4(2f / width, 0f, 0f, 0f),
            new Vector4(0f, 2f / height, 0f, 0f),
            new Vector4(0f, 0f, -2f / depth, 0f),
            new Vector4(-(right + left) / width, -(top + bottom) / height, -(zFar + zNear) / depth, 1f));
    }

    // Gauss-Jordan elimination with partial pivoting, in doubles.
    public readonly Projection Inverse()
    {
        var m = new double[4, 8];
        for (int row = 0; row < 4; row++)
        {
            for (int column = 0; column < 4; column++)
                m[row, column] = this[column, row];
            m[row, row + 4] = 1.0;
        }
        for (int pivot = 0; pivot < 4; pivot++)
        {
            int best = pivot;
            for (int row = pivot + 1; row < 4; row++)
                if (Math.Abs(m[row, pivot]) > Math.Abs(m[best, pivot]))
                    best = row;
            for (int column = 0; column < 8; column++)
                (m[pivot, column], m[best, column]) = (m[best, column], m[pivot, column]);
            double scale = 1.0 / m[pivot, pivot];
            for (int column = 0; column < 8; column++)
                m[pivot, column] *= scale;
            for (int row = 0; row < 4; row++)
            {
                if (row == pivot)
                    continue;
                double factor = m[row, pivot];
                for (int column = 0; column < 8; column++)
                    m[row, column] -= factor * m[pivot, column];
            }
        }
        var inverse = new Projection();
        for (int row = 0; row < 4; row++)
            for (int column = 0; column < 4; column++)
                inverse[column, row] = (float)m[row, column + 4];
        return inverse;
    }

    public static Vector4 operator *(Projection proj, Vector4 vector) =>
        proj.X * vector.X + proj.Y * vector.Y + proj.Z * vector.Z + proj.W * vector.W;

    public static bool operator ==(Projection left, Projection right) => left.Equals(right);
    public static bool operator !=(Projection left, Projection right) => !left.Equals(right);

    public readonly bool Equals(Projection other) => X == other.X && Y == other.Y && Z == other.Z && W == other.W;
    public override readonly bool Equals(object? obj) => obj is Projection other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z, W);

    public override readonly string ToString() => $"{X}\n{Y}\n{Z}\n{W}";

    // Element by column and row.
    private float this[int column, int row]
    {
        readonly get
        {
            Vector4 c = column switch { 0 => X, 1 => Y, 2 => Z, _ => W };
            return row switch { 0 => c.X, 1 => c.Y, 2 => c.Z, _ => c.W };
        }
        set
        {
            ref Vector4 c = ref X;
            switch (column)
            {
                case 1: c = ref Y; break;
                case 2: c = ref Z; break;
                case 3: c = ref W; break;
            }
            switch (row)
            {
                case 0: c.X = value; break;
                case 1: c.Y = value; break;
                case 2: c.Z = value; break;
                default: c.W = value; break;
            }
        }
    }
}
