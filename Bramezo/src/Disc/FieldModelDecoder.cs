using System.Buffers.Binary;
using System.Collections.Generic;

namespace Bramezo.Disc;

/// <summary>The field models inside a scene section. A set is a count, then count 32-bit offsets to the models; each
/// model is one or more mesh blocks of vertices, optional morph shapes and primitive records.</summary>
public static class FieldModelDecoder
{
    /// <summary>The highest mesh record type the decoder accepts.</summary>
    public const int MaxMeshType = 16;

    /// <summary>The mesh record type of environment primitives: three vertex references and no command word.</summary>
    public const int EnvironmentMesh = 16;

    /// <summary>The size of one block header when a model lists several blocks.</summary>
    public const int BlockHeader = 56;

    /// <summary>A set section: a count, count 32-bit offsets, then count models.</summary>
    public static FieldModel[] DecodeSet(byte[] section)
    {
        // The section starts with a 32-bit model count, so four bytes are the least it can hold.
        if (section.Length < 4) throw new System.IO.InvalidDataException("Model section has no count.");
        int count = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(section);
        // The whole offset table must fit. For example, count 3 needs bytes 4..16 before any model
        // starts.
        if (count < 0 || 4 + count * 4 > section.Length)
            throw new System.IO.InvalidDataException($"Model section count {count} does not fit {section.Length} bytes.");
        // The extra slot holds the section end, so each model runs to the next offset and the last
        // one runs to the end.
        int[] offsets = new int[count + 1];
        for (int i = 0; i < count; i++)
            offsets[i] = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(section.AsSpan(4 + i * 4));
        offsets[count] = section.Length;
        FieldModel[] models = new FieldModel[count];
        for (int i = 0; i < count; i++)
        {
            // Offsets must rise and must not point into the offset table. Equal offsets give an
            // empty slice, which Decode rejects.
            if (offsets[i] < 4 + count * 4 || offsets[i + 1] < offsets[i] || offsets[i + 1] > section.Length)
                throw new System.IO.InvalidDataException($"Model {i} spans {offsets[i]:#x}..{offsets[i + 1]:#x}, outside its section.");
            // The slice is a new array, so every offset inside a model counts from that model's
            // first byte.
            try { models[i] = Decode(section[offsets[i]..offsets[i + 1]]); }
            catch (System.IO.InvalidDataException e) { throw new System.IO.InvalidDataException($"Model {i}: {e.Message}", e); }
        }
        return models;
    }

