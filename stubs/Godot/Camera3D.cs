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
    public uint CullMask { get; set; }
    public bool Current { get; set; }
    public float Far { get; set; }
    public float Fov { get; set; }
    public Vector2 FrustumOffset { get; set; }
    public Projection GetCameraProjection() => default!;
    public Transform3D GetCameraTransform() => default!;
    public float HOffset { get; set; }
    public bool IsPositionBehind(Vector3 @worldPoint) => default!;
    public Camera3D.KeepAspectEnum KeepAspect { get; set; }
    public float Near { get; set; }
    public Camera3D.ProjectionType Projection { get; set; }
    public Vector3 ProjectPosition(Vector2 @screenPoint, float @zDepth) => default!;
    public void SetFrustum(float @size, Vector2 @offset, float @zNear, float @zFar) { }
    public float Size { get; set; }
    public Vector2 UnprojectPosition(Vector3 @worldPoint) => default!;
    public float VOffset { get; set; }
}
