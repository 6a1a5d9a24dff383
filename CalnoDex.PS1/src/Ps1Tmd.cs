/*
 * Decodes TMD models into per-object arrays of vertices, normals and primitives. Decode checks the
 * 12-byte header and the object table size, then calls DecodeObject once per object. DecodeObject
 * reads the vertex and normal tables and walks the packed primitive records. It copies each
 * record's body into its own array and passes it to Primitive, then checks every vertex and normal
 * index against the table sizes. Primitive consumes the body field by field in the layout chosen
 * by flag and mode, and it fails unless the whole body is used. Each layer rethrows errors with
 * its object or primitive number prefixed to the message.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Numerics;

namespace CalnoDex.PS1;

/// <summary>One decoded TMD primitive record: a polygon, a line or a sprite.</summary>
public sealed class TmdPrimitive
{
    /// <summary>
    /// Set from the code in mode bits 5 to 7.
    /// </summary>
    public required TmdPrimitiveKind Kind { get; init; }
    public required int Mode { get; init; }
    public required int Flag { get; init; }

    /// <summary>Vertex count, and the length of <see cref="Vertices"/>.</summary>
    public required int Corners { get; init; }
    /// <summary>
    /// Indices into the owning TmdObject's vertex triples. DecodeObject ensures each one is below
    /// the vertex count.
    /// </summary>
    public required ushort[] Vertices { get; init; }
    /// <summary>
    /// Empty for unlit polygons, lines and sprites. Lit polygons hold one entry when flat and one
    /// per corner when Gouraud-shaded.
    /// </summary>
    public required ushort[] Normals { get; init; }

    /// <summary>
    /// Each color's fourth packet byte is dropped.
    /// </summary>
    public required byte[] Colors { get; init; }        // RGB triples

    /// <summary>U and V texel pairs, <see cref="Corners"/> when <see cref="Textured"/>.</summary>
    public required byte[] Uv { get; init; }

    /// <summary>The CLUT and texture page words of textured polygons and sprites.</summary>
    public int Clut { get; init; }
    /// <summary>
    /// Raw 16-bit words from the packet; they are not decoded here.
    /// </summary>
    public int TexturePage { get; init; }
    /// <summary>Sprite size in texels; 1/8/16 for the 1/2/3 size fields, read from the packet for 0.</summary>
    public int SpriteWidth { get; init; }
    public int SpriteHeight { get; init; }

    /// <summary>Flag bits: 0 clear when lit, 1 double-sided, 2 gradation.</summary>
    public bool Lit => (Flag & 1) == 0;
    /// <summary>
    /// These flag bits come from the primitive's flag byte, which is separate from mode.
    /// </summary>
    public bool DoubleSided => (Flag & 2) != 0;
    public bool Gradation => (Flag & 4) != 0;

    /// <summary>Mode bits 0-4.</summary>
    public bool Gouraud => (Mode & 0x10) != 0;
    public bool Quad => (Mode & 0x08) != 0;
    /// <summary>
    /// Sprites count as textured whatever their mode bits say. Lines never do, even if bit 2 were
    /// set, and Primitive rejects that bit for lines.
    /// </summary>
    public bool Textured => Kind == TmdPrimitiveKind.Sprite || (Kind == TmdPrimitiveKind.Polygon && (Mode & 0x04) != 0);
    public bool SemiTransparent => (Mode & 0x02) != 0;
    /// <summary>
    /// Bit 0 is kept only as a value here; Primitive's polygon layout does not depend on it.
    /// </summary>
    public bool RawTexture => (Mode & 0x01) != 0;
}

/// <summary>
/// One model part. Vertices and Normals are flat arrays of x, y, z, so element i starts at index 3
/// × i.
/// </summary>
public sealed class TmdObject
{
    public required short[] Vertices { get; init; }          // x, y, z
    public required short[] Normals { get; init; }           // x, y, z
    public required TmdPrimitive[] Primitives { get; init; }
    /// <summary>Object table field at +24.</summary>
    public required int Scale { get; init; }
}

/// <summary>Decoder for the PlayStation "TMD" model format.
///
/// Layout, little-endian throughout:
/// - header 12 bytes: id 0x41, flags (must be zero), object count.
/// - per object, 28 bytes: vertex offset/count, normal offset/count, primitive offset/count, and the scale;
///   offsets are relative to the end of the header.
/// - vertex 8 bytes, normal 8: three signed 16-bit coordinates plus padding.
/// - per primitive, a 4-byte header of packet length in words (+1), flag (+2) and mode (+3), then the body;
///   <c>mode &gt;&gt; 5</c> is the code: 1 polygon, 2 line, 3 sprite.</summary>
public static class Ps1Tmd
{
    /// <summary>
    /// Compared against the whole first 32-bit word, not only its low byte.
    /// </summary>
    public const uint Magic = 0x41;

    public static TmdObject[] Decode(byte[] file, int start = 0)
    {
        var data = file.AsSpan(start);
        if (data.Length < 12) throw new InvalidDataException("TMD: truncated header.");
        uint id = BinaryPrimitives.ReadUInt32LittleEndian(data);
        uint flags = BinaryPrimitives.ReadUInt32LittleEndian(data[4..]);
        int count = BinaryPrimitives.ReadInt32LittleEndian(data[8..]);
        if (id != Magic) throw new InvalidDataException($"TMD: magic {id:#x} is not 0x41.");
        if ((flags & 1) != 0) throw new InvalidDataException("TMD: FIXP header flag (pointers already relocated to memory addresses) is not decodable from a file.");
        if (flags != 0) throw new InvalidDataException($"TMD: unknown header flags {flags:#x}.");
        // The 4096 cap keeps 12 + count × 28 far from overflow before it is compared with the data
        // length.
        if (count < 1 || count > 4096 || 12 + count * 28 > data.Length)
            throw new InvalidDataException($"TMD: {count} objects do not fit {data.Length} bytes.");

        var objects = new TmdObject[count];
        for (int i = 0; i < count; i++)
        {
            // Failures are wrapped, so a message reads like "TMD object 2: primitive 5 (flag 0x0,
            // mode 0x34): ...".
            try { objects[i] = DecodeObject(file, start, i, count); }
            catch (InvalidDataException e) { throw new InvalidDataException($"TMD object {i}: {e.Message}", e); }
        }
        return objects;
    }

    private static TmdObject DecodeObject(byte[] file, int start, int index, int count)
    {
        static int U32(byte[] f, int at) => BinaryPrimitives.ReadInt32LittleEndian(f.AsSpan(at));
        var data = file.AsSpan(start);
        int o = 12 + index * 28;
        int magic = 12;
        // Table offsets in the file count from the end of the 12-byte header, so 12 is added to
        // make them relative to start.
        int vertexOffset = U32(file, start + o) + magic, vertexCount = U32(file, start + o + 4);
        int normalOffset = U32(file, start + o + 8) + magic, normalCount = U32(file, start + o + 12);
        int primitiveOffset = U32(file, start + o + 16) + magic, primitiveCount = U32(file, start + o + 20);
        int scale = U32(file, start + o + 24);

        int tables = 12 + count * 28;
        // The vertex table must lie after the object table and end inside the data.
        if (vertexCount is < 0 or > 0xFFFF || vertexOffset < tables || vertexOffset + vertexCount * 8 > data.Length)
            throw new InvalidDataException($"vertex table ({vertexCount} at {vertexOffset:#x}) leaves the file.");
        // An empty normal table may point anywhere, since nothing is read from it.
        if (normalCount is < 0 or > 0xFFFF || (normalCount != 0 && (normalOffset < tables || normalOffset + normalCount * 8 > data.Length)))
            throw new InvalidDataException($"normal table ({normalCount} at {normalOffset:#x}) leaves the file.");
        // Only the start of the primitive table is checked here, because records have variable
        // length and each is bounds-checked in the loop.
        if (primitiveCount is < 0 or > 0xFFFF || primitiveOffset < tables || primitiveOffset > data.Length)
            throw new InvalidDataException($"primitive table ({primitiveCount} at {primitiveOffset:#x}) leaves the file.");

        var vertices = new short[vertexCount * 3];
        var normals = new short[normalCount * 3];
        for (int i = 0; i < vertexCount; i++)
            for (int c = 0; c < 3; c++)
                vertices[i * 3 + c] = BinaryPrimitives.ReadInt16LittleEndian(data.Slice(vertexOffset + i * 8 + c * 2));
        for (int i = 0; i < normalCount; i++)
            for (int c = 0; c < 3; c++)
                normals[i * 3 + c] = BinaryPrimitives.ReadInt16LittleEndian(data.Slice(normalOffset + i * 8 + c * 2));

        var primitives = new TmdPrimitive[primitiveCount];
        int p = primitiveOffset;
        for (int i = 0; i < primitiveCount; i++)
        {
            if (p + 4 > data.Length) throw new InvalidDataException($"primitive {i} header leaves the file.");
            // The byte at p is not read. Length counts 4-byte words of body after the 4-byte
            // record header.
            int length = data[p + 1], flag = data[p + 2], mode = data[p + 3];
            if (p + 4 + length * 4 > data.Length)
                throw new InvalidDataException($"primitive {i} ({length} words) leaves the file.");
            // The array range copies exactly the body bytes, so Primitive's Need and Done checks
            // measure against this packet alone.
            try { primitives[i] = Primitive(file[(start + p + 4)..(start + p + 4 + length * 4)], flag, mode); }
            catch (InvalidDataException e) { throw new InvalidDataException($"primitive {i} (flag {flag:#x}, mode {mode:#x}): {e.Message}", e); }
            // Index checks happen after decoding because only then are the vertex and normal
            // indices known.
            foreach (ushort v in primitives[i].Vertices)
                if (v >= vertexCount) throw new InvalidDataException($"primitive {i} uses vertex {v} of {vertexCount}.");
            foreach (ushort n in primitives[i].Normals)
                if (n >= normalCount) throw new InvalidDataException($"primitive {i} uses normal {n} of {normalCount}.");
            // The next record starts right after this body.
            p += 4 + length * 4;
        }

        return new TmdObject { Vertices = vertices, Normals = normals, Primitives = primitives, Scale = scale };
    }

    /// <summary>Decode one primitive body. Flag bits above bit 2 and codes other than polygon, line and sprite
    /// are errors.</summary>
    public static TmdPrimitive Primitive(byte[] body, int flag, int mode)
    {
        // Only bits 0 to 2 (unlit, double-sided, gradation) are accepted.
        if ((flag & ~7) != 0) throw new InvalidDataException($"unknown primitive flag bits {flag:#x}.");
        int code = mode >> 5;
        int at = 0;
        // `at` is the cursor shared by these helpers. Each reader advances it, and Done requires
        // it to land exactly on the body's end.
        ushort U16(int o) => BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(o));
        void Need(int bytes)
        {
            if (at + bytes > body.Length) throw new InvalidDataException($"packet of {body.Length / 4} words is shorter than its flag/mode layout.");
        }
        byte[] ReadColors(int count)
        {
            Need(count * 4);
            var colors = new byte[count * 3];
            // Each color takes a full word, R, G, B and one ignored byte, which is why Need asks
            // for count × 4.
            for (int i = 0; i < count; i++) { colors[i * 3] = body[at]; colors[i * 3 + 1] = body[at + 1]; colors[i * 3 + 2] = body[at + 2]; at += 4; }
            return colors;
        }
        void Done()
        {
            if (at != body.Length) throw new InvalidDataException($"packet has {body.Length / 4} words; its flag/mode layout uses {at / 4}.");
        }

        if (code == 1)
        {
            bool gouraud = (mode & 0x10) != 0, quad = (mode & 0x8) != 0, textured = (mode & 0x4) != 0;
            bool lit = (flag & 1) == 0, gradation = (flag & 4) != 0;
            int corners = quad ? 4 : 3;

            byte[] uv = new byte[textured ? corners * 2 : 0];
            int clut = 0, page = 0;
            if (textured)
            {
                // Each texture word holds a U, V pair plus a 16-bit field. The CLUT is in the
                // first word's high half and the texture page in the second's.
                Need(corners * 4);
                for (int i = 0; i < corners; i++) { uv[i * 2] = body[at + i * 4]; uv[i * 2 + 1] = body[at + i * 4 + 1]; }
                clut = U16(at + 2);
                page = U16(at + 6);
                at += corners * 4;
            }
            // Lit textured polygons carry no color. Other lit polygons get one color per corner
            // only with gradation. Unlit polygons get per-corner colors with Gouraud or gradation,
            // else one color. For example, an unlit Gouraud quad reads four colors.
            int colorCount = lit && textured ? 0 : (lit ? gradation : gouraud || gradation) ? corners : 1;
            byte[] colors = ReadColors(colorCount);
            var vertices = new ushort[corners];
            ushort[] normals;

            if (lit)
            {
                if (gouraud)
                {
                    Need(corners * 4);
                    normals = new ushort[corners];
                    for (int i = 0; i < corners; i++) { normals[i] = U16(at + i * 4); vertices[i] = U16(at + i * 4 + 2); }
                    at += corners * 4;
                }
                else
                {
                    // For a lit flat polygon, one normal plus the corner indices are packed two
                    // per word. A triangle takes 2 words and a quad takes 3, the last half-word
                    // padding.
                    int shared = (corners + 1 + 1) / 2;   // one normal index, then the vertex indices
                    Need(shared * 4);
                    normals = [U16(at)];
                    for (int i = 0; i < corners; i++) vertices[i] = U16(at + 2 + i * 2);
                    at += shared * 4;
                }
            }
            else
            {
                // Both a triangle (3 indices plus padding) and a quad (4 indices) take 2 words.
                int shared = (corners + 1) / 2;   // vertex indices only, two per word
                Need(shared * 4);
                normals = [];
                for (int i = 0; i < corners; i++) vertices[i] = U16(at + i * 2);
                at += shared * 4;
            }
            Done();
            return new TmdPrimitive
            {
                Kind = TmdPrimitiveKind.Polygon, Mode = mode, Flag = flag,
                Corners = corners, Vertices = vertices, Normals = normals,
                Colors = colors, Uv = uv, Clut = clut, TexturePage = page,
            };
        }
        if (code == 2)
        {
            // 13 covers mode bits 0, 2 and 3, so only semi-transparency (bit 1) and Gouraud (bit
            // 4) may be set.
            if ((mode & 13) != 0) throw new InvalidDataException($"line mode bits {mode & 13:#x} are not defined.");
            // Two colors, one per end, with Gouraud or gradation; otherwise one color.
            byte[] colors = ReadColors((mode & 0x10) != 0 || (flag & 4) != 0 ? 2 : 1);
            Need(4);
            var vertices = new ushort[] { U16(at), U16(at + 2) };
            at += 4;
            Done();
            return new TmdPrimitive
            {
                Kind = TmdPrimitiveKind.Line, Mode = mode, Flag = flag, Corners = 2,
                Vertices = vertices, Normals = [], Colors = colors, Uv = [],
            };
        }
        if (code == 3)
        {
            // Mode bits 3 and 4 select the size. 0 reads width and height from an extra word, and
            // 1, 2 and 3 give fixed squares of 1, 8 and 16 texels.
            int size = (mode >> 3) & 3;
            Need(8);
            ushort vertex = U16(at);
            // The sprite word layout differs from polygons: vertex, then page, then U, V, then
            // CLUT.
            int page = U16(at + 2);
            byte u = body[at + 4], v = body[at + 5];
            ushort clut = U16(at + 6);
            at += 8;
            int width, height;
            if (size == 0) { Need(4); width = U16(at); height = U16(at + 2); at += 4; }
            else { width = height = size switch { 1 => 1, 2 => 8, _ => 16 }; }
            Done();
            return new TmdPrimitive
            {
                Kind = TmdPrimitiveKind.Sprite, Mode = mode, Flag = flag, Corners = 1,
                Vertices = new[] { vertex }, Normals = [], Colors = [], Uv = new[] { u, v },
                Clut = clut, TexturePage = page, SpriteWidth = width, SpriteHeight = height,
            };
        }
        // Codes 0 and 4 to 7 fall through to here.
        throw new InvalidDataException($"primitive code {code} (mode {mode:#x}) is not a polygon, line or sprite.");
    }
}
