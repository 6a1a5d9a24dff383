namespace Bramezo.Field;

/// <summary>
/// The field's rig slots (800b225f on): how many are taken, and per slot the animation it starts
/// with the field, the doubled rig record it reloads from and its state word. The rig opcodes
/// take slots in order and refuse a sixth, so eight entries cover every slot the module names.
/// </summary>
public sealed class FieldRigSlots
{
    public const int Slots = 8;

    /// <summary>The slots taken so far; opcode 93 takes slot <see cref="Count"/> and raises it.</summary>
    public int Count;

    /// <summary>The animation each slot starts when the field starts (fe 3c).</summary>
    public readonly int[] Animation = new int[Slots];

    /// <summary>The rig record of each slot, stored doubled; a reload halves it back.</summary>
    public readonly int[] Resource = new int[Slots];

    /// <summary>Each slot's state word, cleared when the slot is taken.</summary>
    public readonly int[] State = new int[Slots];

    /// <summary>The rig frame word that fe ce sets from its operand.</summary>
    public short FrameWord;
}
