/*
 * Decodes a TMD model into TmdObject values and converts one object into a FieldModel. Decode
 * checks the 12-byte header and the 28-byte object table. DecodeObject then reads each object's
 * vertex and normal tables and walks its variable-length primitive packets, each a 4-byte header
 * whose word count bounds the body given to Primitive. Primitive chooses the body layout from the
 * mode's top three bits and the flag bits, and rejects a body whose length differs from that
 * layout. ToFieldModel keeps only polygons, spreads triangles over four corner slots, and counts
 * the other primitives as skipped.
 */
namespace Bramezo.Disc;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Kind, Mode and Flag are kept as decoded; every shading property below is derived from them when
/// read.
/// </summary>
public sealed class TmdPrimitive
{
    public required TmdPrimitiveKind Kind { get; init; }

    /// The full mode byte.
    public required int Mode { get; init; }

    /// <summary>
    /// Low three bits of the packet's flag byte; Primitive rejects any higher bit.
    /// </summary>
    public required int Flag { get; init; }

    /// Vertex count: one for sprites, two for lines, three or four for polygons.
    public required int Corners { get; init; }

    /// <summary>
    /// Indices into the owning object's vertex table, Corners entries long; DecodeObject checks
    /// that each is below the vertex count.
    /// </summary>
    public required ushort[] Vertices { get; init; }

    /// Normal indices; empty for unlit polygons, lines and sprites.
    public required ushort[] Normals { get; init; }

    /// RGB per colour; empty for sprites.
    public required byte[] Colors { get; init; }

    /// U,V per vertex; empty for untextured polygons and lines, one pair for sprites.
    public required byte[] Uv { get; init; }

    /// <summary>
    /// Raw CLUT halfword from the packet; 0 for untextured polygons and lines.
    /// </summary>
    public int Clut { get; init; }

    /// <summary>
    /// Raw texture page halfword; ToFieldModel may rewrite bits 5-6 of its copy.
    /// </summary>
    public int TexturePage { get; init; }

    /// <summary>
    /// Sprite size in pixels: 1, 8 or 16 from the mode's size bits, or read from the packet when
    /// those bits are 0. It is 0 for polygons and lines.
    /// </summary>
    public int SpriteWidth { get; init; }

    public int SpriteHeight { get; init; }

    /// <summary>
    /// Flag bit 0 clear; only polygons with this bit clear carry normals.
    /// </summary>
    public bool Lit => (Flag & 1) == 0;

    public bool DoubleSided => (Flag & 2) != 0;

    public bool Gradation => (Flag & 4) != 0;

    /// <summary>
    /// Mode bit 4. For lines it selects two colours; for sprites it is the high size bit, so it
    /// does not mean shading there.
    /// </summary>
    public bool Gouraud => (Mode & 0x10) != 0;

    /// <summary>
    /// Mode bit 3; for sprites this is the low size bit.
    /// </summary>
    public bool Quad => (Mode & 0x08) != 0;

    /// Sprites are always textured.
    public bool Textured => Kind == TmdPrimitiveKind.Sprite ||
        (Kind == TmdPrimitiveKind.Polygon && (Mode & 0x04) != 0);

    public bool SemiTransparent => (Mode & 0x02) != 0;

    public bool RawTexture => (Mode & 0x01) != 0;
}

/// <summary>
/// Vertices and Normals keep x,y,z per entry; the fourth halfword of each 8-byte file record is
/// dropped.
/// </summary>
public sealed class TmdObject
{
    /// x,y,z per vertex.
    public required short[] Vertices { get; init; }

    /// <summary>
    /// x,y,z per normal; empty when the object's normal count is 0.
    /// </summary>
    public required short[] Normals { get; init; }

    /// <summary>
    /// In packet order, so an index here is the packet index used by ToFieldModel.
    /// </summary>
    public required TmdPrimitive[] Primitives { get; init; }

    /// The scale in the object's header.
    public required int Scale { get; init; }
}

/// Sony TMD. Table pointers are offsets from the end of the 12-byte header;
/// FIXP-flagged files, whose pointers are already memory addresses, are
/// rejected.
public static class PsxTmd
{
    /// <summary>
    /// Required value of the first header word.
    /// </summary>
    public const uint Magic = 0x41;

