using System.Buffers.Binary;
using Bramezo.Disc;
using Bramezo.Menu;

namespace Bramezo.Battle;

/// <summary>
/// The kernel heap blocks one Gear's setup takes: the controller, the model resource's copy,
/// the object table, the skeleton, the per-record packet buffers and the blocks the
/// configuration record asks for, every block keeping its owner.
/// </summary>
public sealed class GearSetupHeap
{
    /// <summary>
    /// The blocks, in the order they were allocated, with what each contains.
    /// </summary>
    public readonly List<(string Owner, uint Address, uint Size, int Mode, IKernelHeapContents Contents)> Blocks = new();

    /// <summary>The skeleton block's address.</summary>
    public uint Skeleton { get; private set; }

    /// <summary>
    /// The copy of the model resource's part 1.
    /// </summary>
    public byte[] Model = Array.Empty<byte>();

    /// <summary>The objects' states, their flags read from each object record's first word.</summary>
    public GearPackets.ObjectState[] Objects = Array.Empty<GearPackets.ObjectState>();

    /// <summary>
    /// The per-record packet memory: two buffers of the record's object packet size.
    /// </summary>
    public GearPacketMemory[] Packets = Array.Empty<GearPacketMemory>();

    /// <summary>The addresses of the blocks still owned.</summary>
    readonly List<uint> _live = new();

    void Add(string role, uint address, uint size, int mode, IKernelHeapContents contents)
    {
        Blocks.Add((role, address, size, mode, contents));
        _live.Add(address);
    }

    /// <summary>
    /// Gives back every block still owned.
    /// </summary>
    public void Release(KernelHeap heap)
    {
        foreach (uint address in _live)
        {
            heap.Free(address);
        }
        _live.Clear();
    }

    /// <summary>
    /// true when one of these blocks still carries the given owner name.
    /// </summary>
    public bool Owns(string writer) =>
        Blocks.Exists(b => b.Contents.Name == writer) ||
        writer.StartsWith("heap header", StringComparison.Ordinal);

