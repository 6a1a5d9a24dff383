/*
 * Plain data types for a field model: a model holds blocks, and each block holds flat vertex and
 * normal arrays, morph sets and primitives whose corners refer to vertices and texture
 * coordinates.
 */
namespace Bramezo.Disc;

public readonly record struct FieldPrimitive(
    int MeshType,
    int Corners,
    bool Textured,
    bool SemiTransparent,
    bool Gouraud,
    bool RawTexture,
    bool Environment,
    ushort I0, ushort I1, ushort I2, ushort I3,
    byte U0, byte V0, byte U1, byte V1, byte U2, byte V2, byte U3, byte V3,
    int TexturePage, int Clut, uint Command)
{
    /// <summary>
    /// PacketIndex is -1 unless an initializer sets it.
    /// </summary>
    public int PacketIndex { get; init; } = -1;

    /// <summary>
    /// Any corner other than 0, 1 or 2 returns I3, including negative values. Uv follows the same
    /// rule.
    /// </summary>
    public ushort Index(int corner) => corner switch { 0 => I0, 1 => I1, 2 => I2, _ => I3 };
    public (byte U, byte V) Uv(int corner) => corner switch
    {
        0 => (U0, V0), 1 => (U1, V1), 2 => (U2, V2), _ => (U3, V3),
    };
}

public sealed record FieldMorph(int[] VertexIndices, short[] Offsets);

public sealed class FieldModelBlock
{
    public required ushort Flags { get; init; }
    public required short[] Vertices { get; init; }
    public required short[] Normals { get; init; }
    public required bool SeparateNormals { get; init; }
    public required FieldMorph[] Morphs { get; init; }
    public required FieldPrimitive[] Primitives { get; init; }
    public (short X, short Y, short Z) BoundMin { get; init; }
    public (short X, short Y, short Z) BoundMax { get; init; }

    /// <summary>
    /// Vertices is read as X, Y, Z triples, so 12 shorts give 4 vertices. Integer division drops a
    /// partial trailing triple.
    /// </summary>
    public int VertexCount => Vertices.Length / 3;
}

public sealed class FieldModel
{
    public required FieldModelBlock[] Blocks { get; init; }
}
