// The engine's stand-in (see stubs/README.md): a mesh keeps its surfaces (arrays, material, name)
// and answers its faces and bounds from them.
using System.Collections.Immutable;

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

    // Surfaces are replaced, never changed in place, so a shallow copy of the mesh stays apart
    // from its source.
    private ImmutableList<MeshSurface> _surfaces = ImmutableList<MeshSurface>.Empty;

    public Mesh() { }

    internal ImmutableList<MeshSurface> Surfaces
    {
        get
        {
            RenderingServer.Track(this);
            return _surfaces;
        }
        set => _surfaces = value;
    }

    public Aabb GetAabb()
    {
        var min = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
        var max = -min;
        foreach (MeshSurface surface in Surfaces)
        {
            foreach (Vector3 point in surface.Vertices)
            {
                min = new Vector3(Math.Min(min.X, point.X), Math.Min(min.Y, point.Y), Math.Min(min.Z, point.Z));
                max = new Vector3(Math.Max(max.X, point.X), Math.Max(max.Y, point.Y), Math.Max(max.Z, point.Z));
            }
        }
        return float.IsFinite(min.X) ? new Aabb(min, max - min) : default;
    }

    public Vector3[] GetFaces()
    {
        var faces = new List<Vector3>();
        foreach (MeshSurface surface in Surfaces)
        {
            if (surface.Primitive != PrimitiveType.Triangles) continue;
            Vector3[] vertices = surface.Vertices;
            if (surface.Arrays[(int)ArrayType.Index] is int[] indices)
            {
                for (int i = 0; i + 2 < indices.Length; i += 3)
                    faces.AddRange([vertices[indices[i]], vertices[indices[i + 1]], vertices[indices[i + 2]]]);
            }
            else faces.AddRange(vertices.AsSpan(0, vertices.Length - vertices.Length % 3));
        }
        return faces.ToArray();
    }

    public int GetSurfaceCount() => Surfaces.Count;

    public Godot.Collections.Array SurfaceGetArrays(int @surfIdx) =>
        InRange(@surfIdx) ? MeshSurface.ToGodot(Surfaces[@surfIdx].Arrays) : new Godot.Collections.Array();

    public Godot.Collections.Array<Godot.Collections.Array> SurfaceGetBlendShapeArrays(int @surfIdx)
    {
        var shapes = new Godot.Collections.Array<Godot.Collections.Array>();
        if (InRange(@surfIdx))
            foreach (object?[] shape in Surfaces[@surfIdx].BlendShapes) shapes.Add(MeshSurface.ToGodot(shape));
        return shapes;
    }

    public Material SurfaceGetMaterial(int @surfIdx) => InRange(@surfIdx) ? Surfaces[@surfIdx].Material : null;

    public void SurfaceSetMaterial(int @surfIdx, Material @material)
    {
        if (InRange(@surfIdx)) Surfaces = Surfaces.SetItem(@surfIdx, Surfaces[@surfIdx] with { Material = @material });
    }

    /// <summary>
    /// An index outside the surfaces is met quietly: the getters give an empty array, no blend
    /// shapes or null, and SurfaceSetMaterial does nothing, where the engine also prints an error
    /// for each.
    /// </summary>
    private protected bool InRange(int surface) => surface >= 0 && surface < Surfaces.Count;

    // Adds one surface from the given arrays (one slot per ArrayType); a surface without
    // vertices is refused, as the engine does.
    private protected void AddSurface(PrimitiveType primitive, Godot.Collections.Array arrays,
        IEnumerable<Godot.Collections.Array>? blendShapes, long flags, Material? material = null)
    {
        object?[] typed = MeshSurface.FromGodot(arrays, flags);
        if (typed[(int)ArrayType.Vertex] is null) return;
        object?[][] shapes = blendShapes?.Select(shape => MeshSurface.FromGodot(shape, flags)).ToArray() ?? [];
        Surfaces = Surfaces.Add(new MeshSurface(primitive, MeshSurface.FormatOf(typed, flags), typed, shapes, material, ""));
    }

    // The one surface of a primitive shape, rebuilt when its sizes change; its material stays.
    private protected void SetPrimitiveSurface(Vector3[] vertices, Vector3[] normals, Vector2[] uvs, int[] indices)
    {
        var typed = new object?[(int)ArrayType.Max];
        typed[(int)ArrayType.Vertex] = vertices;
        typed[(int)ArrayType.Normal] = normals;
        typed[(int)ArrayType.TexUV] = uvs;
        typed[(int)ArrayType.Index] = indices;
        Material? material = _surfaces.IsEmpty ? null : _surfaces[0].Material;
        _surfaces = [new MeshSurface(PrimitiveType.Triangles, MeshSurface.FormatOf(typed, 0), typed, [], material, "")];
    }
}