    /// <summary>One model from its bytes; singleBlock reads a bare block at offset zero without the count.</summary>
    public static FieldModel Decode(byte[] data, bool singleBlock = false)
    {
        if (data.Length < 4) throw new System.IO.InvalidDataException("Model has no block count.");
        int count = singleBlock ? 1 : System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data);
        // Several blocks sit after a 16-byte prefix at 56 bytes each, so count 2 needs 16 + 112 =
        // 128 bytes. A count of zero gives a model with no blocks.
        if (count < 0 || (singleBlock ? BlockHeader : 16 + count * BlockHeader) > data.Length)
            throw new System.IO.InvalidDataException($"Model block count {count} does not fit {data.Length} bytes.");
        FieldModelBlock[] blocks = new FieldModelBlock[count];
        for (int i = 0; i < count; i++)
        {
            try { blocks[i] = DecodeBlock(data, singleBlock ? 0 : 16 + i * BlockHeader); }
            catch (System.IO.InvalidDataException e) { throw new System.IO.InvalidDataException($"block {i}: {e.Message}", e); }
        }
        return new FieldModel { Blocks = blocks };
    }

    // One block: flags, vertex, primitive and record-group counts, then the vertex, normal, record, command and morph
    // offsets at +8..+28 and the bounds at +32.
    private static FieldModelBlock DecodeBlock(byte[] data, int header)
    {
        // These readers turn out-of-range reads into InvalidDataException. Offsets read as u32 at
        // 2^31 or above become negative after the cast and fail the o >= 0 test.
        ushort U16(int o) => o + 2 <= data.Length && o >= 0 ? System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(o))
            : throw new System.IO.InvalidDataException($"read at {o:#x} leaves the {data.Length}-byte model.");
        uint U32(int o) => o + 4 <= data.Length && o >= 0 ? System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(o))
            : throw new System.IO.InvalidDataException($"read at {o:#x} leaves the {data.Length}-byte model.");
        short S16(int o) => (short)U16(o);
        ushort flags = U16(header);
        int nv = U16(header + 2), np = U16(header + 4), extra = U16(header + 6);
        int verticesAt = (int)U32(header + 8), normalsAt = (int)U32(header + 12);
        int recordsAt = (int)U32(header + 16), defAt = (int)U32(header + 20), morphAt = (int)U32(header + 28);

        // Vertex records are eight bytes apart. Only the first three shorts are kept.
        short[] vertices = new short[nv * 3];
        for (int v = 0; v < nv; v++)
            for (int c = 0; c < 3; c++) vertices[v * 3 + c] = S16(verticesAt + v * 8 + c * 2);

        // The morph table: a u32 count, then twelve-byte entries holding a vertex count and the offset of that shape's
        // eight-byte records (three delta shorts and a target index).
        List<FieldMorph> morphs = new List<FieldMorph>();
        // A zero morph offset means the block has no shapes.
        if (morphAt != 0)
        {
            int count = (int)U32(morphAt);
            if (count > 64) throw new System.IO.InvalidDataException($"morph table lists {count} shapes.");
            for (int sh = 0; sh < count; sh++)
            {
                int n = (int)U32(morphAt + 4 + sh * 12), offset = (int)U32(morphAt + 8 + sh * 12);
                if (n > 65535) throw new System.IO.InvalidDataException($"morph {sh} lists {n} vertices.");
                int[] targets = new int[n];
                short[] deltas = new short[n * 3];
                for (int v = 0; v < n; v++)
                {
                    for (int c = 0; c < 3; c++) deltas[v * 3 + c] = S16(offset + v * 8 + c * 2);
                    targets[v] = U16(offset + v * 8 + 6);
                    // Every morph target must name an existing vertex, or the shape would move
                    // nothing real.
                    if (targets[v] >= nv) throw new System.IO.InvalidDataException($"morph {sh} moves vertex {targets[v]} of {nv}.");
                }
                morphs.Add(new FieldMorph(targets, deltas));
            }
        }

        // Mesh records: each group is a type byte and a primitive count halfword. Polygon primitives take their GPU
        // command (and UV words) from the second stream, where c4/c8 words set the column and row state instead.
        bool separateNormals = normalsAt != verticesAt;
        List<FieldPrimitive> primitives = new List<FieldPrimitive>(np);
        int o = recordsAt, normalOffset = defAt, type = 0, remaining = 0, rows = 0, columns = 0, maxVertex = -1;
        // The loop ends only when the current group is used up and no group headers remain. A
        // group that lists zero primitives is skipped.
        while (remaining != 0 || extra != 0)
        {
            if (remaining == 0)
            {
                if (data.Length <= o || o < 0) throw new System.IO.InvalidDataException($"mesh record at {o:#x} leaves the model.");
                // A group header is four bytes: the type byte, one unused byte, then the primitive
                // count.
                type = data[o]; remaining = U16(o + 2); o += 4; extra--;
                if (type > MaxMeshType) throw new System.IO.InvalidDataException($"mesh record type {type:#x} is beyond the kernel's 17 records (8004fe50).");
            }
            else if (type == EnvironmentMesh)
            { // Environment primitives: three vertex indices in an eight-byte record and fixed packet words.
                ushort first = U16(o), second = U16(o + 2), third = U16(o + 4);
                o += 8; remaining--;
                if (first >= nv || second >= nv || third >= nv)
                    throw new System.IO.InvalidDataException($"environment primitive vertex index beyond {nv}.");
                maxVertex = System.Math.Max(maxVertex, System.Math.Max(first, System.Math.Max(second, third)));
                primitives.Add(new FieldPrimitive(type, 3, true, false, false, true, true, first, second, third, 0, 0, 0, 0, 0, 0, 0, 0, 0,
                    138, 30720, 620756992u));
            }
            else
            {
                // Command words come from their own cursor starting at defAt, separate from the
                // record cursor o.
                uint command = U32(normalOffset); normalOffset += 4;
                // The 0xEC mask drops bits 0x01, 0x02 and 0x10, which are kept as flags below. For
                // example, 0x3E masks to 0x2C, a four-vertex polygon with UVs.
                int gpu = (int)(command >> 24), kind = gpu & 0xEC;
                // State words use up a command word but no record and no primitive count. Their
                // column and row values stay for all later primitives, even across groups.
                if (kind == 0xC4) { columns = (int)command & 0xFFFF; continue; }
                if (kind == 0xC8) { rows = (int)command & 0xFFFF; continue; }
                if (kind is not (0x20 or 0x24 or 0x28 or 0x2c))
                    throw new System.IO.InvalidDataException($"mesh type {type:#x} command word {command:#010x}: GPU code {gpu:#04x} is not a polygon (0x20-0x3f) or a c4/c8 state word.");
                bool four = (kind & 8) != 0, uv = (kind & 4) != 0;
                int vertexCount = four ? 4 : 3;
                // Four indices are always read. A triangle's fourth index is read but neither
                // checked nor stored.
                ushort first = U16(o), second = U16(o + 2), third = U16(o + 4), fourth = U16(o + 6);
                o += 8; remaining--;
                if (first >= nv || second >= nv || third >= nv || (four && fourth >= nv))
                    throw new System.IO.InvalidDataException($"primitive {primitives.Count} vertex index beyond {nv}.");
                // && binds tighter than ||, so only blocks with flag 16 and their own normals, or
                // mesh types with bit 2, extend the normal count.
                if ((flags & 16) != 0 && separateNormals || (type & 2) != 0)
                    maxVertex = System.Math.Max(maxVertex, System.Math.Max(System.Math.Max(first, second), System.Math.Max(third, four ? fourth : (ushort)0)));
                var raw = new byte[8];
                if (uv)
                {
                    if (normalOffset < 0 || normalOffset + (four ? 8 : 4) > data.Length) throw new System.IO.InvalidDataException($"UV words at {normalOffset:#x} leave the model.");
                    if (four) { data.AsSpan(normalOffset, 8).CopyTo(raw); normalOffset += 8; }
                    else { data.AsSpan(normalOffset, 4).CopyTo(raw); raw[4] = (byte)command; raw[5] = (byte)(command >> 8); normalOffset += 4; }
                }
                primitives.Add(new FieldPrimitive(type, vertexCount, uv, (gpu & 0x02) != 0, (gpu & 0x10) != 0, (gpu & 0x01) != 0, false, first, second, third, four ? fourth : (ushort)0,
                    raw[0], raw[1], raw[2], raw[3], raw[4], raw[5], raw[6], raw[7], columns, rows, command));
            }
        }
        // The primitives found must match the header count, so records outside the groups are
        // caught.
        if (primitives.Count != np)
            throw new System.IO.InvalidDataException($"mesh records hold {primitives.Count} primitives; the header says {np}.");

        // Normals are read up to the highest vertex index the primitives above marked.
        short[] normals = new short[(maxVertex + 1) * 3];
        for (int v = 0; v <= maxVertex; v++)
            for (int c = 0; c < 3; c++) normals[v * 3 + c] = S16(normalsAt + v * 8 + c * 2);
        return new FieldModelBlock
        {
            Flags = flags, Vertices = vertices, Normals = normals, SeparateNormals = separateNormals, Morphs = [.. morphs], Primitives = [.. primitives],
            BoundMin = (S16(header + 32), S16(header + 34), S16(header + 36)),
            BoundMax = (S16(header + 40), S16(header + 42), S16(header + 44)),
        };
    }
}