    /// <summary>
    /// Sets one Gear up on the heap; every failure is a <see cref="GearProgramException"/>.
    /// </summary>
    /// <remarks>
    /// <paramref name="packetMode"/> selects how the packets are built (see
    /// <see cref="GearPackets.Build"/>); without a <paramref name="kernel"/> only the work
    /// buffers are taken. <paramref name="relocate"/> sets the kernel's page and CLUT bases
    /// from <paramref name="places"/> before the build. <paramref name="moveModel"/> moves the
    /// model copy and the object table into new blocks once the rest is set up.
    /// </remarks>
    public static GearSetupHeap SetUp(
        KernelHeap heap, GearRigData rig, GearSkeleton skeleton, string name,
        int packetMode = 2, bool moveModel = true, GearPacketKernel? kernel = null,
        bool relocate = false, (int PageX, int PageY, int ClutX, int ClutY)? places = null)
    {
        GearSetupHeap setup = new();
        uint Block(string role, uint size, int mode, uint call, IKernelHeapContents owner)
        {
            uint a = heap.Allocate(size, mode, call + 8, owner);
            if (a == 0)
            {
                throw new GearProgramException($"Gear {name}: no heap block for {role} ({size:x} bytes, 80031bdc at {call:x8}).");
            }
            setup.Add(role, a, size, mode, owner);
            return a;
        }
        string Writer(string note) => $"Gear {name} {note}";
        if (rig.ModelParts.Length <= 1)
        {
            throw new GearProgramException($"Gear {name}: the model resource has no part 1 (800a8e50).");
        }
        byte[] model = (byte[])rig.ModelParts[1].Clone();
        if (model.Length < 16)
        {
            throw new GearProgramException($"Gear {name}: the model part is {model.Length} bytes; 8002c3e8 reads its header.");
        }
        int objectCount = BinaryPrimitives.ReadInt32LittleEndian(model);
        if (objectCount < 0 || 16 + objectCount * 56 > model.Length)
        {
            throw new GearProgramException($"Gear {name}: the model's {objectCount} object records run past its {model.Length} bytes (8002c3e8).");
        }
        byte[] config = rig.Configuration;
        if (config.Length < 19)
        {
            throw new GearProgramException($"Gear {name}: the configuration record has {config.Length} bytes; 800a91cc reads +12.");
        }
        if (skeleton.Count != rig.Bones.Length + 1)
        {
            throw new GearProgramException($"Gear {name}: the skeleton has {skeleton.Count} records for {rig.Bones.Length} links (8009ec4c).");
        }

        heap.Tag = 4;
        Block("controller", 0x11c, 0, 0x800a8c8c, new Opaque($"Gear {name} controller (800a8c8c)"));
        ModelContents modelContents = new(model, Writer(""));
        uint modelBlock = Block("model copy", (uint)model.Length, 1, 0x800a8e50, modelContents);
        uint objectTable = Block("object table", (uint)(objectCount * 4), 0, 0x8009ebe0, new Opaque($"Gear {name} object table (8009eba8)"));
        setup.Skeleton = Block("skeleton", (uint)(skeleton.Count * 124), 0, 0x8009ecfc, new SkeletonContents(skeleton, Writer("skeleton (8009ec4c)")));

        setup.Model = model;
        setup.Objects = new GearPackets.ObjectState[objectCount];
        for (int i = 0; i < objectCount; i++)
        {
            setup.Objects[i] = new GearPackets.ObjectState
            {
                Flags = BinaryPrimitives.ReadUInt16LittleEndian(model.AsSpan(16 + i * 56))
            };
        }
        setup.Packets = new GearPacketMemory[skeleton.Count];
        for (int r = 1; r < skeleton.Count; r++)
        {
            int index = rig.Bones[r - 1].Model;
            if (index < 0)
            {
                continue;
            }
            GearPackets.ModelObject here = new(model, index);
            uint packet = here.PacketSize, work = here.WorkSize;
            GearPacketMemory region = new(Writer($"record {r} (object {index}) GPU packet buffers (8002cb54, 2 x {packet:x}h; built by 8002c8cc, rewritten by the Gear draw 8002c700)"), checked((int)packet * 2));
            Block($"record {r} packets", packet * 2, 0, 0x8002cb84, region);
            GearPackets.ObjectState state = setup.Objects[index];
            setup.Packets[r] = region;

            // The object's work buffer, sized by its work size.
            GearPacketMemory Work()
            {
                GearPacketMemory block = new(Writer($"object {index} work buffer (8002c8cc)"), checked((int)work));
                Block($"object {index} work", work, 0, 0x8002c92c, block);
                return block;
            }

            if (kernel is null)
            {
                if (packetMode != 0 && (state.Flags & 1) == 0 && work != 0)
                {
                    // Without a kernel: take the work buffer only and
                    // build no packets.
                    state.Work = Work();
                    state.Flags |= 1;
                }
            }
            else
            {
                if (relocate)
                {
                    kernel.PageBase = places is { } p ? (uint)(MenuPacket.Page(0, 0, p.PageX, p.PageY) & 0x1f) : null;
                    kernel.PageMode = 1;
                    kernel.ClutBase = places is { } c ? (uint)(MenuPacket.Clut(c.ClutX, c.ClutY) & 0xfff0) : null;
                    kernel.ClutAsIs = 0;
                }
                GearPackets.Build(kernel, here, state, region, packetMode, Work, Writer($"record {r} (object {index})"));
                region.CopyTo(0, region, checked((int)packet), checked((int)packet));
            }
        }
        if (config[14] != 0)
        {
            Block("emitters", 28u * 4 * config[14], 0, 0x800aa708, new Opaque($"Gear {name} emitters (800aa6e0)"));
        }
        if (config[16] != 0)
        {
            Block("screen slots", 24u * 2 * config[16], 0, 0x800a915c, new Opaque($"Gear {name} screen slots (800a915c)"));
        }
        if (config[18] != 0)
        {
            Block("+114 records", 36u * config[18], 0, 0x800a91f8, new Opaque($"Gear {name} +114 records"));
        }

        if (moveModel)
        {
            // The model block shrinks to the header's size only when the flags lack 2.
            if ((BinaryPrimitives.ReadUInt32LittleEndian(model.AsSpan(4)) & 0b10u) == 0)
            {
                heap.Shrink(modelBlock, BinaryPrimitives.ReadUInt32LittleEndian(model.AsSpan(36)));
            }
            // Move the model into a block of the staged block's capacity, give the
            // staged model and object table back, then take the object table anew.
            Block("model", heap.Capacity(modelBlock), 0, 0x800a94b8, modelContents);
            heap.Free(modelBlock);
            heap.Free(objectTable);
            setup._live.Remove(modelBlock);
            setup._live.Remove(objectTable);
            Block("object table", (uint)objectCount * 4, 0, 0x8009ebe0, new Opaque($"Gear {name} object table (8009eba8 over the moved model)"));
        }
        return setup;
    }

