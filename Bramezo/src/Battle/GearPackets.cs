/*
 * Turns a model object's mesh groups into PS1 GPU primitive packets held in a GearPacketMemory,
 * then redraws them through the emulated GTE. Build walks the groups once. It pairs each 8-byte
 * mesh record with words from the object's command list to write length, colour, texture and code
 * bytes. For lit modes it computes, stores or reloads face normals in a per-object work buffer.
 * DrawObject can cull the object by projecting its bounding box, then runs each group's draw
 * routine to project vertices, drop back faces and off-screen primitives, fill screen words and
 * relight from the work buffer. Both walks pick routines through the shared Types table and must
 * agree on packet layouts and work strides, because drawing reads code bytes and work entries that
 * Build wrote.
 */
using System.Buffers.Binary;
using Bramezo.Battling;
using Bramezo.Field;
using Bramezo.Menu;

namespace Bramezo.Battle;

/// <summary>Builds and draws the primitive packets of a model's objects.</summary>
public static class GearPackets
{
    /// <summary>The size of one primitive-mesh record (four vertex indices).</summary>
    public const int MeshStride = 8;
    /// <summary>The size of one object record.</summary>
    public const int ObjectHeader = 56;

    /// <summary>A PS1 primitive type's build and draw routines and the list geometry the build advances by. The rows
    /// are the 17 records at 8004fe50.</summary>
    public readonly record struct PrimitiveType(uint Builder, uint Draw, int CommandAdvance, int Size);

    /// <summary>
    /// Indexed by the type byte at the head of each mesh group. Builder selects a case in BuildOne
    /// and Draw selects a case in DrawGroup. After each built primitive, Build moves its command
    /// cursor by CommandAdvance and its packet cursor by Size. The draw routines step their packets
    /// by the same sizes.
    /// </summary>
    public static readonly PrimitiveType[] Types =
    [
        new PrimitiveType(2147667404, 2147675424, 4, 20), // flat triangle
        new PrimitiveType(2147670036, 2147676896, 8, 32), // textured triangle
        new PrimitiveType(2147669676, 2147677876, 4, 28), // gouraud triangle
        new PrimitiveType(2147670548, 2147677364, 8, 40), // gouraud textured triangle
        new PrimitiveType(2147667764, 2147672120, 4, 20), // plain triangle
        new PrimitiveType(2147670404, 2147672140, 8, 32), // plain textured triangle
        new PrimitiveType(2147669884, 2147672100, 4, 28), // plain gouraud triangle
        new PrimitiveType(2147670548, 2147672080, 8, 40), // plain gouraud textured triangle
        new PrimitiveType(2147667800, 2147678416, 4, 24), // flat quad
        new PrimitiveType(2147669296, 2147678952, 12, 40), // textured quad
        new PrimitiveType(2147668352, 2147672640, 4, 36), // gouraud quad
        new PrimitiveType(2147668548, 2147672620, 12, 52), // gouraud textured quad
        new PrimitiveType(2147668160, 2147672660, 4, 24), // plain quad
        new PrimitiveType(2147668196, 2147672680, 12, 40), // plain textured quad
        new PrimitiveType(2147668352, 2147672640, 4, 36), // gouraud quad
        new PrimitiveType(2147668548, 2147672620, 12, 52), // gouraud textured quad
        new PrimitiveType(2147670780, 2147682128, 4, 32), // environment-mapped triangle
    ];

    /// <summary>One object's fixed record, in the raw model.</summary>
    public sealed class ModelObject
    {
        /// <summary>
        /// The whole raw model; every offset held or returned by this object indexes into this
        /// array.
        /// </summary>
        public readonly byte[] Model;
        public readonly int Header;
        public readonly int Index;

        public ModelObject(byte[] model, int index)
        {
            Model = model;
            Index = index;
            // Object records follow a 16-byte lead-in, one every 56 bytes; for example, index 2
            // starts at 16 + 2 * 56 = 128.
            Header = 16 + index * ObjectHeader;
            // The check ensures every fixed-field read through Word stays inside the array, so
            // index 2 needs a model of at least 184 bytes. The element readers further down don't
            // need it, because they return zero past the end.
            if (Header + ObjectHeader > model.Length)
            {
                throw new GearProgramException(
                    $"Model object {index}: its header runs past the {model.Length}-byte model (8002c3e8).");
            }
        }

        /// <summary>
        /// Read here but not used by any code in this file.
        /// </summary>
        public ushort Flags0 => BinaryPrimitives.ReadUInt16LittleEndian(Model.AsSpan(Header));

        /// <summary>The primitive count (+4) and the group count (+6).</summary>
        public int Primitives => BinaryPrimitives.ReadUInt16LittleEndian(Model.AsSpan(Header + 4));

        /// <summary>
        /// The number of mesh groups Build and DrawObject walk. Zero groups means neither walk
        /// touches the packets.
        /// </summary>
        public int Groups => BinaryPrimitives.ReadUInt16LittleEndian(Model.AsSpan(Header + 6));

        /// <summary>The +8/+c/+10/+14 byte offsets.</summary>
        public int Vertices => (int)Word(8);
        /// <summary>
        /// Like Vertices, these are byte offsets from the start of Model, not from the header.
        /// Vertex and normal entries are 8 bytes each, mesh records sit after 4-byte group heads,
        /// and the command list is read a word at a time.
        /// </summary>
        public int Normals => (int)Word(12);
        public int Mesh => (int)Word(16);
        public int Commands => (int)Word(20);

        /// <summary>The work buffer's size (+30) and the packet size (+34).</summary>
        public uint WorkSize => Word(48);

        public uint PacketSize => Word(52);

        /// <summary>
        /// Reads with the plain reader rather than an OrZero one; the constructor's length check
        /// keeps header + 52 in range.
        /// </summary>
        private uint Word(int at) => BramezoBinary.U32(Model, Header + at);

        /// <summary>Reads past the model's end as zero.</summary>
        public short S16(int at) => BramezoBinary.S16OrZero(Model, at);

        /// <summary>Reads past the model's end as zero.</summary>
        public ushort U16(int at) => BramezoBinary.U16OrZero(Model, at);

        /// <summary>Reads past the model's end as zero.</summary>
        public uint U32(int at) => BramezoBinary.U32OrZero(Model, at);

        /// <summary>One byte read past the model as 0.</summary>
        public byte U8(int at) => at >= 0 && at < Model.Length ? Model[at] : (byte)0;
    }

    /// <summary>One object's per-object state: flags (bit 0: work acquired; bit 1: shaded once) and the work block.</summary>
    public sealed class ObjectState
    {
        /// <summary>
        /// Bit 0 is set once a work buffer has been taken, so later builds don't allocate again.
        /// Bit 1 is set once a build has run with mode 3, after which mode 2 switches from
        /// recomputing to reloading normals.
        /// </summary>
        public ushort Flags;
        /// <summary>
        /// Shared by reference into the Cursor and Draw contexts, so normals written during a build
        /// are what the draw routines later read.
        /// </summary>
        public GearPacketMemory? Work;
    }

    /// <summary>The build walk's cursor: the mesh, command, packet and work offsets.</summary>
    private sealed class Cursor
    {
        public required ModelObject Object;
        public required GearPacketMemory Packets;
        public GearPacketMemory? Work;
        /// <summary>
        /// Mesh and Command start at the object's table offsets, while Packet and WorkAt start at 0
        /// and grow by per-primitive sizes and work strides.
        /// </summary>
        public int Mesh, Command, Packet, WorkAt;
        public required GearPacketKernel Kernel;
        public string Name = "";

        public GteRegisters Gte => Kernel.Gte;
    }