    /// <summary>
    /// start is the offset of the TMD header inside file, and every table pointer resolves relative
    /// to it. Objects are decoded in order, and the first failure is rethrown with the object index
    /// in front of its message.
    /// </summary>
    public static TmdObject[] Decode(byte[] file, int start = 0)
    {
        var data = file.AsSpan(start);
        if (data.Length < 12)
        {
            throw new InvalidDataException("TMD: truncated header.");
        }

        var id = BinaryPrimitives.ReadUInt32LittleEndian(data);
        var flags = BinaryPrimitives.ReadUInt32LittleEndian(data[4..]);
        var count = BinaryPrimitives.ReadInt32LittleEndian(data[8..]);
        if (id != Magic)
        {
            throw new InvalidDataException($"TMD: magic {id:#x} is not 0x41.");
        }

        // Tested before the general flags check so a FIXP file gets its own message.
        if ((flags & 1) != 0)
        {
            throw new InvalidDataException(
                "TMD: FIXP header flag (pointers already relocated to memory addresses) is not decodable from a file.");
        }

        if (flags != 0)
        {
            throw new InvalidDataException($"TMD: unknown header flags {flags:#x}.");
        }

        // The 4096 cap keeps count * 28 within int. Two objects need at least 12 + 56 = 68 bytes.
        if (count is < 1 or > 4096 || 12 + (count * 28) > data.Length)
        {
            throw new InvalidDataException($"TMD: {count} objects do not fit {data.Length} bytes.");
        }

        var objects = new TmdObject[count];
        for (var Index = 0; Index < count; Index++)
        {
            try
            {
                objects[Index] = DecodeObject(file, start, Index, count);
            }
            catch (InvalidDataException ex)
            {
                throw new InvalidDataException($"TMD object {Index}: {ex.Message}", ex);
            }
        }

        return objects;
    }

    /// <summary>
    /// An object table entry is seven int32s: vertex pointer and count, normal pointer and count,
    /// primitive pointer and count, and scale. Stored pointers are relative to the end of the
    /// header, so Origin is added. With one object, a stored vertex pointer of 0x1C puts the table
    /// at 0x28, right after the 12 + 28 header bytes.
    /// </summary>
    private static TmdObject DecodeObject(byte[] file, int start, int index, int count)
    {
        int U32(int q) => BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(start + q));
        const int Origin = 12;

        var data = file.AsSpan(start);
        var entry = 12 + (index * 28);
        var verts = U32(entry) + Origin;
        var vertexCount = U32(entry + 4);
        var normals = U32(entry + 8) + Origin;
        var normalCount = U32(entry + 12);
        var primitives = U32(entry + 16) + Origin;
        var primitiveCount = U32(entry + 20);
        var scale = U32(entry + 24);
        // No table may begin inside the header or the object table.
        var tableEnd = 12 + (count * 28);

        // Vertex records are 8 bytes. Counts are capped at ushort.MaxValue because primitives
        // index them with 16-bit values, and the cap keeps vertexCount * 8 from overflowing.
        if (vertexCount is < 0 or > ushort.MaxValue || verts < tableEnd || verts + (vertexCount * 8) > data.Length)
        {
            throw new InvalidDataException($"vertex table ({vertexCount} at {verts:#x}) leaves the file.");
        }

        // The normal pointer is checked only when the count is nonzero, so an object without
        // normals may carry any pointer.
        if (normalCount is < 0 or > ushort.MaxValue ||
            (normalCount != 0 && (normals < tableEnd || normals + (normalCount * 8) > data.Length)))
        {
            throw new InvalidDataException($"normal table ({normalCount} at {normals:#x}) leaves the file.");
        }

        // Only the table's start is checked here; each packet's length is known only once its
        // header is read.
        if (primitiveCount is < 0 or > ushort.MaxValue || primitives < tableEnd || primitives > data.Length)
        {
            throw new InvalidDataException($"primitive table ({primitiveCount} at {primitives:#x}) leaves the file.");
        }

