namespace Bramezo.Field;

/// <summary>One of an entity's eight cooperative programs, at +<tt>0x1F4</tt>, 12 bytes apiece.</summary>
public sealed class FieldScriptSlot
{
    /// <summary>The priority of a free slot.</summary>
    public const int Free = 0xf;

    /// <summary>The program counter; <c>0xffff</c> for none.</summary>
    public ushort Pc;
    /// <summary>Frames until this program is asked again; <c>0</c> asks next frame.</summary>
    public byte Counter;
    /// <summary>The authored program occupying the slot; <tt>0xff</tt> for none.</summary>
    public byte Script;
    /// <summary>
    /// Bits 0-15 are State, 16-17 Status, 18-21 Priority, 22 Reserved, and 23-24 are cleared by
    /// Reset.
    /// </summary>
    public uint Flags;

    public FieldScriptSlot() => Reset();

    /// <summary>Priority, eighteen bits up; <c>0xf</c> marks the slot free.</summary>
    public int Priority { get => (int)(Flags >>> 18) & 0xf; set => Flags = (Flags & ~(0xfu << 18)) | ((uint)(value & 0xf) << 18); }
    public int Status { get => (int)(Flags >>> 16) & 3; set => Flags = (Flags & ~(3u << 16)) | ((uint)(value & 3) << 16); }
    /// <summary>Bit 22 of the flags.</summary>
    public bool Reserved { get => (Flags & (1u << 22)) != 0; set => Flags = value ? Flags | (1u << 22) : Flags & ~(1u << 22); }
    /// <summary>The low sixteen bits of the flags.</summary>
    public ushort State { get => (ushort)Flags; set => Flags = (Flags & 0xffff0000u) | value; }
    public bool IsFree => Priority == Free;

    public void Reset()
    {
        Counter = 0;
        Script = 0xff;
        Pc = 0xffff;
        // Reset keeps flag bits 25-31. Everything else becomes free, not reserved, with State
        // 0xffff.
        Flags = (Flags & ~(3u << 16) & ~(1u << 22)) | (0xfu << 18); // free, not reserved
        Flags = (Flags & 0xffff0000u) | 0xffff;                     // both wait bytes set
        Flags &= ~(3u << 23);
    }
}
