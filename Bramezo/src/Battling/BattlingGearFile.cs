/*
 * Parses one gear's binary file held in memory. The constructor reads a ten-word little-endian
 * header of part offsets, checks each offset and the skeleton, and records where the model pack
 * and parameter block end. The other members then read single parts on demand from the same Data
 * array. Events reads one slot's list from the parameter block and turns each entry into a record
 * through EventRecord, whose joints come from Joint, which finds vertices through BlockVertices.
 * Motion expands one motion's tracks into a full per-frame table, and most reads throw
 * InvalidDataException when they would leave the file.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace Bramezo.Battling;

/// <summary>
/// One gear's file of eight parts: skeleton, model pack, motions, textures, parameters, slot words,
/// combos and HUD images.
/// </summary>
public sealed class BattlingGearFile
{
    /// <summary>
    /// The motion part must declare exactly this many slots, and the parameter block holds one
    /// 16-bit event-list pointer for each slot.
    /// </summary>
    public const int Slots = 48;
    public const int ComboRecords = 15;
    /// <summary>
    /// These are the bytes before the per-slot event pointers; 52 plus 48 two-byte pointers ends at
    /// 0x94, the lowest offset an event list may start at.
    /// </summary>
    public const int ParameterHeader = 52;

    public readonly int Gear;
    public readonly byte[] Data;
    /// <summary>
    /// Part offsets are counted from the start of the file, and the constructor keeps each one in
    /// the range 0x28 up to Data.Length.
    /// </summary>
    public readonly int Skeleton;
    public readonly int ModelPack;
    public readonly int Motions;
    public readonly int Textures;
    public readonly int Parameters;
    public readonly int SlotWords;
    public readonly int Combos;
    public readonly int Images;
    /// <summary>
    /// This is the nearest header offset above the model pack, or the file length; parts are not
    /// assumed to be stored in header order.
    /// </summary>
    public readonly int ModelPackEnd;
    public readonly int ParametersEnd;
    /// <summary>
    /// This is the count word at the start of the model pack, and every bone's model index must be
    /// below it.
    /// </summary>
    public readonly int ModelBlocks;
    public readonly BattlingBone[] Bones;
    /// <summary>The model block a bone draws, or <c>-1</c> for a bone with no model of its own.</summary>
    public readonly int[] BoneModels;

    public BattlingGearFile(int gear, byte[] data)
    {
        Gear = gear;
        // Data must be set before the first U32 call, because the readers check their bounds
        // against it.
        Data = data;
        if (data.Length < 0x28)
        {
            throw new InvalidDataException($"Battling Gear {gear}: truncated file.");
        }

        // Ten four-byte words fill 0x28 bytes, which is why shorter files are rejected and no part
        // may start below 0x28.
        int[] header = new int[10];
        for (int index = 0; index < 10; index++)
        {
            header[index] = (int)U32(index * 4);
        }

        int skeleton = header[0];
        int modelPack = header[1];
        int motions = header[2];
        int textures = header[3];
        int parameters = header[4];
        int slotWords = header[5];
        int combos = header[6];
        int images = header[8];
        Skeleton = skeleton;
        ModelPack = modelPack;
        Motions = motions;
        Textures = textures;
        Parameters = parameters;
        SlotWords = slotWords;
        Combos = combos;
        Images = images;
        // Words 7 and 9 are not part offsets and must be zero; because every real offset is at
        // least 0x28, these zeros never become the end chosen by NextOffset.
        if (header[7] != 0 || header[9] != 0)
        {
            throw new InvalidDataException($"Battling Gear {gear}: unexpected file header.");
        }

        int[] parts = { skeleton, modelPack, motions, textures, parameters, slotWords, combos, images };
        foreach (int part in parts)
        {
            if (part < 0x28 || part >= data.Length)
            {
                throw new InvalidDataException($"Battling Gear {gear}: a part lies outside the file.");
            }
        }

        ModelPackEnd = NextOffset(modelPack, header, data.Length);
        ParametersEnd = NextOffset(parameters, header, data.Length);
        int boneCount = (int)U32(skeleton);
        // The skeleton is a count word followed by 16 bytes per bone, and a count of 1 to 255 lets
        // a bone index fit the byte fields used by motion tracks and joints.
        if (boneCount is < 1 or > 0xFF || skeleton + 4 + boneCount * 16 > data.Length)
        {
            throw new InvalidDataException($"Battling Gear {gear}: invalid skeleton.");
        }

        ModelBlocks = (int)U32(modelPack);
        Bones = new BattlingBone[boneCount];
        BoneModels = new int[boneCount];
        for (int index = 0; index < boneCount; index++)
        {
            int entry = skeleton + 4 + index * 16;
            short parent = S16(entry);
            short model = S16(entry + 2);
            // A parent of -1 marks a root and a model of -1 marks a bone without a model; a bone
            // may not name itself as its parent.
            if (parent < -1 || parent >= boneCount || parent == index || model < -1 || model >= ModelBlocks)
            {
                throw new InvalidDataException($"Battling Gear {gear}: invalid bone {index}.");
            }

            Bones[index] = new BattlingBone
            {
                Parent = parent,
                RotationX = S16(entry + 4),
                RotationY = S16(entry + 6),
                RotationZ = S16(entry + 8),
                TranslationX = S16(entry + 10),
                TranslationY = S16(entry + 12),
                TranslationZ = S16(entry + 14),
            };
            BoneModels[index] = model;
        }

        // The motion part starts with a slot count and is followed by one 32-bit offset per slot,
        // which MotionOffset reads.
        if (U32(motions) != Slots)
        {
            throw new InvalidDataException($"Battling Gear {gear} does not have 48 motion slots.");
        }
    }

    /// <summary>
    /// The check rejects negative offsets as well as reads past the end, so a corrupt offset
    /// produces InvalidDataException instead of a span exception.
    /// </summary>
    private uint U32(int at)
    {
        if (at < 0 || at + 4 > Data.Length)
        {
            throw new InvalidDataException($"Battling Gear {Gear}: read at {at:#x} leaves the file.");
        }
        return BinaryPrimitives.ReadUInt32LittleEndian(Data.AsSpan(at));
    }

    private ushort U16(int at)
    {
        if (at < 0 || at + 2 > Data.Length)
        {
            throw new InvalidDataException($"Battling Gear {Gear}: read at {at:#x} leaves the file.");
        }
        return BinaryPrimitives.ReadUInt16LittleEndian(Data.AsSpan(at));
    }

    /// <summary>
    /// The same bits are reinterpreted as a signed value, so 0xFFFF reads as -1.
    /// </summary>
    private short S16(int at)
    {
        return (short)U16(at);
    }

    /// <summary>The offset a motion slot points at.</summary>
    public int MotionOffset(int slot) => (int)U32(Motions + 4 + slot * 4);

    /// <summary>The slot word of one slot.</summary>
    public ushort SlotWord(int slot) => U16(SlotWords + slot * 2);

    /// <summary>The four bytes of one combo state.</summary>
    public ReadOnlySpan<byte> Combo(int state) => Data.AsSpan(Combos + state * 4, 4);

    /// <summary>The parameter block, which holds the motion event lists.</summary>
    public ReadOnlySpan<byte> ParameterBlock => Data.AsSpan(Parameters, ParametersEnd - Parameters);

    /// <summary>The model pack, from its offset to the end of the file.</summary>
    public byte[] ModelPackData => Data[ModelPack..];

    /// <summary>The texture part, from its offset to the end of the file.</summary>
    public byte[] TextureData => Data[Textures..];

    /// <summary>
    /// The channel codes a motion track may name, in the order a bone's six values are stored.
    /// </summary>
    private static readonly int[] ChannelOrder = { 3, 4, 5, 6, 7, 8 };

    /// <summary>
    /// One motion, as every channel of every bone at every frame.
    /// </summary>
    public BattlingMotionClip Motion(int offset)
    {
        if (offset < 0 || offset + 8 > Data.Length)
        {
            throw new InvalidDataException($"Battling Gear {Gear}: a motion lies outside the file.");
        }

        // The eight-byte motion header holds the frame count, a word that must be zero, the number
        // of constant tracks and the number of animated tracks, followed by four-byte track
        // entries.
        int frames = S16(offset);
        int constants = S16(offset + 2);
        int constantTracks = S16(offset + 4);
        int animatedTracks = S16(offset + 6);
        int bones = Bones.Length;
        if (frames < 1 || constants != 0 || constantTracks < 0 || animatedTracks < 0 || offset + 8 + (constantTracks + animatedTracks) * 4 > Data.Length)
        {
            throw new InvalidDataException($"Battling Gear {Gear}: invalid motion header at {offset:#x}.");
        }
        // Because a channel may not be claimed twice below, this count also ensures that each of
        // the bones × 6 channels is filled exactly once.
        if (constantTracks + animatedTracks != bones * 6)
        {
            throw new InvalidDataException($"Battling Gear {Gear}: a motion must drive six channels of every bone.");
        }

        // The table is laid out frame by frame at frame × bones × 6 + bone × 6 + channel; with 10
        // bones, frame 2, bone 3 and channel 1 land at index 139.
        short[] values = new short[frames * bones * 6];
        bool[] claimed = new bool[bones * 6];
        for (int track = 0; track < constantTracks + animatedTracks; track++)
        {
            int entry = offset + 8 + track * 4;
            byte channelByte = Data[entry];
            byte bone = Data[entry + 1];
            ushort value = U16(entry + 2);
            bool constant = track < constantTracks;
            // The low seven bits pick the channel: code 3 maps to index 0 and code 8 to index 5.
            int channel = Array.IndexOf(ChannelOrder, channelByte & 0x7F);
            // The high bit marks a constant track, and it must agree with the track's position,
            // because all constant tracks are stored before the animated ones.
            if ((((channelByte & 0x80) != 0) != constant) || channel < 0 || bone >= bones)
            {
                throw new InvalidDataException($"Battling Gear {Gear}: unknown motion channel.");
            }
            int slot = bone * 6 + channel;
            if (claimed[slot])
            {
                throw new InvalidDataException($"Battling Gear {Gear}: a motion animates a channel twice.");
            }
            claimed[slot] = true;
            if (constant)
            {
                for (int frame = 0; frame < frames; frame++)
                {
                    values[frame * bones * 6 + slot] = (short)value;
                }
                continue;
            }

            // For an animated track the word is a byte offset, counted from the motion's start, to
            // a stream of delta codes.
            int position = offset + value;
            int run = 0;
            int delta = 0;
            short fixedPoint = 0;
            for (int frame = 0; frame < frames; frame++)
            {
                // While a run lasts, the last delta is applied again without reading another byte.
                if (run > 0)
                {
                    run--;
                }
                else
                {
                    if (position >= Data.Length)
                    {
                        throw new InvalidDataException($"Battling Gear {Gear}: truncated motion track.");
                    }
                    byte code = Data[position++];
                    if (code < 0x80)
                    {
                        // A one-byte delta is a seven-bit two's-complement value: 0x05 gives 5 and
                        // 0x45 gives -59.
                        delta = (code & 0x40) != 0 ? code - 0x80 : code;
                    }
                    else if (code < 0xC0)
                    {
                        // A run code applies the current delta to this frame and to the next run
                        // frames: with a delta of 3, code 0x82 adds 3 on three frames in a row.
                        // Before any delta has been read, the delta is 0.
                        run = code & 0x3F;
                    }
                    else
                    {
                        if (position >= Data.Length)
                        {
                            throw new InvalidDataException($"Battling Gear {Gear}: truncated motion track.");
                        }
                        // A two-byte delta takes the code's low six bits plus the signed next byte
                        // shifted left by six: 0xC1 followed by 0xFF gives 1 − 64 = -63.
                        delta = (code & 0x3F) | ((sbyte)Data[position++] << 6);
                    }
                }
                // Values build up from 0 and wrap within 16 bits, so the first frame's value
                // equals the first delta.
                fixedPoint = (short)(fixedPoint + delta);
                values[frame * bones * 6 + slot] = fixedPoint;
            }
        }

        return new BattlingMotionClip { Frames = frames, Values = values };
    }

    /// <summary>The block's vertex list: where it starts in the file, and how many vertices it holds.</summary>
    private (int At, int Count) BlockVertices(int block)
    {
        // The model pack has a 16-byte header followed by 56-byte block records. Each record holds
        // a vertex count at +2 and, at +8, a vertex-list offset counted from the model pack, with
        // vertices 8 bytes apart.
        int blockAt = ModelPack + 16 + block * 56;
        if (block < 0 || blockAt + 56 > Data.Length)
        {
            throw new InvalidDataException($"Battling Gear {Gear}: model block {block} lies outside the file.");
        }
        int count = U16(blockAt + 2);
        int at = ModelPack + (int)U32(blockAt + 8);
        if (at + count * 8 > Data.Length)
        {
            throw new InvalidDataException($"Battling Gear {Gear}: truncated model vertices.");
        }

        return (at, count);
    }

    /// <summary>
    /// One joint, located in its model's own co-ordinates. Vertex zero, or a bone with no model,
    /// needs no model data; otherwise the vertex is read out of the bone's model block, and a vertex
    /// beyond the block must still lie inside the model pack.
    /// </summary>
    public BattlingJoint Joint(int bone, int vertex)
    {
        // Casting to uint folds a negative bone into the same single comparison.
        if ((uint)bone >= (uint)Bones.Length)
        {
            throw new InvalidDataException($"Battling Gear {Gear}: a joint names bone {bone} outside the skeleton.");
        }

        BattlingJoint joint = new() { Bone = (byte)bone, Vertex = (short)vertex };
        int block = BoneModels[bone];
        // In this case the joint is returned with its coordinates left at zero.
        if (vertex == 0 || block < 0)
        {
            return joint;
        }

        (int at, int count) = BlockVertices(block);
        // Vertices are numbered from 1, so vertex 3 is read at at + 16.
        int occurrence = at + (vertex - 1) * 8;
        // An out-of-range vertex, including a negative one, is tolerated only when every block's
        // word at +28 is zero and the computed position lands after the block records and inside
        // the model pack.
        if (vertex < 1 || vertex > count)
        {
            for (int empty = 0; empty < ModelBlocks; empty++)
            {
                if (U32(ModelPack + 16 + empty * 56 + 28) != 0)
                {
                    throw new InvalidDataException($"Battling Gear {Gear}: a joint vertex lies outside its model block.");
                }
            }
            // The upper limit keeps all six coordinate bytes before ModelPackEnd.
            if (occurrence < ModelPack + 16 + ModelBlocks * 56 || occurrence > ModelPackEnd - 6)
            {
                throw new InvalidDataException($"Battling Gear {Gear}: a joint vertex lies outside its model pack.");
            }
        }
        joint.X = S16(occurrence);
        joint.Y = S16(occurrence + 2);
        joint.Z = S16(occurrence + 4);
        return joint;
    }

    /// <summary>The event record at one offset of the parameter block.</summary>
    public BattlingEventRecord EventRecord(int offset)
    {
        // The offset is counted from the start of the parameter block, not from the start of the
        // file.
        ReadOnlySpan<byte> block = ParameterBlock;
        if (offset < 0 || offset >= block.Length)
        {
            throw new InvalidDataException($"Battling Gear {Gear}: an event record lies outside the parameter block.");
        }

        byte kind = block[offset];
        // The size checked for each kind covers every byte read in the switch below.
        int size = kind switch
        {
            0 or 2 => 8,
            1 => 4,
            3 => 1,
            4 or 5 => 2,
            _ => throw new InvalidDataException($"Battling Gear {Gear}: unknown event record {kind}."),
        };
        if (offset + size > block.Length)
        {
            throw new InvalidDataException($"Battling Gear {Gear}: truncated event record.");
        }

        BattlingEventRecord record = new() { Kind = (BattlingEventKind)kind };
        switch (kind)
        {
            case 0:
            case 2:
                record.Value = block[offset + 1];
                // The bone index is a single byte and the vertex is a signed 16-bit value, and
                // Joint checks both; kind 3 carries nothing beyond its kind.
                record.A = Joint(block[offset + 2], System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(block[(offset + 4)..]));
                record.B = Joint(block[offset + 3], System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(block[(offset + 6)..]));
                break;
            // For kind 1 the byte at +1 is not read.
            case 1:
                record.FirstSound = block[offset + 2];
                record.SecondSound = block[offset + 3];
                break;
            case 4:
            case 5:
                record.Value = block[offset + 1];
                // For these kinds the value is a bone index.
                if (record.Value >= Bones.Length)
                {
                    throw new InvalidDataException($"Battling Gear {Gear}: a part event names a missing bone.");
                }
                break;
        }
        return record;
    }

    /// <summary>One motion slot's event list, in the order it is stored.</summary>
    public BattlingEventEntry[] Events(int slot)
    {
        ReadOnlySpan<byte> block = ParameterBlock;
        // The check ensures the 52-byte header and all 48 pointers are present, so any slot from 0
        // to 47 can be read.
        if (block.Length < 0x94)
        {
            throw new InvalidDataException($"Battling Gear {Gear}: truncated parameter block.");
        }

        int list = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(block[(ParameterHeader + slot * 2)..]);
        if (list == 0)
        {
            return Array.Empty<BattlingEventEntry>();
        }
        // A non-zero pointer must lie past the pointer table, which also rejects negative 16-bit
        // values.
        if (list < 0x94)
        {
            throw new InvalidDataException($"Battling Gear {Gear}: an event list lies outside the parameter block.");
        }

        List<BattlingEventEntry> entries = new();
        // Each entry holds a first byte, a last byte and a 16-bit record offset within the
        // parameter block. A 0xFF first byte ends the list, and it is tested before the four-byte
        // check so that the terminator may be the block's final byte.
        for (int entry = list; ; entry += 4)
        {
            if (entry >= block.Length)
            {
                throw new InvalidDataException($"Battling Gear {Gear}: unterminated event list.");
            }
            if (block[entry] == 0xFF)
            {
                break;
            }
            if (entry + 4 > block.Length)
            {
                throw new InvalidDataException($"Battling Gear {Gear}: truncated event entry.");
            }

            byte first = block[entry];
            byte last = block[entry + 1];
            if (last < first)
            {
                throw new InvalidDataException($"Battling Gear {Gear}: an event entry ends before it starts.");
            }
            entries.Add(new BattlingEventEntry(first, last, EventRecord(System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(block[(entry + 2)..]))));
        }

        return entries.ToArray();
    }

    /// <summary>
    /// The HUD's coordinate list, a 484-byte strip, and the four-bit combo values of eight menu states,
    /// two to a byte, low nibble first.
    /// </summary>
    public (ushort[] Coordinates, byte[] Strip, byte[] Combos) HudImages()
    {
        // The HUD area holds 512 bytes of coordinates, a 484-byte strip and 8 × 32 nibble bytes,
        // which add up to 1252.
        if (Images + 1252 > Data.Length)
        {
            throw new InvalidDataException($"Battling Gear {Gear}: truncated HUD images.");
        }

        ushort[] coordinates = new ushort[256];
        for (int entry = 0; entry < 256; entry++)
        {
            coordinates[entry] = U16(Images + entry * 2);
        }

        byte[] strip = Data.AsSpan(Images + 512, 484).ToArray();
        byte[] combos = new byte[8 * 64];
        for (int state = 0; state < 8; state++)
        {
            for (int choice = 0; choice < 64; choice++)
            {
                // Choice 5 reads byte 2 with a shift of 4, which is its high nibble; a byte of
                // 0x3A gives choice 0 the value 0xA and choice 1 the value 0x3.
                combos[state * 64 + choice] = (byte)((Data[Images + 996 + state * 32 + choice / 2] >> ((choice % 2) * 4)) & 0xF);
            }
        }

        return (coordinates, strip, combos);
    }

    /// <summary>
    /// The result is the smallest header value above start, or length if there is none: a start of
    /// 0x100 with other values 0x400 and 0x900 gives 0x400.
    /// </summary>
    private static int NextOffset(int start, int[] header, int length)
    {
        int end = length;

        foreach (int candidate in header)
        {
            if (candidate > start && candidate < end)
            {
                end = candidate;
            }
        }

        return end;
    }
}
