namespace Bramezo.Field;

/// <summary>An entity's interpreter state: eight program slots and a four-entry return
/// stack.</summary>
public sealed class FieldScriptEntity
{
    public const int SlotCount = 8;
    public const int StackDepth = 4;
    /// <summary>+<tt>0x0c</tt>.</summary>
    public ushort ObjectFlags;
    /// <summary>+<tt>0x10</tt>.</summary>
    public uint Flags0;
    /// <summary>+<tt>0x14</tt>.</summary>
    public uint Flags4;
    public ushort SoundId;
    public byte SoundVolume;
    /// <summary>The sound mode at +<tt>0x15a</tt>; <c>0xff</c> for none.</summary>
    public byte SoundMode = 0xff;
    public uint Flags12C;
    public uint Flags130;
    public ushort Pc;
    public byte CurrentSlot;
    public byte WaitedSlot;
    /// <summary>+<tt>0x15c</tt>: the dialog portrait index; <c>0xff</c> for none.</summary>
    public byte DialoguePortrait = 0xff;
    /// <summary>+<tt>0x15e</tt>: the index of the player's choice.</summary>
    public byte DialogueChoice;
    /// <summary>The message window's draw rectangle.</summary>
    public short WindowX, WindowY;
    public byte WindowWidth, WindowHeight;
    /// <summary>The message window's mode word.</summary>
    public uint WindowFlags;
    public readonly FieldScriptSlot[] Slots = new FieldScriptSlot[SlotCount];
    public readonly ushort[] Stack = new ushort[StackDepth];

    public FieldScriptEntity()
    {
        // Every slot starts out free through FieldScriptSlot.Reset.
        for (int i = 0; i < SlotCount; i++) Slots[i] = new FieldScriptSlot();
    }

    /// <summary>The return depth, bits 6-8 of <see cref="Flags12C"/>.</summary>
    public int Depth { get => (int)(Flags12C >>> 6) & 7; set => Flags12C = (Flags12C & ~(7u << 6)) | ((uint)(value & 7) << 6); }
    /// <summary>The slot under execution, <c><see cref="CurrentSlot"/></c>.</summary>
    public FieldScriptSlot Current => Slots[CurrentSlot];

    /// <summary>Copies the slots, the return stack and the state fields from another entity
    /// without allocating; <see cref="ObjectFlags"/> is left as it is.</summary>
    public void CopyFrom(FieldScriptEntity other)
    {
        // Values are copied into this entity's own slot objects, so references already held to its
        // slots stay valid and no slot is shared with the other entity.
        for (int i = 0; i < SlotCount; i++)
        {
            var d = Slots[i]; var s = other.Slots[i];
            d.Pc = s.Pc; d.Counter = s.Counter; d.Script = s.Script; d.Flags = s.Flags;
        }
        other.Stack.CopyTo(Stack, 0);
        Flags0 = other.Flags0; Flags4 = other.Flags4;
        SoundId = other.SoundId; SoundVolume = other.SoundVolume; SoundMode = other.SoundMode;
        Flags12C = other.Flags12C; Flags130 = other.Flags130;
        Pc = other.Pc; CurrentSlot = other.CurrentSlot; WaitedSlot = other.WaitedSlot;
        DialoguePortrait = other.DialoguePortrait; DialogueChoice = other.DialogueChoice;
        WindowX = other.WindowX; WindowY = other.WindowY; WindowWidth = other.WindowWidth;
        WindowHeight = other.WindowHeight; WindowFlags = other.WindowFlags;
    }
}