// One surface: its arrays held as plain typed arrays by ArrayType slot, which no one changes after
// they are stored.
internal sealed record MeshSurface(Mesh.PrimitiveType Primitive, long Format, object?[] Arrays,
    object?[][] BlendShapes, Material? Material, string Name)
{
    private const int Slots = (int)Mesh.ArrayType.Max;
    private const int TexUV2 = 5;
    private const long PresenceMask = (1L << Slots) - 1;
    private static readonly int[] CustomShifts = [13, 16, 19, 22];

    public Vector3[] Vertices => Arrays[(int)Mesh.ArrayType.Vertex] as Vector3[] ?? [];

    public static long FormatOf(object?[] arrays, long flags)
    {
        long format = flags & ~PresenceMask;
        for (int slot = 0; slot < Slots; slot++)
            if (arrays[slot] is not null) format |= 1L << slot;
        return format;
    }

    public static object?[] FromGodot(Godot.Collections.Array arrays, long flags)
    {
        var typed = new object?[Slots];
        for (int slot = 0; slot < Math.Min(Slots, arrays.Count); slot++)
        {
            Variant value = arrays[slot];
            if (value.VariantType == Variant.Type.Nil) continue;
            typed[slot] = slot switch
            {
                (int)Mesh.ArrayType.Vertex or (int)Mesh.ArrayType.Normal => value.AsVector3Array()?.ToArray(),
                (int)Mesh.ArrayType.Color => value.AsColorArray()?.ToArray(),
                (int)Mesh.ArrayType.TexUV or TexUV2 => value.AsVector2Array()?.ToArray(),
                (int)Mesh.ArrayType.Bones or (int)Mesh.ArrayType.Index => value.AsInt32Array()?.ToArray(),
                >= (int)Mesh.ArrayType.Custom0 and <= (int)Mesh.ArrayType.Custom3 when CustomFloats(flags, slot) == 0
                    => value.AsByteArray()?.ToArray(),
                _ => value.AsFloat32Array()?.ToArray(),
            };
        }
        return typed;
    }

    public static Godot.Collections.Array ToGodot(object?[] typed)
    {
        var arrays = new Godot.Collections.Array();
        foreach (object? array in typed)
        {
            arrays.Add(array switch
            {
                Vector3[] vectors => (Vector3[])vectors.Clone(),
                Vector2[] points => (Vector2[])points.Clone(),
                Color[] colours => (Color[])colours.Clone(),
                int[] numbers => (int[])numbers.Clone(),
                float[] values => (float[])values.Clone(),
                byte[] bytes => (byte[])bytes.Clone(),
                _ => default(Variant),
            });
        }
        return arrays;
    }

    // The attribute stream the renderer would hold: per vertex, colour as four bytes, UV and UV2
    // as two floats each, then each custom channel in its declared format.
    public static int AttributeStride(long format)
    {
        int stride = 0;
        foreach ((int _, int size) in AttributeLayout(format)) stride += size;
        return stride;
    }

    public static int AttributeOffset(long format, int slot)
    {
        int offset = 0;
        foreach ((int present, int size) in AttributeLayout(format))
        {
            if (present == slot) return offset;
            offset += size;
        }
        return 0;
    }

