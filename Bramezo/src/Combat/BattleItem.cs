namespace Bramezo.Combat;

/// <summary>
/// The effect descriptor carried by a usable item.
/// </summary>
/// <param name="Descriptor">Target scope, action mode and visual kind.</param>
/// <param name="Factor">Supplementary power plus optional HP/MP quantity-source selector.</param>
/// <param name="Flags">Descriptor capability flags.</param>
/// <param name="StatusMask">Optional status control bits.</param>
/// <param name="Effect">Optimised battle-affliction action selected for this item.</param>
public readonly record struct BattleItem(
    int Descriptor,
    int Factor,
    int Flags,
    int StatusMask,
    int Effect)
{
    /// <summary>Whether the implemented effect families can validate and apply this entry.</summary>
    public bool Supported => Flags != 0 &&
        ((Flags & 0xC000) != 0 ||
         ((Flags & ~0x3F38) == 0 &&
          ((Flags & 8) == 0 || Factor < 6)));
}

/// <summary>Pending battle-menu selection state, fixed by the battle interface layout.</summary>
public sealed class BattleSelection
{
    public BattleSelectionKind Kind;
    public BattleSelectionStage Stage;
    /// <summary>Visible command or object cursor.</summary>
    public int Cursor;
    /// <summary>First visible command/item row.</summary>
    public int Scroll;
    /// <summary>Counts active selector frames toward the next 3-frame pointer blink.</summary>
    public int Counter;

    /// <summary>Ability descriptor selected from the fixed protected-record list.</summary>
    public int Descriptor;
    /// <summary>Committed party participants for an already-aimed ability.</summary>
    public int CommittedMask;
    public int Technique;
    /// <summary>Monotonic command/item cursor and pointer phase revision.</summary>
    public long Revision;
    /// <summary>
    /// Starts at the top of the 4-to-0 pointer cycle.
    /// </summary>
    public int Pointer = 4;
    /// <summary>
    /// -1 means no anchor; Scope treats it as out of range and returns an empty mask.
    /// </summary>
    public int Target = -1;

    /// <summary>Advances the rotating command pointer without using wall-clock timers.</summary>
    public void AdvanceTick()
    {
        // Outside the list stage nothing advances and Counter keeps its value, so the blink
        // resumes mid-count when the list returns.
        if (Stage != BattleSelectionStage.List) return;
        // Pointer steps down once every third counted tick and wraps from 0 back to 4, giving five
        // phases, so a full cycle takes 15 list-stage ticks. Revision advances only on a pointer
        // step.
        if (++Counter >= 3) { Counter = 0; Pointer = Pointer == 0 ? 4 : Pointer - 1; Revision++; }
    }
}

/// <summary>One canonical 48-byte protected-record action entry.</summary>
public readonly record struct BattleTechnique(
    int Record,
    int Animation,
    int Cost,
    int Descriptor,
    int PrepareAnimation);

/// <summary>Protected-character item menu and two-way item-effect protocol state.</summary>
public sealed class BattleItems
{
    /// <summary>32-bit item presentation/control result committed by the battle item executor.</summary>
    public int ResultMask;
    /// <summary>Runtime message/result class committed by item-effect dispatch.</summary>
    public int Message;
    /// <summary>Resolved item id for the globally published descriptor/message context.</summary>
    public int Item;
    /// <summary>Implemented battle item effect id.</summary>
    public int EffectId;
    /// <summary>Monotonic request for the independently sequenced inventory operation.</summary>
    public long ConsumeRequested;
    public long ConsumeCompleted;
    public bool ConsumeFailed;
    public int Count;
    /// <summary>Distinct carried item ids in first-slot order.</summary>
    public readonly int[] Order = new int[48];
    /// <summary>Runtime presentation filter; process-presence items are hidden without changing ownership.</summary>
    public readonly bool[] Presentable = new bool[48];
    /// <summary>
    /// Slots start presentable, so an unfiltered menu shows every carried item.
    /// </summary>
    public BattleItems() => System.Array.Fill(Presentable, true);
}

/// <summary>Runtime clipped party-window glyph/rectangle draw records.</summary>
public readonly record struct PartyWindowSprite(int Glyph, int X, int Y, int Scale, bool Shadow);
public readonly record struct PartyWindowBar(int X0, int Y0, int X1, int Y1, int Colour);
public readonly record struct PartyWindowGauge(int X0, int Y0, int X1, int Y1, int X2, int Y2, int X3, int Y3, int Width, int Clut);