        var vertexBuffer = new short[vertexCount * 3];
        var normalBuffer = new short[normalCount * 3];
        for (var v = 0; v < vertexCount; v++)
        {
            for (var i = 0; i < 3; i++)
            {
                vertexBuffer[(v * 3) + i] = BinaryPrimitives.ReadInt16LittleEndian(data.Slice(verts + (v * 8) + (i * 2)));
            }
        }

        for (var v = 0; v < normalCount; v++)
        {
            for (var i = 0; i < 3; i++)
            {
                normalBuffer[(v * 3) + i] = BinaryPrimitives.ReadInt16LittleEndian(data.Slice(normals + (v * 8) + (i * 2)));
            }
        }

        var prims = new TmdPrimitive[primitiveCount];
        var offset = primitives;
        for (var n = 0; n < primitiveCount; n++)
        {
            if (offset + 4 > data.Length)
            {
                throw new InvalidDataException($"primitive {n} header leaves the file.");
            }

            // Packet header bytes: byte 1 is the body length in words, byte 2 the flags, byte 3
            // the mode; byte 0 is not read.
            var wordCount = data[offset + 1];
            var flags = data[offset + 2];
            var mode = data[offset + 3];
            if (offset + 4 + (wordCount * 4) > data.Length)
            {
                throw new InvalidDataException($"primitive {n} ({wordCount} words) leaves the file.");
            }

            try
            {
                // The body is copied to its own array so Primitive can match its layout against
                // exactly wordCount words.
                prims[n] = Primitive(file[(start + offset + 4)..(start + offset + 4 + (wordCount * 4))], flags, mode);
            }
            catch (InvalidDataException ex)
            {
                throw new InvalidDataException(
                    $"primitive {n} (flag {flags:#x}, mode {mode:#x}): {ex.Message}", ex);
            }

            // Indices are checked only after decoding, because only Primitive knows where they sit
            // in the body.
            foreach (var vertex in prims[n].Vertices)
            {
                if (vertex >= vertexCount)
                {
                    throw new InvalidDataException($"primitive {n} uses vertex {vertex} of {vertexCount}.");
                }
            }

            foreach (var normal in prims[n].Normals)
            {
                if (normal >= normalCount)
                {
                    throw new InvalidDataException($"primitive {n} uses normal {normal} of {normalCount}.");
                }
            }

            // A packet with wordCount 5 advances 4 + 20 = 24 bytes.
            offset = offset + 4 + (wordCount * 4);
        }

