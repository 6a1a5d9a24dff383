/*
 * Draws a line-only ellipsoid as a debug overlay. One unshaded, non-shadow-casting mesh node is
 * created under the parent on the first Show, and later calls regenerate only its line mesh. Show,
 * Hide and Dispose work on that single node.
 */
using Godot;

namespace CalnoDex.Models;

/// <summary>Debug-only ellipsoid wire shell.</summary>
public sealed class WireframeEllipsoid
{
    private MeshInstance3D? _node;

    public bool Visible => _node is { Visible: true };

    public void Hide()
    {
        if (_node != null) { _node.Visible = false; }
    }

    public void Show(
        Node parent,
        Transform3D space,
        Vector3 centre,
        float yawRadians,
        Vector3 radii,
        Color colour,
        int meridians = 4,
        int steps = 32)
    {
        // The parent and colour are applied only when the node is created, so later calls with
        // another parent or colour do not change them.
        if (_node == null)
        {
            _node = new MeshInstance3D
            {
                Name = "WireframeEllipsoid",
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                MaterialOverride = new StandardMaterial3D
                {
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    AlbedoColor = colour,
                    RenderPriority = 100,
                },
            };
            parent.AddChild(_node);
        }
        var mesh = new ImmediateMesh();
        Basis turn = new(Vector3.Up, yawRadians);
        // The point is rotated about the local up axis around the centre, then placed by the given
        // space transform.
        Godot.Vector3 Point(float lon, float lat)
        {
            var local = centre + turn * new Vector3(
                radii.X * Mathf.Cos(lat) * Mathf.Cos(lon),
                radii.Y * Mathf.Sin(lat),
                radii.Z * Mathf.Cos(lat) * Mathf.Sin(lon));
            return space * local;
        }
        mesh.SurfaceBegin(Mesh.PrimitiveType.Lines);
        // Each meridian is a full circle through both poles, so spreading their longitudes over
        // half a turn covers the whole shell. The defaults give four meridians 45° apart.
        for (int i = 0; i < meridians; i++)
        {
            float lon = i * Mathf.Pi / meridians;
            for (int s = 0; s < steps; s++)
            {
                // Each pair of vertices forms one line segment, giving steps segments per circle.
                mesh.SurfaceAddVertex(Point(lon, s * Mathf.Tau / steps));
                mesh.SurfaceAddVertex(Point(lon, (s + 1) * Mathf.Tau / steps));
            }
        }
        // There are five latitude rings, at −60°, −30°, 0°, 30° and 60°. With the defaults, the
        // mesh has 4·32·2 + 5·32·2 = 576 vertices.
        for (int level = -2; level <= 2; level++)
        {
            float lat = level * Mathf.Pi / 6f;
            for (int s = 0; s < steps; s++)
            {
                mesh.SurfaceAddVertex(Point(s * Mathf.Tau / steps, lat));
                mesh.SurfaceAddVertex(Point((s + 1) * Mathf.Tau / steps, lat));
            }
        }
        mesh.SurfaceEnd();
        _node.Mesh = mesh;
        _node.Visible = true;
    }

    public void Dispose()
    {
        _node?.QueueFree();
        _node = null;
    }
}
