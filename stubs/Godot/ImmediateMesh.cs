namespace Godot;

public partial class ImmediateMesh : Mesh
{
    public ImmediateMesh() { }
    public void ClearSurfaces() { }
    public void SurfaceAddVertex(Vector3 @vertex) { }
    public void SurfaceBegin(Mesh.PrimitiveType @primitive, Material @material = null) { }
    public void SurfaceEnd() { }
    public void SurfaceSetColor(Color @color) { }
    public void SurfaceSetNormal(Vector3 @normal) { }
    public void SurfaceSetUV(Vector2 @uV) { }
    public void SurfaceSetUV2(Vector2 @uV2) { }
}