        return new TmdObject
        {
            Vertices = vertexBuffer,
            Normals = normalBuffer,
            Primitives = prims,
            Scale = scale,
        };
    }

    /// One primitive body by code (1 polygon, 2 line, 3 sprite). A lit
    /// textured polygon carries no colours; otherwise it has one colour per
    /// corner when gradated (or, unlit, Gouraud shaded), else one colour. Lit
    /// polygons carry a normal per corner when Gouraud shaded, else one.
    public static TmdPrimitive Primitive(byte[] body, int flag, int mode)
    {
        // Only flag bits 0-2 (lighting, double-sided, gradation) are defined.
        if ((flag & ~7) != 0)
        {
            throw new InvalidDataException($"unknown primitive flag bits {flag:#x}.");
        }

        // The top three mode bits pick the packet type; mode 0x34 gives code 1, a polygon.
        var code = mode >> 5;
        // Read cursor shared by the local helpers. Every read advances it, and Done requires it to
        // end exactly at the body's end.
        var at = 0;

        ushort U16(int offset) => BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(offset));

        void Need(int bytes)
        {
            if (at + bytes > body.Length)
            {
                throw new InvalidDataException(
                    $"packet of {body.Length / 4} words is shorter than its flag/mode layout.");
            }
        }

        // Each colour fills one 4-byte word: R, G, B and a fourth byte that is skipped.
        byte[] ReadColors(int count)
        {
            Need(count * 4);
            var colors = new byte[count * 3];
            for (var index = 0; index < count; index++)
            {
                colors[(index * 3)] = body[at];
                colors[(index * 3) + 1] = body[at + 1];
                colors[(index * 3) + 2] = body[at + 2];
                at += 4;
            }

            return colors;
        }

        void Done()
        {
            if (at != body.Length)
            {
                throw new InvalidDataException(
                    $"packet has {body.Length / 4} words; its flag/mode layout uses {at / 4}.");
            }
        }

        if (code == 1)
        {
            var gouraud = (mode & 0x10) != 0;
            var quad = (mode & 0x08) != 0;
            var textured = (mode & 0x04) != 0;
            // Lit polygons (flag bit 0 clear) carry normal indices next to their vertex indices.
            var separateNormals = (flag & 1) == 0;
            var gradation = (flag & 4) != 0;

            var corners = quad ? 4 : 3;
            var uv = new byte[textured ? corners * 2 : 0];
            var clut = 0;
            var texturePage = 0;
            if (textured)
            {
                // One word per corner, each holding U, V and a halfword. Corner 0's halfword is
                // the CLUT and corner 1's is the texture page, so for a triangle they sit at +2
                // and +6.
                Need(corners * 4);
                for (var corner = 0; corner < corners; corner++)
                {
                    uv[corner * 2] = body[at + (corner * 4)];
                    uv[(corner * 2) + 1] = body[at + (corner * 4) + 1];
                }

                clut = U16(at + 2);
                texturePage = U16(at + 6);
                at += corners * 4;
            }

            // Mode 0x28 (flat untextured quad) with flag 1 is unlit without Gouraud or gradation,
            // so it reads one colour. The same quad with flag 5 reads four colours, 16 bytes.
            var colorCount = (separateNormals && textured) ? 0 : (separateNormals ? gradation : (gouraud || gradation)) ? corners : 1;
            var colors = ReadColors(colorCount);

            var vertices = new ushort[corners];
            ushort[] normals;
            if (separateNormals)
            {
                if (gouraud)
                {
                    // Gouraud lit layout: one word per corner holding a normal index, then a
                    // vertex index.
                    Need(corners * 4);
                    normals = new ushort[corners];
                    for (var corner = 0; corner < corners; corner++)
                    {
                        normals[corner] = U16(at + (corner * 4));
                        vertices[corner] = U16(at + (corner * 4) + 2);
                    }

                    at += corners * 4;
                }
                else
                {
                    // Flat lit layout: one normal halfword followed by the corner vertex
                    // halfwords, padded to whole words. A triangle uses 4 halfwords (2 words) and
                    // a quad 5 halfwords (3 words).
                    var normalWords = (corners + 1 + 1) / 2;
                    Need(normalWords * 4);
                    normals = [U16(at)];
                    for (var corner = 0; corner < corners; corner++)
                    {
                        vertices[corner] = U16(at + 2 + (corner * 2));
                    }

                    at += normalWords * 4;
                }
            }
            else
            {
                // Unlit layout: vertex halfwords only, padded to whole words, so both triangles
                // and quads use 2 words.
                var vertexWords = (corners + 1) / 2;
                Need(vertexWords * 4);
                normals = [];
                for (var corner = 0; corner < corners; corner++)
                {
                    vertices[corner] = U16(at + (corner * 2));
                }

                at += vertexWords * 4;
            }

            Done();
            return new TmdPrimitive
            {
                Kind = TmdPrimitiveKind.Polygon,
                Mode = mode,
                Flag = flag,
                Corners = corners,
                Vertices = vertices,
                Normals = normals,
                Colors = colors,
                Uv = uv,
                Clut = clut,
                TexturePage = texturePage,
            };
        }

        if (code == 2)
        {
            // Mode bits 0, 2 and 3 have no meaning for lines; bit 1 (semi-transparency) and bit 4
            // (two colours) are allowed.
            if ((mode & 0x0d) != 0)
            {
                throw new InvalidDataException($"line mode bits {mode & 0x0d:#x} are not defined.");
            }

            var colors = ReadColors(((mode & 0x10) != 0 || (flag & 4) != 0) ? 2 : 1);
            Need(4);
            var vertices = new ushort[] { U16(at), U16(at + 2) };
            at += 4;
            Done();
            return new TmdPrimitive
            {
                Kind = TmdPrimitiveKind.Line,
                Mode = mode,
                Flag = flag,
                Corners = 2,
                Vertices = vertices,
                Normals = [],
                Colors = colors,
                Uv = [],
            };
        }

        if (code == 3)
        {
            // Mode bits 3-4 choose the size: 1 is 1x1, 2 is 8x8, 3 is 16x16, and 0 reads width and
            // height from an extra word.
            var size = (mode >> 3) & 3;
            Need(8);
            // Sprite body: vertex index, texture page, U, V and CLUT in the first two words.
            var vertex = U16(at);
            var texturePage = U16(at + 2);
            var u = body[at + 4];
            var v = body[at + 5];
            var clut = U16(at + 6);
            at += 8;
            var (width, height) = size switch
            {
                1 => (1, 1),
                2 => (8, 8),
                _ => (16, 16),
            };
            if (size == 0)
            {
                Need(4);
                width = U16(at);
                height = U16(at + 2);
                at += 4;
            }

            Done();
            return new TmdPrimitive
            {
                Kind = TmdPrimitiveKind.Sprite,
                Mode = mode,
                Flag = flag,
                Corners = 1,
                Vertices = new ushort[] { vertex },
                Normals = [],
                Colors = [],
                Uv = [u, v],
                Clut = clut,
                TexturePage = texturePage,
                SpriteWidth = width,
                SpriteHeight = height,
            };
        }

        // Codes 0 and 4-7 reach this throw.
        throw new InvalidDataException($"primitive code {code} (mode {mode:#x}) is not a polygon, line or sprite.");
    }

    /// <summary>
    /// Builds a single-block model with no normals or morphs. skipped receives the count of dropped
    /// lines and sprites, and each kept primitive records its source index as PacketIndex.
    /// </summary>
    public static FieldModel ToFieldModel(TmdObject source, int? blendRate, out int skipped)
    {
        var primitives = new List<FieldPrimitive>(source.Primitives.Length);
        skipped = 0;

        for (var index = 0; index < source.Primitives.Length; index++)
        {
            var primitive = source.Primitives[index];
            if (primitive.Kind != TmdPrimitiveKind.Polygon)
            {
                skipped++;
                continue;
            }

            // Corner indices are clamped, so slot 3 of a triangle repeats corner 2; I(3) returns
            // Vertices[2]. Untextured polygons get zero UVs.
            byte U(int corner) => primitive.Textured ? primitive.Uv[Math.Min(corner, primitive.Corners - 1) * 2] : (byte)0;
            byte V(int corner) => primitive.Textured ? primitive.Uv[(Math.Min(corner, primitive.Corners - 1) * 2) + 1] : (byte)0;
            ushort I(int corner) => primitive.Vertices[Math.Min(corner, primitive.Corners - 1)];

            var tsb = primitive.TexturePage;
            // Only semi-transparent polygons take the rate, which replaces bits 5-6 of the page
            // word. For example, 0x0015 with rate 2 becomes 0x0055.
            if (blendRate is { } rate && primitive.SemiTransparent)
            {
                tsb = (tsb & ~(3 << 5)) | ((rate & 3) << 5);
            }

            // The first colour is packed as 0xBBGGRR, so RGB 10,20,30 gives 0x1E140A. Lit textured
            // polygons have no colours and get 0x808080.
            var color = primitive.Colors.Length >= 3
                ? (uint)(primitive.Colors[0] | (primitive.Colors[1] << 8) | (primitive.Colors[2] << 16))
                : 0x808080u;

            primitives.Add(new FieldPrimitive(
                0,
                primitive.Corners,
                primitive.Textured,
                primitive.SemiTransparent,
                primitive.Gouraud,
                primitive.RawTexture,
                false,
                I(0), I(1), I(2), I(3),
                U(0), V(0), U(1), V(1), U(2), V(2), U(3), V(3),
                tsb,
                primitive.Clut,
                color) { PacketIndex = index });
        }

        // Normals stay empty and SeparateNormals false even when the TMD object has a normal
        // table.
        var block = new FieldModelBlock
        {
            Flags = 0,
            Vertices = source.Vertices,
            Normals = [],
            SeparateNormals = false,
            Morphs = [],
            Primitives = primitives.ToArray(),
        };
        return new FieldModel { Blocks = new[] { block } };
    }
}