    /// <summary>8002c8cc's build walk over one object's primitives. <c>mode</c> picks the build mode (s5).</summary>
    public static void Build(GearPacketKernel kernel, ModelObject obj, ObjectState state, GearPacketMemory packets,
                             int mode, Func<GearPacketMemory?> allocateWork, string name)
    {
        // Allocation happens only on the first build with a non-zero mode that needs work, so a
        // mode-0 build never takes a buffer even if WorkSize is set.
        if ((state.Flags & 1) == 0 && obj.WorkSize != 0 && mode != 0)
        {
            // A null from the callback is an error rather than a silent unlit build, because the
            // lit paths write through the buffer.
            state.Work = allocateWork()
                         ?? throw new GearProgramException(
                             $"{name}: 8002c8cc takes a work buffer of {obj.WorkSize:x} bytes (8002c92c) and none was given.");
            state.Flags |= 1;
        }

        // s5 is a bit set: 1 computes a face normal from the vertices, 2 also stores it in the
        // work buffer, and 4 reloads a stored one. With a buffer, mode 2 gives 3 on the first pass
        // and 4 afterwards; without one it gives 1. Mode 3 always gives 3 and needs a buffer.
        var s5 = mode switch
        {
            0 => 0,
            1 => 1,
            2 => (state.Flags & 2) != 0 ? (state.Flags & 1) != 0 ? 4 : 1 : (state.Flags & 1) != 0
                ? AssignMode(3) : 1,
            3 => (state.Flags & 1) != 0
                ? AssignMode(3)
                : throw new GearProgramException(
                    $"{name}: 8002c8cc mode 3 without a work buffer leaves its build mode (s5) unset (8002c9f8).")
            ,
            _ => throw new GearProgramException(
                $"{name}: 8002c8cc mode {mode} leaves its build mode (s5) unset (8002c9bc)."),
        };
        // A local function, usable above its declaration. It marks bit 1 so the next mode-2 build
        // takes the reload path (4).
        int AssignMode(int value)
        {
            state.Flags |= 2;
            return value;
        }

        // A fresh cursor per build, so the packet and work offsets always restart at 0 for the
        // object.
        var cursor = new Cursor
        {
            Object = obj, Packets = packets, Work = state.Work, Kernel = kernel, Name = name,
            Mesh = obj.Mesh, Command = obj.Commands, Packet = 0, WorkAt = 0,
        };
        // Counts down from Groups - 1 to 0, so it runs exactly Groups times; a Groups of 0 skips
        // the loop.
        for (var group = obj.Groups - 1; group != -1; group--)
        {
            // Each group starts with a 4-byte head: the type byte at +0 and a signed 16-bit
            // primitive count at +2.
            var typeIndex = obj.U8(cursor.Mesh);
            var count = obj.S16(cursor.Mesh + 2);
            cursor.Mesh += 4;
            if (typeIndex >= Types.Length)
            {
                throw new GearProgramException(
                    $"{name}: mesh group type {typeIndex:x} is past the 17 primitive records (8004fe50).");
            }

            var type = Types[typeIndex];
            // Counts only built primitives: remaining drops when BuildOne returns true. A count of
            // 3 needs three true returns however many state words come between them.
            for (var remaining = count - 1; remaining != -1;)
            {
                // A false return means the command word was a state word that only latched a page
                // or CLUT. The mesh and packet cursors stay put, so the same primitive is retried
                // with the next command word.
                if (BuildOne(cursor, type.Builder, s5))
                {
                    cursor.Mesh += MeshStride;
                    cursor.Packet += type.Size;
                    cursor.Command += type.CommandAdvance;
                    remaining -= 1;
                }
                else
                {
                    cursor.Command += 4; // a bare state word has no primitive of its own
                }
            }
        }

        // Puts the latch modes back to pass-through: with PageMode 0 and ClutAsIs 1, StateWord
        // keeps later page and CLUT words exactly as read.
        kernel.PageMode = 0;
        kernel.ClutAsIs = 1;
    }

    /// <summary>Latches a state-word primitive's texture register — the page for function 196 and a CLUT for 200 —
    /// and returns true for anything else.</summary>
    private static bool StateWord(Cursor c)
    {
        var d = c.Kernel;
        // The command word is read little-endian, so its top byte is the fourth byte in the list.
        var function = c.Object.U32(c.Command);
        // The top byte selects the kind: only values 0xc0–0xcf are candidates for state words, and
        // everything else is a primitive's own word.
        switch ((int)function >>> 24 & 0xf0)
        {
            case 0xc0:
                switch ((int)function >>> 24)
                {
                    case 196:
                        // The latched value is the word's low halfword; the switch below may
                        // replace it according to the kernel's page mode.
                        var page = (ushort)function;
                        d.Page = page;
                        // A null mode makes the page unknown, and mode 1 or 2 needs a known
                        // PageBase or the page also becomes unknown. Any other mode leaves the raw
                        // page latched.
                        switch (d.PageMode)
                        {
                            case null:
                                d.Page = null;
                                break;
                            case 1:
                                // Keeps all but the low 5 bits and ORs in the base; for example,
                                // page 0x0123 with base 0x5 gives 0x0120 | 0x5 = 0x0125.
                                d.Page = d.PageBase is { } b1 ? (ushort)((uint)(page & 0xffe0) | b1) : null;
                                break;
                            case 2:
                                d.Page = d.PageBase is { } b2 ? (ushort)b2 : null;
                                break;
                        }

                        return false;
                    case 200:
                        var clut = (ushort)function;
                        d.Clut = clut;
                        // ClutAsIs null makes the CLUT unknown; 0 rebases it; any other value
                        // keeps the raw halfword.
                        if (d.ClutAsIs is null)
                        {
                            d.Clut = null;
                        }
                        else if (d.ClutAsIs == 0)
                        {
                            // Keeps only the low 4 bits and ORs in the base; for example, 0x7a3c
                            // with base 0x7a30 gives 0xc | 0x7a30 = 0x7a3c.
                            d.Clut = d.ClutBase is { } b ? (ushort)((uint)(clut & 0xf) | b) : null;
                        }

                        return false;
                }

                // Other 0xc0–0xcf top bytes aren't state words here and are treated as the
                // primitive's own command word.
                return true;
            default:
                return true;
        }
    }

    /// <summary>Vertex k's index: an int16.</summary>
    private static int Index(Cursor c, int k) => c.Object.S16(c.Mesh + 2 * k);

    /// <summary>The vertex's address, 8 bytes to the entry.</summary>
    private static int VertexAt(Cursor c, int index) => c.Object.Vertices + index * 8;

    /// <summary>
    /// Normals share the vertices' 8-byte entry size and the same mesh index, so vertex k and its
    /// normal use one index.
    /// </summary>
    private static int NormalAt(Cursor c, int index) => c.Object.Normals + index * 8;

    /// <summary>Loads a model vector into data n/n+1.</summary>
    private static void LoadVector(Cursor c, int n, int at)
    {
        // Two words fill the GTE's vector register pair n: x and y in the first, z in the low half
        // of the second.
        c.Gte.WriteData(n * 2, c.Object.U32(at));
        c.Gte.WriteData(n * 2 + 1, c.Object.U32(at + 4));
    }