    public byte[] EncodeAttributes()
    {
        int count = Vertices.Length, stride = AttributeStride(Format);
        var data = new byte[count * stride];
        int offset = 0;
        foreach ((int slot, int size) in AttributeLayout(Format))
        {
            for (int vertex = 0; vertex < count; vertex++)
            {
                Span<byte> at = data.AsSpan(vertex * stride + offset, size);
                switch (Arrays[slot])
                {
                    case Color[] colours when vertex < colours.Length:
                        Color c = colours[vertex];
                        at[0] = ToByte(c.R); at[1] = ToByte(c.G); at[2] = ToByte(c.B); at[3] = ToByte(c.A);
                        break;
                    case Vector2[] points when vertex < points.Length:
                        WriteFloat(at, 0, points[vertex].X);
                        WriteFloat(at, 1, points[vertex].Y);
                        break;
                    case float[] values:
                        for (int i = 0; i < size / 4 && vertex * (size / 4) + i < values.Length; i++)
                            WriteFloat(at, i, values[vertex * (size / 4) + i]);
                        break;
                    case byte[] bytes when (vertex + 1) * size <= bytes.Length:
                        bytes.AsSpan(vertex * size, size).CopyTo(at);
                        break;
                }
            }
            offset += size;
        }
        return data;
    }

    // Reads the attribute stream back into the arrays, so later reads see what was written.
    public MeshSurface DecodeAttributes(byte[] data)
    {
        int count = Vertices.Length, stride = AttributeStride(Format);
        var arrays = (object?[])Arrays.Clone();
        int offset = 0;
        foreach ((int slot, int size) in AttributeLayout(Format))
        {
            object? decoded = slot switch
            {
                (int)Mesh.ArrayType.Color => new Color[count],
                (int)Mesh.ArrayType.TexUV or TexUV2 => new Vector2[count],
                _ => Arrays[slot] is byte[] ? new byte[count * size] : new float[count * (size / 4)],
            };
            for (int vertex = 0; vertex < count; vertex++)
            {
                ReadOnlySpan<byte> at = data.AsSpan(vertex * stride + offset, size);
                switch (decoded)
                {
                    case Color[] colours:
                        colours[vertex] = new Color(at[0] / 255f, at[1] / 255f, at[2] / 255f, at[3] / 255f);
                        break;
                    case Vector2[] points:
                        points[vertex] = new Vector2(ReadFloat(at, 0), ReadFloat(at, 1));
                        break;
                    case float[] values:
                        for (int i = 0; i < size / 4; i++) values[vertex * (size / 4) + i] = ReadFloat(at, i);
                        break;
                    case byte[] bytes:
                        at.CopyTo(bytes.AsSpan(vertex * size, size));
                        break;
                }
            }
            arrays[slot] = decoded;
            offset += size;
        }
        return this with { Arrays = arrays };
    }

    // Number of floats per vertex of a custom channel: R, RG, RGB or RGBA float formats give 1 to
    // 4; the byte and half formats give 0 and are held as bytes.
    private static int CustomFloats(long format, int slot)
    {
        long code = (format >> CustomShifts[slot - (int)Mesh.ArrayType.Custom0]) & 7;
        return code >= 4 ? (int)code - 3 : 0;
    }

    private static IEnumerable<(int Slot, int Size)> AttributeLayout(long format)
    {
        if ((format & (1L << (int)Mesh.ArrayType.Color)) != 0) yield return ((int)Mesh.ArrayType.Color, 4);
        if ((format & (1L << (int)Mesh.ArrayType.TexUV)) != 0) yield return ((int)Mesh.ArrayType.TexUV, 8);
        if ((format & (1L << TexUV2)) != 0) yield return (TexUV2, 8);
        for (int slot = (int)Mesh.ArrayType.Custom0; slot <= (int)Mesh.ArrayType.Custom3; slot++)
        {
            if ((format & (1L << slot)) == 0) continue;
            int floats = CustomFloats(format, slot);
            long code = (format >> CustomShifts[slot - (int)Mesh.ArrayType.Custom0]) & 7;
            yield return (slot, floats > 0 ? floats * 4 : code == 3 ? 8 : 4);
        }
    }

    private static byte ToByte(float value) => (byte)Math.Clamp(MathF.Round(value * 255f), 0f, 255f);

    private static void WriteFloat(Span<byte> at, int index, float value) =>
        System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(at[(index * 4)..], value);

    private static float ReadFloat(ReadOnlySpan<byte> at, int index) =>
        System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(at[(index * 4)..]);
}
