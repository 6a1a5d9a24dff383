namespace Godot;

public partial class Mesh : Resource
{
    public enum PrimitiveType : long
    {
        Lines = 1,
        Triangles = 3,
    }

    public enum ArrayType : long
    {
        Vertex = 0,
        Normal = 1,
        Tangent = 2,
        Color = 3,
        TexUV = 4,
        Custom0 = 6,
        Custom1 = 7,
        Custom2 = 8,
        Custom3 = 9,
        Bones = 10,
        Weights = 11,
        Index = 12,
        Max = 13,
    }

    public enum ArrayCustomFormat : long
    {
        RgbFloat = 6,
        RgbaFloat = 7,
    }

    [System.Flags]
    public enum ArrayFormat : long
    {
        FormatCustom0 = 64,
        FormatCustom3 = 512,
        FormatBones = 1024,
        FormatCustom0Shift = 13,
        FormatCustom1Shift = 16,
        FormatCustom2Shift = 19,
        FormatCustom3Shift = 22,
        FormatCustomMask = 7,
        FlagCompressAttributes = 536870912,
    }

    public enum BlendShapeMode : long
    {
        Relative = 1,
    }

    public Aabb GetAabb() => default!;
    public Vector3[] GetFaces() => default!;
    public int GetSurfaceCount() => default!;
    public Godot.Collections.Array SurfaceGetArrays(int @surfIdx) => default!;
    public Godot.Collections.Array<Godot.Collections.Array> SurfaceGetBlendShapeArrays(int @surfIdx) => default!;
    public Material SurfaceGetMaterial(int @surfIdx) => default!;
    public void SurfaceSetMaterial(int @surfIdx, Material @material) { }
    public Mesh() { }
}
