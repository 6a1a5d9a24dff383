// The engine's stand-in (see stubs/README.md): a camera looking down its -Z axis; its lens
// (perspective, orthogonal or offset frustum, fitted to the viewport's shape) answers where points
// land on screen and back.
namespace Godot;

public partial class Camera3D : Node3D
{
    public enum ProjectionType : long
    {
        Perspective = 0,
        Orthogonal = 1,
        Frustum = 2,
    }

    public enum KeepAspectEnum : long
    {
        Height = 1,
    }

    public Camera3D() { }

    public CameraAttributes Attributes { get; set; }
    public uint CullMask { get; set; } = 1048575;
    public bool Current { get; set; }
    public float Far { get; set; } = 4000f;
    public float Fov { get; set; } = 75f;
    public Vector2 FrustumOffset { get; set; }

    // The lens as a matrix taking camera space to clip space (see Columns). Projection offers no
    // way yet to be built from its columns, so this answers the default for now.
    public Projection GetCameraProjection()
    {
        var (x, y, z, w) = Columns();
        return new Projection(x, y, z, w);
    }

    // The global transform moved by the horizontal and vertical offsets.
    public Transform3D GetCameraTransform()
    {
        Transform3D transform = GlobalTransform;
        transform.Origin += transform.Basis.X * HOffset + transform.Basis.Y * VOffset;
        return transform;
    }

    public float HOffset { get; set; }

    // Behind means closer along the view direction than the near plane.
    public bool IsPositionBehind(Vector3 @worldPoint) => -(GetCameraTransform().AffineInverse() * @worldPoint).Z < Near;

    public Camera3D.KeepAspectEnum KeepAspect { get; set; } = KeepAspectEnum.Height;
    public float Near { get; set; } = 0.05f;
    public Camera3D.ProjectionType Projection { get; set; }

    // The point zDepth in front of the camera that shows at screenPoint (in viewport pixels).
    public Vector3 ProjectPosition(Vector2 @screenPoint, float @zDepth)
    {
        Vector2 size = ViewSize();
        Lens lens = CurrentLens(size);
        float u = @screenPoint.X / size.X, v = 1f - @screenPoint.Y / size.Y;
        var onNear = new Vector3(lens.Left + u * (lens.Right - lens.Left), lens.Bottom + v * (lens.Top - lens.Bottom), -lens.Near);
        Vector3 local = Projection == ProjectionType.Orthogonal
            ? new Vector3(onNear.X, onNear.Y, -@zDepth)
            : onNear * (@zDepth / lens.Near);
        return GetCameraTransform() * local;
    }

    public void SetFrustum(float @size, Vector2 @offset, float @zNear, float @zFar)
    {
        Projection = ProjectionType.Frustum;
        Size = @size;
        FrustumOffset = @offset;
        Near = @zNear;
        Far = @zFar;
    }

    public float Size { get; set; } = 1f;

    // Where worldPoint shows in the viewport, in pixels from its top left.
    public Vector2 UnprojectPosition(Vector3 @worldPoint)
    {
        Vector2 size = ViewSize();
        Lens lens = CurrentLens(size);
        Vector3 local = GetCameraTransform().AffineInverse() * @worldPoint;
        // Onto the near plane, then across it.
        Vector3 onNear = Projection == ProjectionType.Orthogonal ? local : local * (lens.Near / -local.Z);
        float u = (onNear.X - lens.Left) / (lens.Right - lens.Left), v = (onNear.Y - lens.Bottom) / (lens.Top - lens.Bottom);
        return new Vector2(u * size.X, (1f - v) * size.Y);
    }

    public float VOffset { get; set; }

    // The near plane's edges in camera space.
    private readonly record struct Lens(float Left, float Right, float Bottom, float Top, float Near);

    private Lens CurrentLens(Vector2 size)
    {
        float aspect = size.X / size.Y;
        bool keepHeight = KeepAspect == KeepAspectEnum.Height;
        float half = Projection == ProjectionType.Perspective
            ? Near * MathF.Tan(Fov * MathF.PI / 360f)
            : Size / 2f;
        float halfHeight = keepHeight ? half : half / aspect, halfWidth = keepHeight ? half * aspect : half;
        Vector2 offset = Projection == ProjectionType.Frustum ? FrustumOffset : Vector2.Zero;
        return new Lens(offset.X - halfWidth, offset.X + halfWidth, offset.Y - halfHeight, offset.Y + halfHeight, Near);
    }

    // The clip matrix's columns for the current lens, in the OpenGL convention (depth -1 to 1).
    private (Vector4 X, Vector4 Y, Vector4 Z, Vector4 W) Columns()
    {
        Lens lens = CurrentLens(ViewSize());
        float width = lens.Right - lens.Left, height = lens.Top - lens.Bottom, depth = Far - lens.Near;
        if (Projection == ProjectionType.Orthogonal)
        {
            return (new Vector4(2f / width, 0f, 0f, 0f), new Vector4(0f, 2f / height, 0f, 0f), new Vector4(0f, 0f, -2f / depth, 0f),
                new Vector4(-(lens.Right + lens.Left) / width, -(lens.Top + lens.Bottom) / height, -(Far + lens.Near) / depth, 1f));
        }
        return (new Vector4(2f * lens.Near / width, 0f, 0f, 0f), new Vector4(0f, 2f * lens.Near / height, 0f, 0f),
            new Vector4((lens.Right + lens.Left) / width, (lens.Top + lens.Bottom) / height, -(Far + lens.Near) / depth, -1f),
            new Vector4(0f, 0f, -2f * Far * lens.Near / depth, 0f));
    }

    private Vector2 ViewSize()
    {
        Vector2 size = GetViewport()?.GetVisibleRect().Size ?? Vector2.Zero;
        return size.X > 0f && size.Y > 0f ? size : new Vector2(1f, 1f);
    }
}
