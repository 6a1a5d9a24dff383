using System;
using System.Buffers.Binary;
using System.Numerics;
using Bramezo.Field;

namespace Bramezo.Battle;

/// <summary>
/// What one of the engine's memory buffers can account for, byte by byte. Each byte carries one of
/// six origins: it was written by this game (<see cref="Known"/>); it was not written since the
/// battle took the block, so it holds the previous mode's data (<see cref="NeverWritten"/>); it is a
/// linked packet's ordering-table link (<see cref="OrderLink"/>); it is the CODE byte of a colour
/// word the GTE wrote from its RGBC register (<see cref="ColourCode"/>); it is a texture page or
/// CLUT taken from the kernel's state (<see cref="TextureState"/>); or it is a colour from lights
/// the model does not hold (<see cref="Light"/>).
/// </summary>
public sealed class GearPacketMemory : IKernelHeapContents
{
    public const byte Known = 0;
    public const byte NeverWritten = 1;
    public const byte OrderLink = 2;
    public const byte ColourCode = 3;
    /// <summary>A texture page or CLUT taken from the kernel's state before this battle set it.</summary>
    public const byte TextureState = 4;
    /// <summary>A colour from lights the model does not hold.</summary>
    public const byte Light = 5;
    /// <summary>The bytes themselves.</summary>
    public readonly byte[] Bytes;
    /// <summary>One origin per byte, so the unprovable is named rather than looking provable.</summary>
    public readonly byte[] State;

    public string Name { get; }

    public GearPacketMemory(string name, int size)
    {
        Name = name;
        Bytes = new byte[size];
        State = new byte[size];
        // Every byte starts unaccounted for, so a fresh model claims no value until a Put marks
        // it.
        State.AsSpan().Fill(NeverWritten);
    }

    public int Length => Bytes.Length;

    /// <summary>The byte at an offset, or null if the model cannot account for it.</summary>
    public byte? Byte(int offset) =>
        (uint)offset < (uint)Bytes.Length && State[offset] == Known ? Bytes[offset] : null;

    /// <summary>Why the byte at an offset is unknown, or an empty string if it is known.</summary>
    public string Why(int offset) => (uint)offset >= (uint)Bytes.Length ? "outside the block"
        : State[offset] switch
        {
            Known => "",
            NeverWritten => "never written since the battle took the block (it holds what the memory " +
                "held before: the previous mode's data)",
            OrderLink => "a linked packet's ordering-table link (whatever was linked into that " +
                "ordering-table entry before it in that frame)",
            ColourCode => "a colour word's CODE byte from the GTE's RGBC, which the drawing routine " +
                "does not load",
            TextureState => "a texture page / CLUT from the kernel's state before this battle set it",
            _ => "a colour from lights the model does not hold"
        };

    /// <summary>
    /// Unlike Byte and Why, this does no range check, so an offset outside the block throws.
    /// </summary>
    public void Put8(int at, byte value, byte state = Known)
    {
        Bytes[at] = value;
        State[at] = state;
    }

    public void Put16(int at, uint value, byte state = Known)
    {
        Put8(at, (byte)value, state);
        Put8(at + 1, (byte)(value >> 8), state);
    }

    /// <summary>
    /// Little-endian with one origin for all four bytes: 0x11223344 at offset 0 stores 44 33 22 11.
    /// </summary>
    public void Put32(int at, uint value, byte state = Known)
    {
        Put16(at, value, state);
        Put16(at + 2, value >> 16, state);
    }

    /// <summary>
    /// This reads the bytes whatever their origin, so check Known32 first. It throws if fewer than
    /// four bytes remain.
    /// </summary>
    public uint U32(int at) => BinaryPrimitives.ReadUInt32LittleEndian(Bytes.AsSpan(at));

    /// <summary>
    /// A word counts as known only if all four of its bytes are; one unknown byte makes the whole
    /// word unprovable.
    /// </summary>
    public bool Known32(int at) =>
        State[at] == Known && State[at + 1] == Known && State[at + 2] == Known && State[at + 3] == Known;

    /// <summary>Bytes moved between two models with their origins.</summary>
    public void CopyTo(int from, GearPacketMemory target, int to, int count)
    {
        // Bytes and origins are copied together so that each value keeps its reason. Array.Copy
        // also handles overlapping ranges within the same model.
        Array.Copy(Bytes, from, target.Bytes, to, count);
        Array.Copy(State, from, target.State, to, count);
    }
}

/// <summary>
/// The kernel state a packet build depends on, as the model holds it. The texture page and clut
/// are null when the model does not know them.
/// </summary>
public sealed class GearPacketKernel
{
    /// <summary>
    /// Null means the model does not know the value, not that it is zero.
    /// </summary>
    public ushort? Page;
    public ushort? Clut;
    public uint? PageBase;
    public uint? ClutBase;
    public uint? PageMode;
    public uint? ClutAsIs;
    public readonly GteRegisters Gte = new GteRegisters();
    /// <summary>The drawing window bounds.</summary>
    public uint XBound = 0x13F;
    public uint YBound = 0x00EE0000;
    public int OrderShift = 2;
    public uint Cull = 1;
    public bool LightsKnown = true;
}
