namespace Bramezo.Disc;

/// <summary>One field model: its mesh blocks.</summary>
public sealed record FieldModel { public required FieldModelBlock[] Blocks; }

/// <summary>One model block: the flags word, three shorts per vertex, the normals, the primitive records, the morph
/// shapes and the bounds.</summary>
public sealed record FieldModelBlock
{
    public required int Flags;
    public required short[] Vertices;
    /// <summary>
    /// Holds three shorts per vertex up to the highest marked index, so it can be shorter than
    /// Vertices or empty.
    /// </summary>
    public required short[] Normals;
    public required bool SeparateNormals;
    public required FieldMorph[] Morphs;
    /// <summary>
    /// Polygon records carry the column and row state in U4 and V4. Triangle records store 0 in V3.
    /// </summary>
    public required FieldPrimitive[] Primitives;
    public required (short X, short Y, short Z) BoundMin, BoundMax;
}

/// <summary>One primitive record: three or four vertex indices, its UV bytes, the column and row state and the GPU
/// command word.</summary>
public record FieldPrimitive(int MeshType, int VertexCount, bool Uv, bool Semitransparent, bool Raw, bool Textured,
    bool Environment, int V0, int V1, int V2, int? V3, byte U0, byte V0T, byte U1, byte V1T,
    byte U2, byte V2T, byte U3, byte V3T, int U4, int V4 = 0, uint CommandWord = 0,
    bool PreviousNormals = false);

/// <summary>A morph shape and its vertex targets.</summary>
public sealed record FieldMorph(int[] Vertices, short[] Deltas);