    private sealed class Opaque : IKernelHeapContents
    {
        public Opaque(string name) => Name = name;

        public string Name { get; }

        public byte? Byte(int offset) => null; // unclaimed
    }

    /// <summary>
    /// The model resource's copy: its header, its object records and their attachment tables,
    /// minus the words the relocation rewrites.
    /// </summary>
    private sealed class ModelContents : IKernelHeapContents
    {
        private readonly byte[] _model;
        public string Name { get; }

        // The relocation rewrites these at load, so the copy doesn't claim them.
        private readonly HashSet<int> _rewritten = new();

        public ModelContents(byte[] model, string name)
        {
            _model = model;
            Name = name;
            void Word(int at)
            {
                for (int byteIndex = 0; byteIndex < 4; byteIndex++)
                {
                    _rewritten.Add(at + byteIndex);
                }
            }
            Word(4);
            int objectCount = BinaryPrimitives.ReadInt32LittleEndian(model);
            for (int index = 0; index < objectCount; index++)
            {
                int record = 16 + index * 56;
                _rewritten.Add(record);
                _rewritten.Add(record + 1);
                foreach (int at in new[] { 8, 12, 16, 20, 24, 28 })
                {
                    Word(record + at);
                }
                uint table = BinaryPrimitives.ReadUInt32LittleEndian(model.AsSpan(record + 28));
                if (table != 0)
                {
                    if (table + 4 > (uint)model.Length)
                    {
                        throw new GearProgramException($"{name}: object {index}'s table +1c ({table:x}) lies past the {model.Length:x}-byte model (8002c3e8 reads it).");
                    }
                    int count = BinaryPrimitives.ReadInt32LittleEndian(model.AsSpan((int)table));
                    if (count != -1)
                    {
                        for (int entry = count; entry >= 0; entry--)
                        {
                            int at = (int)table + 4 + entry * 12;
                            if (at + 12 > model.Length)
                            {
                                throw new GearProgramException($"{name}: object {index}'s table entry {entry} at {at:x} lies past the {model.Length:x}-byte model (8002c3e8 relocates its +4 / +8).");
                            }
                            Word(at + 4);
                            Word(at + 8);
                        }
                    }
                }
            }
        }

        public byte? Byte(int offset) =>
            (uint)offset >= (uint)_model.Length || _rewritten.Contains(offset) ? null : (byte?)_model[offset];

        public bool Write(int offset, byte value)
        {
            if ((uint)offset >= (uint)_model.Length || _rewritten.Contains(offset))
            {
                return false;
            }
            _model[offset] = value;
            return true;
        }
    }

    /// <summary>
    /// The skeleton's records.
    /// </summary>
    private sealed class SkeletonContents : IKernelHeapContents
    {
        private GearSkeleton _skeleton;
        public SkeletonContents(GearSkeleton skeleton, string name)
        {
            _skeleton = skeleton;
            Name = name;
        }

        public string Name { get; }

        public byte? Byte(int offset)
        {
            if ((uint)offset >= (uint)_skeleton.Records.Length)
            {
                return null;
            }
            int inRecord = offset % 124;
            if (inRecord < 4 || inRecord >= 104)
            {
                return null; // outside +4..+67 of a record stays unclaimed
            }
            return _skeleton.Records[offset];
        }
    }
}