    /// <summary>Loads a 6-byte work vector into data n/n+1, returning whether all its bytes are known.</summary>
    private static bool LoadVector(GteRegisters g, GearPacketMemory work, int n, int at)
    {
        // Work vectors are checked against the buffer; overrunning it is an error, not a zero read
        // as with model reads.
        if (at < 0 || at + 6 > work.Length)
        {
            throw new GearProgramException(
                $"{work.Name}: a normal at +{at:x} lies past the {work.Length:x}-byte work buffer.");
        }

        g.WriteData(n * 2, work.U32(at));
        // Only bytes 4 and 5 go into the second word, so the two padding bytes of an 8-byte work
        // slot never reach the GTE.
        g.WriteData(n * 2 + 1, (uint)(work.Bytes[at + 4] | work.Bytes[at + 5] << 8));
        // Only the six bytes actually loaded decide knownness; a non-zero State marker on any of
        // them makes the colour computed from it unknown.
        for (var k = 0; k < 6; k++)
        {
            if (work.State[at + k] != 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Stores the fifo's colour: the colour bytes known under known lights and inputs, the code byte known
    /// as the GTE reports it.</summary>
    private static void StoreColour(Cursor c, int fifo, int at, bool inputs = true)
    {
        // GTE data registers 20–22 are the RGB colour fifo, so fifo 2 is the newest result of a
        // single-vector command.
        var high = c.Gte.Data[20 + fifo];
        // Colour bytes get marker 5 unless both the kernel's lights and this call's inputs are
        // known; marker 0 means known.
        var ignore = c.Kernel.LightsKnown && inputs ? (byte)0 : (byte)5;
        c.Packets.Put8(at, (byte)high, ignore);
        c.Packets.Put8(at + 1, (byte)(high >> 8), ignore);
        c.Packets.Put8(at + 2, (byte)(high >> 16), ignore);
        // The fourth byte is the code byte the GTE carried through; its knownness comes from the
        // GTE's own tracking, separate from the lights.
        c.Packets.Put8(at + 3, (byte)(high >> 24), c.Gte.ColourCodeKnown[fifo] ? (byte)0 : (byte)3);
    }

    /// <summary>The UV half of a texture-state pair: offsets into the command, the latched high half when known.</summary>
    private static void PutTexture(Cursor c, int at, int from, ushort? high)
    {
        // The low halfword is the UV pair from the command list at the given byte offset, such as
        // +4 for the first corner and +6 for the second.
        c.Packets.Put16(at, c.Object.U16(c.Command + from), 0);
        if (high is { } h)
        {
            c.Packets.Put16(at + 2, h, 0);
        }
        else
        {
            // With no latched CLUT or page, the high halfword is written as 0 with marker 4 so
            // later readers see it as unknown.
            c.Packets.Put16(at + 2, 0, 4);
        }
    }

    /// <summary>The normalised face normal of the triangle a, b, d: the cross product of its edges, each cut to 16
    /// bits first, divided by the square root of its largest component.</summary>
    private static (short X, short Y, short Z) FaceNormal(Cursor c, int a, int b, int d)
    {
        // Follows the MIPS divide-by-zero result: -1 for a non-negative dividend and 1 for a
        // negative one, so zero-area faces don't throw.
        int Div(int at, int ax) => ax == 0 ? at < 0 ? 1 : -1 : at / ax; // MIPS div by 0
        var obj = c.Object;
        var (ax0, ay0, az0) = (obj.S16(a), obj.S16(a + 2), obj.S16(a + 4));
        // Edge vectors from corner a to corners b and d, computed in int.
        var (bx, by, bz) = (obj.S16(b) - ax0, obj.S16(b + 2) - ay0, obj.S16(b + 4) - az0);
        var (dx, dy, dz) = (obj.S16(d) - ax0, obj.S16(d + 2) - ay0, obj.S16(d + 4) - az0);
        // Each edge component is cut to a signed 16-bit value before the products, so edges longer
        // than 32767 wrap.
        long BxC = (short)dx, ByC = (short)dy, BzC = (short)dz;
        long AxC = (short)bx, AyC = (short)by, AzC = (short)bz;
        // The products are (d − a) × (b − a), cut to int. For example, edges b − a = (16,0,0) and
        // d − a = (0,16,0) give (0, 0, −256).
        var cx = (int)(AzC * ByC - AyC * BzC);
        var cy = (int)(AxC * BzC - AzC * BxC);
        var cz = (int)(AyC * BxC - AxC * ByC);
        int dominant;
        var mx = Math.Abs(cx);
        var my = Math.Abs(cy);
        var mz = Math.Abs(cz);
        // Ties prefer x, then y, so (5, −5, 1) picks x.
        if (mx >= my && mx >= mz)
        {
            dominant = cx;
        }
        else if (my >= mx && my >= mz)
        {
            dominant = cy;
        }
        else
        {
            dominant = cz;
        }

        // Dividing every component by the square root of the largest magnitude shrinks the vector
        // to roughly that root's size before Normalize, keeping the component ratios.
        var s2 = BattlingMath.SquareRoot0(Math.Abs(dominant));
        BattlingMath.Normalize(Div(cx, s2), Div(cy, s2), Div(cz, s2), out var n);
        return (n.X, n.Y, n.Z);
    }

    /// <summary>Stores a normal's three halfwords into the work buffer.</summary>
    private static void PutNormal(GearPacketMemory work, int at, (short X, short Y, short Z) n)
    {
        // Six bytes per normal: X, Y and Z halfwords at +0, +2 and +4, all known; the slot's other
        // bytes are left as they are.
        work.Put16(at, (ushort)n.X, 0);
        work.Put16(at + 2, (ushort)n.Y, 0);
        work.Put16(at + 4, (ushort)n.Z, 0);
    }

    private static void NormalToGte(GteRegisters g, (short X, short Y, short Z) n)
    {
        // Packs the normal the same way LoadVector does, into vector 0, which is the input of the
        // single-vector ncs and nccs commands.
        g.WriteData(0, ((ushort)n.X) | (uint)(ushort)n.Y << 16);
        g.WriteData(1, (ushort)n.Z);
    }

    /// <summary>
    /// Thrown when a lit mode needs the work buffer but the object has none, which happens when
    /// WorkSize is 0.
    /// </summary>
    private static GearPacketMemory WorkOf(Cursor c) => c.Work ?? throw new GearProgramException(
        $"{c.Name}: the build writes object {c.Object.Index}'s work buffer (+18) and it has none (+30 is 0: retail writes through the model's placeholder pointer).");

    private static void FlatLight(Cursor c, int s5)
    {
        var g = c.Gte;
        // Bit 1 computes the normal from the first three mesh vertices; with bit 2 it is also
        // saved at WorkAt for later reloads.
        if ((s5 & 1) != 0)
        {
            var n = FaceNormal(c, VertexAt(c, Index(c, 0)), VertexAt(c, Index(c, 1)), VertexAt(c, Index(c, 2)));
            if ((s5 & 2) != 0)
            {
                PutNormal(WorkOf(c), c.WorkAt, n);
            }

            NormalToGte(g, n);
            g.Command(0x4ac8041e); // ncs
            StoreColour(c, 2, c.Packet + 4);
        }
        else if ((s5 & 4) != 0)
        {
            // Bit 4 reuses the saved normal; the colour stays known only if all six stored bytes
            // are known.
            var known = LoadVector(g, WorkOf(c), 0, c.WorkAt);
            g.Command(0x4ac8041e);
            StoreColour(c, 2, c.Packet + 4, known);
        }

        // Advances by one 8-byte slot even when s5 is 0 or nothing is stored, so the layout
        // matches TexturedTriangle and TexturedQuad, which step their work offset by 8 per
        // primitive.
        c.WorkAt += 8;
    }

    private static void FlatColour(Cursor c, int s5, int length)
    {
        var g = c.Gte;
        var p = c.Packets;
        var d = c.Packet;
        var function = c.Object.U32(c.Command);
        // Byte +3 is the packet's length byte; both flat builders pass 4.
        p.Put8(d + 3, (byte)length, 0);
        if ((s5 & 1) != 0)
        {
            var n = FaceNormal(c, VertexAt(c, Index(c, 0)), VertexAt(c, Index(c, 1)), VertexAt(c, Index(c, 2)));
            if ((s5 & 2) != 0)
            {
                var work = WorkOf(c);
                // Each flat primitive's work entry is 12 bytes: the command word at +0, then the
                // 6-byte normal at +4 and 2 padding bytes. This matches FlatTriangle and FlatQuad,
                // which read the word at work − 12 and the normal at work − 8.
                work.Put32(c.WorkAt, function, 0);
                c.WorkAt += 4;
                PutNormal(work, c.WorkAt, n);
                NormalToGte(g, n);
                g.WriteData(6, function);
                g.Command(0x4b08041b); // nccs
                StoreColour(c, 2, d + 4);
                c.WorkAt += 8;
            }
            else
            {
                NormalToGte(g, n);
                g.WriteData(6, function);
                g.Command(0x4b08041b); // nccs
                StoreColour(c, 2, d + 4);
            }

            // The code byte at +7 comes from the command word, replacing the one the GTE produced.
            p.Put8(d + 7, (byte)(function >> 24), 0);
        }
        else if ((s5 & 4) != 0)
        {
            // The reload path skips the stored command word and lights with the live command word
            // instead, while still consuming all 12 bytes of the entry.
            c.WorkAt += 4;
            var known = LoadVector(g, WorkOf(c), 0, c.WorkAt);
            g.WriteData(6, function);
            g.Command(0x4b08041b); // nccs
            StoreColour(c, 2, d + 4, known);
            c.WorkAt += 8;
            p.Put8(d + 7, (byte)(function >> 24), 0);
        }
        else
        {
            // Unlit mode copies the command word whole: three colour bytes plus its code byte at
            // +7.
            p.Put32(d + 4, function, 0);
        }
    }

    private static void VertexColours(Cursor c, bool withCommand, int o0, int o1, int o2)
    {
        var g = c.Gte;
        for (var k = 0; k < 3; k++)
        {
            // Per-vertex normals, not a face normal, fill vectors 0–2 for the three-vector
            // commands ncct and nct.
            LoadVector(c, k, NormalAt(c, Index(c, k)));
        }

        // With a command word in RGBC, ncct tints by its colour and carries its code byte; nct
        // uses the GTE's existing RGBC.
        if (withCommand)
        {
            g.WriteData(6, c.Object.U32(c.Command));
            g.Command(0x4b18043f); // ncct
        }
        else
        {
            g.Command(0x4ad80420); // nct
        }

        StoreColour(c, 0, c.Packet + o0);
        StoreColour(c, 1, c.Packet + o1);
        StoreColour(c, 2, c.Packet + o2);
    }

    private static bool BuildOne(Cursor c, uint builder, int s5)
    {
        var p = c.Packets;
        var d = c.Packet;
        var obj = c.Object;
        // The command word's top byte, read as its fourth byte; builders write it at +7 after
        // lighting.
        byte Code() => obj.U8(c.Command + 3);

        var g = c.Gte;
        var k = c.Kernel;
        // Cases are keyed by the Builder addresses in Types, so two rows sharing a Builder also
        // share a case. Any other builder address throws.
        switch (builder)
        {
            case 2147667404: // flat triangle
                // Both flat shapes share FlatColour with length byte 4.
                FlatColour(c, s5, 4);
                break;
            case 2147667800: // flat quad
                FlatColour(c, s5, 4);
                break;
            case 2147667764: // plain triangle
                // Plain primitives copy the command word unlit: length 4 for the triangle and 5
                // for the quad.
                p.Put8(d + 3, 4, 0);
                p.Put32(d + 4, obj.U32(c.Command), 0);
                break;
            case 2147668160: // plain quad
                p.Put8(d + 3, 5, 0);
                p.Put32(d + 4, obj.U32(c.Command), 0);
                break;
            case 2147669296: // textured quad
            case 2147670036: // textured triangle
            {
                // A leading state word returns false before anything is written, so the packet
                // slot is filled only by the later primitive word.
                if (!StateWord(c))
                {
                    return false;
                }

                // The local named gouraud is true only for the textured quad builder, which gets
                // length 9 and two extra UV halfwords; the triangle gets length 7.
                var gouraud = builder == 2147669296;
                p.Put8(d + 3, (byte)(gouraud ? 9 : 7), 0);
                // UV halfwords sit at +12, +20 and +28 between the screen words the draw walk
                // writes at +8, +16 and +24. The CLUT rides in the first UV word and the page in
                // the second.
                PutTexture(c, d + 12, 4, k.Clut);
                PutTexture(c, d + 20, 6, k.Page);
                if (gouraud)
                {
                    p.Put16(d + 28, obj.U16(c.Command + 8), 0);
                    p.Put16(d + 36, obj.U16(c.Command + 10), 0);
                }
                else
                {
                    p.Put16(d + 28, obj.U16(c.Command), 0);
                }

                // Lighting runs after the UVs and writes colour bytes +4..+6 and a provisional
                // code byte at +7, which Code() then overwrites.
                FlatLight(c, s5);
                p.Put8(d + 7, Code(), 0);
                break;
            }
            case 2147670404: // plain textured triangle
                // Same packet as the textured triangle but unlit: no work slot is used and no
                // colour bytes are written.
                if (!StateWord(c))
                {
                    return false;
                }

                p.Put8(d + 3, 7, 0);
                PutTexture(c, d + 12, 4, k.Clut);
                PutTexture(c, d + 20, 6, k.Page);
                p.Put16(d + 28, obj.U16(c.Command), 0);
                p.Put8(d + 7, Code(), 0);
                break;
            case 2147668196: // plain textured quad
                if (!StateWord(c))
                {
                    return false;
                }

                p.Put8(d + 3, 9, 0);
                p.Put32(d + 4, obj.U32(c.Command), 0);
                PutTexture(c, d + 12, 4, k.Clut);
                PutTexture(c, d + 20, 6, k.Page);
                p.Put16(d + 28, obj.U16(c.Command + 8), 0);
                p.Put16(d + 36, obj.U16(c.Command + 10), 0);
                break;
            case 2147669676: // gouraud triangle
                p.Put8(d + 3, 6, 0);
                // Only the storing mode saves the command word (4 bytes) for GouraudTriangle,
                // which steps its work offset by 4 per primitive.
                if ((s5 & 2) != 0)
                {
                    WorkOf(c).Put32(c.WorkAt, obj.U32(c.Command), 0);
                    c.WorkAt += 4;
                }

                // Colours go at +4, +12 and +20, interleaved with the screen words the draw walk
                // writes at +8, +16 and +24.
                VertexColours(c, true, 4, 12, 20);
                p.Put8(d + 7, Code(), 0);
                break;
            case 2147669884: // plain gouraud triangle
                p.Put8(d + 3, 6, 0);
                VertexColours(c, true, 4, 12, 20);
                p.Put8(d + 7, Code(), 0);
                break;
            case 2147670548: // gouraud textured triangle
                if (!StateWord(c))
                {
                    return false;
                }

                p.Put8(d + 3, 9, 0);
                // nct leaves the colour unmodulated; the colour offsets 4, 16 and 28 fit the
                // 12-byte corner stride of this 40-byte packet.
                VertexColours(c, false, 4, 16, 28);
                PutTexture(c, d + 12, 4, k.Clut);
                PutTexture(c, d + 24, 6, k.Page);
                p.Put16(d + 36, obj.U16(c.Command), 0);
                p.Put8(d + 7, Code(), 0);
                break;
            case 2147668352: // gouraud quad
                p.Put8(d + 3, 8, 0);
                VertexColours(c, true, 4, 12, 20);
                // The fourth corner is lit by a second single-vector nccs, since ncct covers only
                // three vectors; its colour goes at +28, before the fourth screen word at +32.
                LoadVector(c, 0, NormalAt(c, Index(c, 3)));
                g.WriteData(6, obj.U32(c.Command));
                g.Command(0x4b08041b); // nccs
                StoreColour(c, 2, d + 28);
                p.Put8(d + 7, Code(), 0);
                break;
            case 2147668548: // gouraud textured quad
                if (!StateWord(c))
                {
                    return false;
                }

                p.Put8(d + 3, 12, 0);
                VertexColours(c, false, 4, 16, 28);
                // As with the gouraud quad, the fourth colour takes a separate ncs; it lands at
                // +40 in the 12-byte corner stride.
                LoadVector(c, 0, NormalAt(c, Index(c, 3)));
                g.Command(0x4ac8041e); // ncs
                StoreColour(c, 2, d + 40);
                PutTexture(c, d + 12, 4, k.Clut);
                PutTexture(c, d + 24, 6, k.Page);
                p.Put16(d + 36, obj.U16(c.Command + 8), 0);
                p.Put16(d + 48, obj.U16(c.Command + 10), 0);
                p.Put8(d + 7, Code(), 0);
                break;
            case 2147670780: // environment-mapped triangle
                p.Put8(d + 3, 7, 0);
                // The code byte is the fixed value 37, not the command word's; this builder reads
                // no command word, though Build still advances the command cursor by 4.
                p.Put8(d + 7, 37, 0);
                if (k.PageBase is { } pageBase)
                {
                    // The page halfword at +22 combines MenuPacket.Page's value, all but its low 5
                    // bits, with the kernel's PageBase, or is marked unknown without one.
                    p.Put16(d + 22, (uint)(MenuPacket.Page(1, 0, 640, 0) & 0xffe0) | pageBase, 0);
                }
                else
                {
                    p.Put16(d + 22, 0, 4);
                }

                if (k.ClutBase is { } clutBase)
                {
                    // The CLUT halfword at +14 keeps MenuPacket.Clut's low 4 bits ORed with
                    // ClutBase, or is marked unknown without one.
                    p.Put16(d + 14, (uint)(MenuPacket.Clut(0, 480) & 0xf) | clutBase, 0);
                }
                else
                {
                    p.Put16(d + 14, 0, 4);
                }

                break;
            default:
                throw new GearProgramException($"{c.Name}: builder {builder:x8} is not ported.");
        }

        // True tells Build to consume the mesh record and move all three cursors.
        return true;
    }

    /// <summary>Whether the object's bounding box lies off screen: three triangles of its corners and mid point are
    /// projected, and the object is culled unless one projected vertex lies inside the bounds.</summary>
    public static bool Culled(GearPacketKernel kernel, ModelObject obj)
    {
        // A point between the two stored corners on each axis, offset from a by PsxMath.Half of
        // the span.
        static short Mid(short a, short i) => (short)(a + PsxMath.Half(i - a));
        var g = kernel.Gte;
        void V(int n, short x, short y, short z)
        {
            // Fills vector register pair n with one point, packed as LoadVector does.
            g.WriteData(n * 2, (ushort)x | (uint)(ushort)y << 16);
            g.WriteData(n * 2 + 1, (ushort)z);
        }

        bool Any()
        {
            g.Command(0x4a280030); // rtpt
            for (var k = 0; k < 3; k++)
            {
                // Data 17 + k is the depth rtpt left for vertex k, and 12 + k its packed screen
                // XY.
                var flags = g.ReadData(17 + k);
                var xy = g.ReadData(12 + k);
                // A vertex counts when its depth's low 16 bits are neither 0 nor 0xffff and its XY
                // passes both bounds. The whole word is compared to YBound, with y in the high
                // half; only the low half is compared to XBound.
                if ((flags + 1 & 65535) >= 2 && xy < kernel.YBound && (xy & 65535) < kernel.XBound)
                {
                    return true;
                }
            }

            return false;
        }

        // The two box corners are read from header +32..+36 and +40..+44.
        var h = obj.Header;
        var (ax, ay, az) = (obj.S16(h + 32), obj.S16(h + 34), obj.S16(h + 36));
        var (ix, iy, iz) = (obj.S16(h + 40), obj.S16(h + 42), obj.S16(h + 44));
        V(0, ax, ay, az);
        V(1, ix, iy, iz);
        // The first batch projects both corners and their midpoint. The next two batches project
        // the remaining six corners, so all eight corners and the midpoint are tried.
        V(2, Mid(ax, ix), Mid(ay, iy), Mid(az, iz));
        if (Any())
        {
            return false;
        }

        V(0, ix, ay, az);
        V(1, ax, iy, az);
        V(2, ix, iy, az);
        if (Any())
        {
            return false;
        }

        V(0, ax, ay, iz);
        V(1, ix, ay, iz);
        V(2, ax, iy, iz);
        if (Any())
        {
            return false;
        }

        // Reached only when none of the nine points passed, so the object is culled.
        return true;
    }

    /// <summary>Draws one object: the cull check, then each mesh group's draw routine into the packets from
    /// <paramref name="half"/>.</summary>
    public static bool DrawObject(GearPacketKernel kernel, ModelObject obj, ObjectState state,
                                  GearPacketMemory packets, int half, string name)
    {
        // Culling is skipped entirely when the kernel's Cull is 0; a culled object writes nothing
        // and returns false.
        if (kernel.Cull != 0 && Culled(kernel, obj))
        {
            return false;
        }

        // The work offset starts at 0 and is shared by all groups, so each routine continues where
        // the previous group's work entries ended.
        var d = new Draw { Object = obj, Packets = packets, Work = state.Work, Kernel = kernel, Name = name, Prim = obj.Mesh,
                           Packet = half, WorkAt = 0 };
        for (var group = obj.Groups - 1; group != -1; group--)
        {
            var type = obj.U8(d.Prim);
            var count = obj.S16(d.Prim + 2);
            if (type >= Types.Length)
            {
                throw new GearProgramException(
                    $"{name}: mesh group type {type:x} is past the 17 primitive records (8004fe50).");
            }

            d.Prim += 4;
            var start = d.Prim;
            // The draw routines read one mesh record past their group and don't report their end,
            // so the cursor is set from the group's own count instead.
            DrawGroup(d, Types[type].Draw, count);
            d.Prim = start + count * MeshStride; // advanced once per group
        }

        return true;
    }

    /// <summary>The draw walk's context: the object, the packets, the work buffer, the kernel and the mesh, packet
    /// and work cursors.</summary>
    private sealed class Draw
    {
        public required ModelObject Object;
        public required GearPacketMemory Packets;
        public GearPacketMemory? Work;
        public required GearPacketKernel Kernel;
        public required string Name;
        public int Prim, Packet, WorkAt;

        public GteRegisters Gte => Kernel.Gte;

        /// <summary>
        /// Vertex index k of the record at prim, signed 16-bit, as in the build's Index.
        /// </summary>
        public int Index(int prim, int k) => Object.S16(prim + 2 * k);

        public void Vertex(int n, int prim, int k)
        {
            // Loads vertex k of the record into GTE vector n; Normal below does the same from the
            // normals table.
            var at = Object.Vertices + Index(prim, k) * 8;
            Gte.WriteData(n * 2, Object.U32(at));
            Gte.WriteData(n * 2 + 1, Object.U32(at + 4));
        }

        public void Normal(int n, int prim, int k)
        {
            var at = Object.Normals + Index(prim, k) * 8;
            Gte.WriteData(n * 2, Object.U32(at));
            Gte.WriteData(n * 2 + 1, Object.U32(at + 4));
        }

        /// <summary>Whether any screen word lies inside the Y bound and any inside the X bound.</summary>
        public bool Bounds(params uint[] xy)
        {
            // The two tests are independent, so one vertex may satisfy Y and another X. For
            // example, 0x00500020 is y 80 and x 32; it passes when YBound exceeds that whole word
            // and XBound exceeds 32. Negative coordinates read as large unsigned values and fail.
            var inY = false;
            var inX = false;
            foreach (var v in xy)
            {
                if (v < Kernel.YBound)
                {
                    inY = true;
                    break;
                }
            }

            if (!inY)
            {
                return false;
            }

            foreach (var v in xy)
            {
                if ((v & 65535) < Kernel.XBound)
                {
                    inX = true;
                    break;
                }
            }

            return inX;
        }

        /// <summary>The tag's link word, next-tag pointer clear and length byte.</summary>
        public void Link(int at, int length)
        {
            // Marks the three link bytes with marker 2 and writes the length byte as known.
            Packets.Put16(at, 0, 2);
            Packets.Put8(at + 2, 0, 2);
            Packets.Put8(at + 3, (byte)length, 0);
        }

        public void Colour(int at, uint highFrom, bool highKnown, int fifo, bool inputs = true)
        {
            // Like StoreColour, but the code byte comes from highFrom's top byte with caller-given
            // knownness, so a code byte the build stored can be kept.
            var high = Gte.Data[20 + fifo];
            var ignore = Kernel.LightsKnown && inputs ? (byte)0 : (byte)5;
            Packets.Put8(at, (byte)high, ignore);
            Packets.Put8(at + 1, (byte)(high >> 8), ignore);
            Packets.Put8(at + 2, (byte)(high >> 16), ignore);
            Packets.Put8(at + 3, (byte)(highFrom >> 24), highKnown ? (byte)0 : (byte)3);
        }

        /// <summary>Loads a work vector or errors over a missing work buffer.</summary>
        public bool WorkVector(int n, int at)
        {
            // Thrown when a lit draw routine needs a work buffer the object lacks.
            var work = Work ?? throw new GearProgramException(
                           $"{Name}: object {Object.Index} draws from its work buffer (+18) and has none (retail reads through the model's placeholder 35353535h).");
            return LoadVector(Gte, work, n, at);
        }

        /// <summary>One work word and whether its bytes are known; a missing buffer errors as in
        /// <see cref="WorkVector"/>.</summary>
        public uint WorkWord(int at, out bool known)
        {
            var work = Work ?? throw new GearProgramException(
                           $"{Name}: object {Object.Index} draws from its work buffer (+18) and has none (retail reads through the model's placeholder 35353535h).");
            // The word is range-checked against the buffer, as work vectors are in LoadVector.
            if (at < 0 || at + 4 > work.Length)
            {
                throw new GearProgramException(
                    $"{Name}: object {Object.Index}'s work word +{at:x} lies past its {work.Length:x}-byte work buffer.");
            }

            // The word counts as known only through Known32 of the buffer's byte states.
            known = work.Known32(at);
            return work.U32(at);
        }
    }

    /// <summary>Runs a draw routine over <paramref name="count"/> primitives.</summary>
    private static void DrawGroup(Draw d, uint routine, int count)
    {
        // Keyed by the Draw addresses in Types. Any routine not listed throws.
        switch (routine)
        {
            case 2147672120:
                // The generic routines take (stride between screen words, length byte, packet
                // size); for example, 4, 4 and 20 puts screen words at +8, +12 and +16.
                GenericTriangle(d, count, 4, 4, 20);
                break;
            case 2147672140:
                GenericTriangle(d, count, 8, 7, 32);
                break;
            case 2147672100:
                GenericTriangle(d, count, 8, 6, 28);
                break;
            case 2147672080:
                GenericTriangle(d, count, 12, 9, 40);
                break;
            case 2147672660:
                GenericQuad(d, count, 4, 5, 24);
                break;
            case 2147672680:
                GenericQuad(d, count, 8, 9, 40);
                break;
            case 2147672640:
                GenericQuad(d, count, 8, 8, 36);
                break;
            case 2147672620:
                GenericQuad(d, count, 12, 12, 52);
                break;
            case 2147675424:
                FlatTriangle(d, count);
                break;
            case 2147677364:
                GouraudTexturedTriangle(d, count);
                break;
            case 2147678416:
                FlatQuad(d, count);
                break;
            case 2147677876:
                GouraudTriangle(d, count);
                break;
            case 2147678952:
                TexturedQuad(d, count);
                break;
            case 2147676896:
                TexturedTriangle(d, count);
                break;
            case 2147682128:
                Environment(d, count);
                break;
            default:
                throw new GearProgramException($"{d.Name}: draw routine {routine:x8} is not ported.");
        }
    }

    /// <summary>The next primitive's mesh offset.</summary>
    private static int Next(Draw d, int prim) => prim + MeshStride;

    /// <summary>The generic triangle: projects each primitive, and a front-facing one inside the bounds gets its three
    /// screen words at the given stride and, with a non-zero depth, its tag.</summary>
    private static void GenericTriangle(Draw d, int count, int stride, int length, int size)
    {
        var g = d.Gte;
        var prim = d.Prim;
        // Starts one packet early because the loop adds size before each use, so the first
        // primitive lands at d.Packet.
        int packet = d.Packet - size;
        d.Vertex(0, prim, 0);
        d.Vertex(1, prim, 1);
        d.Vertex(2, prim, 2);
        // The work is pipelined one primitive behind. Each pass issues rtpt on the loaded record,
        // loads the next record and then reads the previous projection. With count 2, rtpt runs
        // three times and packets 0 and 1 are filled. A count of 0 issues one rtpt and writes
        // nothing.
        for (var triangles = count; ; triangles--)
        {
            /* rtpt */ g.Command(0x4a280030);
            if (triangles == 0)
            {
                break;
            }

            prim = Next(d, prim);
            packet += size;
            d.Vertex(0, prim, 0);
            d.Vertex(1, prim, 1);
            d.Vertex(2, prim, 2);
            // Loading the next vertices first is harmless, because the screen fifo and MAC0 hold
            // the last rtpt's results until the next GTE command.
            if (ProjectTriangle(d, out var t1, out var t2, out var t3, out var mac0))
            {
                g.Command(0x4b58002d); // avsz3
                if (mac0 > 0)
                {
                    d.Packets.Put32(packet + 8, t1, 0);
                    d.Packets.Put32(packet + 8 + stride, t2, 0);
                    d.Packets.Put32(packet + 8 + 2 * stride, t3, 0);
                    // Data 7 is the averaged depth from avsz3; a zero depth leaves the screen
                    // words written but the tag unlinked.
                    if (g.ReadData(7) != 0)
                    {
                        d.Link(packet, length);
                    }
                }
            }
        }

        // Leaves the packet cursor just past the last primitive, d.Packet + count * size.
        d.Packet = packet + size;
    }

    private static bool ProjectTriangle(Draw d, out uint t1, out uint t2, out uint t3, out int mac0)
    {
        var g = d.Gte;
        // The screen XY fifo (data 12–14) from the preceding rtpt is captured before nclip runs.
        t1 = g.ReadData(12);
        t2 = g.ReadData(13);
        t3 = g.ReadData(14);
        // nclip leaves the winding sign in MAC0 (data 24); it is read only for primitives inside
        // the bounds.
        g.Command(0x4b400006); // nclip
        if (!d.Bounds(t1, t2, t3))
        {
            mac0 = 0;
            return false;
        }

        // A positive MAC0 marks a front face; callers drop the rest.
        mac0 = (int)g.ReadData(24);
        return true;
    }

    private static bool ProjectTriangleLit(Draw d, int s3, int off1, int off2)
    {
        var g = d.Gte;
        if (!ProjectTriangle(d, out var t1, out var t2, out var t3, out var mac0))
        {
            return false;
        }

        // The first two screen words are written for any primitive in bounds, even a back face,
        // before the winding test.
        d.Packets.Put32(s3 + 8, t1, 0);
        d.Packets.Put32(s3 + off1, t2, 0);
        // A back face returns false with only two screen words written and no colour or link.
        if (mac0 <= 0)
        {
            return false;
        }

        g.Command(0x4b58002d); // avsz3
        d.Packets.Put32(s3 + off2, t3, 0);
        // True only for a front face with a non-zero average depth; callers then light and link
        // the packet.
        return g.ReadData(7) != 0;
    }

    private static bool ProjectQuad(Draw d, int cur, out uint t1, out uint t2, out uint t3, out uint t4)
    {
        var g = d.Gte;
        /* nclip */ g.Command(0x4b400006);
        // The first screen word is taken before the winding test, from the rtpt over corners 0–2.
        t1 = g.ReadData(12);
        // A non-positive MAC0 from nclip marks a back face or a degenerate one.
        if ((int)d.Gte.ReadData(24) <= 0)
        {
            int zero = 0;
            // Out values must be assigned on every path; the zeros are never used because the
            // caller checks the return.
            t4 = (uint)(t2 = (uint)(t3 = (uint)zero));
            return false;
        }

        t2 = g.ReadData(13);
        // Vector 0 is replaced by the current record's fourth corner; callers reload vector 0 at
        // the top of each pass for this reason.
        d.Vertex(0, cur, 3);
        t3 = g.ReadData(14);
        // The third screen word is read before rtps, because rtps pushes the fourth corner into
        // the fifo, after which data 14 holds its screen word.
        g.Command(0x4a180001); // rtps
        t4 = g.ReadData(14);
        g.Command(0x4b68002e); // avsz4
        // avsz4 averages all four depths; the quad passes when it is in bounds and that average is
        // non-zero.
        return d.Bounds(t1, t2, t3, t4) && g.ReadData(7) != 0;
    }

    private static void GenericQuad(Draw d, int count, int stride, int length, int size)
    {
        var g = d.Gte;
        var prim = d.Prim;
        int packet = d.Packet - size;
        // Only vectors 1 and 2 are preloaded, because vector 0 is loaded at the top of every pass
        // after ProjectQuad overwrites it.
        d.Vertex(1, prim, 1);
        d.Vertex(2, prim, 2);
        for (var quads = count; ; quads--)
        {
            // Vectors 1 and 2 already hold this record's corners from the previous pass's preload.
            d.Vertex(0, prim, 0);
            g.Command(0x4a280030); // rtpt
            if (quads == 0)
            {
                break;
            }

            var cur = prim;
            prim = Next(d, prim);
            packet += size;
            d.Vertex(1, prim, 1);
            d.Vertex(2, prim, 2);
            // cur is the record whose rtpt just ran, while prim has already moved to the next one.
            if (ProjectQuad(d, cur, out var t1, out var t2, out var t3, out var t4))
            {
                // The tag is linked for every accepted quad; the depth test already ran inside
                // ProjectQuad.
                d.Link(packet, length);
                d.Packets.Put32(packet + 8, t1, 0);
                d.Packets.Put32(packet + 8 + stride, t2, 0);
                d.Packets.Put32(packet + 8 + 2 * stride, t3, 0);
                d.Packets.Put32(packet + 8 + 3 * stride, t4, 0);
            }
        }

        d.Packet = packet + size;
    }

    /// <summary>The textured triangle: 32-byte packets lit from each primitive's work vector.</summary>
    private static void TexturedTriangle(Draw d, int count)
    {
        var g = d.Gte;
        var prim = d.Prim;
        // Same one-behind pipeline as GenericTriangle, with 32-byte packets and an 8-byte work
        // slot per primitive.
        int packet = d.Packet - 32;
        var work = d.WorkAt;
        d.Vertex(1, prim, 1);
        d.Vertex(2, prim, 2);
        for (var triangles = count; ; triangles--)
        {
            d.Vertex(0, prim, 0);
            g.Command(0x4a280030); // rtpt
            if (triangles == 0)
            {
                break;
            }

            prim = Next(d, prim);
            packet += 32;
            // The work offset advances for every primitive, drawn or not, keeping step with
            // FlatLight's 8-byte slots.
            work += 8;
            d.Vertex(1, prim, 1);
            d.Vertex(2, prim, 2);
            // Screen words go at +8, +16 and +24, between the UV halfwords the build left at +12,
            // +20 and +28.
            if (ProjectTriangleLit(d, packet, 16, 24))
            {
                // The stored normal goes into vector 0; vectors 1 and 2 still hold the next
                // record, which is why only vector 0 is reloaded at the top.
                var known = d.WorkVector(0, work - 8);
                g.Command(0x4ac8041e); // ncs
                // The code byte the build stored at +7 is carried through, known exactly when its
                // State marker is 0.
                d.Colour(packet + 4, (uint)(d.Packets.Bytes[packet + 7] << 24), d.Packets.State[packet + 7] == 0, 2, known);
                d.Link(packet, 7);
            }
        }

        d.Packet = packet + 32;
        d.WorkAt = work;
    }

    /// <summary>The flat triangle: 20-byte packets coloured from each primitive's work word and work vector.</summary>
    private static void FlatTriangle(Draw d, int count)
    {
        var g = d.Gte;
        var prim = d.Prim;
        int packet = d.Packet - 20;
        var work = d.WorkAt;
        d.Vertex(1, prim, 1);
        d.Vertex(2, prim, 2);
        for (var triangles = count; ; triangles--)
        {
            d.Vertex(0, prim, 0);
            g.Command(0x4a280030); // rtpt
            if (triangles == 0)
            {
                break;
            }

            prim = Next(d, prim);
            packet += 20;
            // Steps over one 12-byte flat work entry (command word, then normal) per primitive, as
            // FlatColour lays it out.
            work += 12;
            d.Vertex(1, prim, 1);
            d.Vertex(2, prim, 2);
            // Screen words are written for any triangle in bounds; only front faces are relit and
            // linked.
            if (ProjectTriangle(d, out var t1, out var t2, out var t3, out var mac0))
            {
                d.Packets.Put32(packet + 8, t1, 0);
                g.Command(0x4b58002d); // avsz3
                d.Packets.Put32(packet + 12, t2, 0);
                d.Packets.Put32(packet + 16, t3, 0);
                // Unlike the generic routine, the link here isn't gated on a non-zero depth.
                if (mac0 > 0)
                {
                    // The stored command word goes to RGBC for nccs and supplies the code byte;
                    // the colour is known only if both the word and the normal are.
                    var _w = d.WorkWord(work - 12, out var known);
                    var knownV = d.WorkVector(0, work - 8) & known;
                    g.WriteData(6, _w);
                    g.Command(0x4b08041b); // nccs
                    d.Colour(packet + 4, _w, known, 2, knownV);
                    d.Link(packet, 4);
                }
            }
        }

        d.Packet = packet + 20;
        d.WorkAt = work;
    }

    private static void GouraudTexturedTriangle(Draw d, int count)
    {
        var g = d.Gte;
        var prim = d.Prim;
        int packet = d.Packet - 40;
        for (var triangles = count; ; triangles--)
        {
            // All three vectors are reloaded each pass, because the normals loaded for lighting
            // overwrite vectors 0–2.
            d.Vertex(0, prim, 0);
            d.Vertex(1, prim, 1);
            d.Vertex(2, prim, 2);
            g.Command(0x4a280030); // rtpt
            if (triangles == 0)
            {
                break;
            }

            var prim1 = prim;
            prim = Next(d, prim);
            packet += 40;
            if (ProjectTriangleLit(d, packet, 20, 32))
            {
                // Normals come from prim1, the record just projected, not from prim, which has
                // already advanced.
                d.Normal(0, prim1, 0);
                d.Normal(1, prim1, 1);
                d.Normal(2, prim1, 2);
                g.Command(0x4ad80420); // nct
                // Corner 0's code byte is kept from the packet; corners 1 and 2 take full fifo
                // bytes at +16 and +28.
                d.Colour(packet + 4, (uint)(d.Packets.Bytes[packet + 7] << 24), d.Packets.State[packet + 7] == 0, 0, true);
                StoreFifo(d, 1, packet + 16, true);
                StoreFifo(d, 2, packet + 28, true);
                d.Link(packet, 9);
            }
        }

        d.Packet = packet + 40;
    }

    /// <summary>Stores one colour fifo entry's four bytes: the colour known under known lights and inputs, the code
    /// byte known as the GTE reports it.</summary>
    private static void StoreFifo(Draw d, int fifo, int at, bool inputs = true)
    {
        var high = d.Gte.Data[20 + fifo];
        var ignore = d.Kernel.LightsKnown && inputs ? (byte)0 : (byte)5;
        d.Packets.Put8(at, (byte)high, ignore);
        d.Packets.Put8(at + 1, (byte)(high >> 8), ignore);
        d.Packets.Put8(at + 2, (byte)(high >> 16), ignore);
        d.Packets.Put8(at + 3, (byte)(high >> 24), d.Gte.ColourCodeKnown[fifo] ? (byte)0 : (byte)3);
    }

    /// <summary>The gouraud triangle: 28-byte packets with per-corner colours from the normals and each primitive's
    /// work word.</summary>
    private static void GouraudTriangle(Draw d, int count)
    {
        var g = d.Gte;
        var prim = d.Prim;
        int packet = d.Packet - 28;
        var work = d.WorkAt;
        for (var triangles = count; ; triangles--)
        {
            d.Vertex(0, prim, 0);
            d.Vertex(1, prim, 1);
            d.Vertex(2, prim, 2);
            g.Command(0x4a280030); // rtpt
            if (triangles == 0)
            {
                break;
            }

            var prim1 = prim;
            prim = Next(d, prim);
            // Gouraud triangles use 4 work bytes each, the command word the build saved in its
            // storing mode.
            work += 4;
            packet += 28;
            if (ProjectTriangleLit(d, packet, 16, 24))
            {
                d.Normal(0, prim1, 0);
                d.Normal(1, prim1, 1);
                var _w = d.WorkWord(work - 4, out var known);
                d.Normal(2, prim1, 2);
                g.WriteData(6, _w);
                // RgbcKnown tells the GTE whether the code byte it carries through ncct is known.
                g.RgbcKnown = known;
                g.Command(0x4b18043f); // ncct
                // Every colour's knownness follows the work word's, at +4, +12 and +20.
                d.Colour(packet + 4, _w, known, 0, known);
                StoreFifo(d, 1, packet + 12, known);
                StoreFifo(d, 2, packet + 20, known);
                d.Link(packet, 6);
            }
        }

        d.Packet = packet + 28;
        d.WorkAt = work;
    }

    private static void FlatQuad(Draw d, int count)
    {
        var g = d.Gte;
        var prim = d.Prim;
        int packet = d.Packet - 24;
        var work = d.WorkAt;
        d.Vertex(1, prim, 1);
        d.Vertex(2, prim, 2);
        for (var quads = count; ; quads--)
        {
            d.Vertex(0, prim, 0);
            g.Command(0x4a280030); // rtpt
            if (quads == 0)
            {
                break;
            }

            var prim1 = prim;
            prim = Next(d, prim);
            packet += 24;
            d.Vertex(1, prim, 1);
            d.Vertex(2, prim, 2);
            // Same 12-byte flat work entry as FlatTriangle.
            work += 12;
            if (ProjectQuad(d, prim1, out var t1, out var t2, out var t3, out var t4))
            {
                // Lighting happens before the screen words are written, but only for quads that
                // passed ProjectQuad.
                var _w = d.WorkWord(work - 12, out var known);
                var knownV = d.WorkVector(0, work - 8) & known;
                g.WriteData(6, _w);
                g.Command(0x4b08041b); // nccs
                d.Packets.Put32(packet + 8, t1, 0);
                d.Packets.Put32(packet + 12, t2, 0);
                d.Packets.Put32(packet + 16, t3, 0);
                d.Packets.Put32(packet + 20, t4, 0);
                d.Colour(packet + 4, _w, known, 2, knownV);
                d.Link(packet, 5);
            }
        }

        d.Packet = packet + 24;
        d.WorkAt = work;
    }

    private static void TexturedQuad(Draw d, int count)
    {
        var g = d.Gte;
        var prim = d.Prim;
        int packet = d.Packet - 40;
        var work = d.WorkAt;
        d.Vertex(1, prim, 1);
        d.Vertex(2, prim, 2);
        for (var quads = count; ; quads--)
        {
            d.Vertex(0, prim, 0);
            g.Command(0x4a280030); // rtpt
            if (quads == 0)
            {
                break;
            }

            var prim1 = prim;
            prim = Next(d, prim);
            packet += 40;
            d.Vertex(1, prim, 1);
            d.Vertex(2, prim, 2);
            // Same 8-byte work slot per primitive as FlatLight.
            work += 8;
            if (ProjectQuad(d, prim1, out var t1, out var t2, out var t3, out var t4))
            {
                // The stored normal overwrites vector 0, which the next pass reloads with the next
                // record's corner 0.
                var known = d.WorkVector(0, work - 8);
                g.Command(0x4ac8041e); // ncs
                d.Packets.Put32(packet + 8, t1, 0);
                d.Packets.Put32(packet + 16, t2, 0);
                d.Packets.Put32(packet + 24, t3, 0);
                d.Packets.Put32(packet + 32, t4, 0);
                d.Colour(packet + 4, (uint)(d.Packets.Bytes[packet + 7] << 24), d.Packets.State[packet + 7] == 0, 2, known);
                d.Link(packet, 9);
            }
        }

        d.Packet = packet + 40;
        d.WorkAt = work;
    }

    /// <summary>The environment-mapped triangle: 32-byte packets, length 7, no shading; each corner's UV comes from
    /// its transformed normal as (v &gt;&gt; 6) + 64.</summary>
    private static void Environment(Draw d, int count)
    {
        var g = d.Gte;
        var prim = d.Prim;
        int packet = d.Packet - 32;
        // Only vectors 1 and 2 are preloaded; vector 0 is reloaded each pass because the normals
        // are fed through it.
        d.Vertex(1, prim, 1);
        d.Vertex(2, prim, 2);
        for (var triangles = count; ; triangles--)
        {
            d.Vertex(0, prim, 0);
            g.Command(0x4a280030); // rtpt
            if (triangles == 0)
            {
                break;
            }

            var prim1 = prim;
            prim = Next(d, prim);
            packet += 32;
            d.Vertex(1, prim, 1);
            d.Vertex(2, prim, 2);
            if (ProjectTriangleLit(d, packet, 16, 24))
            {
                for (var k = 0; k < 3; k++)
                {
                    // Each corner's normal in turn goes into vector 0 for mvmva, which leaves
                    // vectors 1 and 2, the next record's corners, intact.
                    d.Normal(0, prim1, k);
                    // MAC1 and MAC2 (data 25 and 26) hold the first two components of the
                    // transformed normal.
                    g.Command(0x4a486012); // mvmva
                    var v = g.ReadData(25);
                    var u = g.ReadData(26);
                    // MAC1 fills the corner's first UV byte and MAC2 the second, each as (value >>
                    // 6) + 64 cut to 8 bits. For example, 2048 gives 32 + 64 = 96, and −4096 gives
                    // 0.
                    d.Packets.Put8(packet + 12 + 8 * k, (byte)((v >> 6) + 64), 0);
                    d.Packets.Put8(packet + 13 + 8 * k, (byte)((u >> 6) + 64), 0);
                }

                d.Link(packet, 7);
            }
        }

        d.Packet = packet + 32;
    }
}
