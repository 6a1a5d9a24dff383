/*
 * Holds the per-slot combat state of one encounter occupant, plus a few small battle-wide records.
 * A BattleParticipant starts either empty or around a party character, and it is filled later by
 * BindParty, SetGuest or SetEnemy. Each of these starts the character's encounter through
 * BeginEncounter, passing whether the slot is on the party side. Hp, MaxHp and Status7c come from
 * the character's Gear body while the slot is mounted, and from the character otherwise.
 * BattleMessage steps a message window through a fixed count of Advance calls, and the other
 * classes here are plain field holders.
 */
using System.Numerics;
using CalnoDex.Party;

namespace Bramezo.Combat;

/// <summary>
/// One occupant of an encounter slot.
/// </summary>
public sealed class BattleParticipant
{
    /// <summary>
    /// Null for enemy and guest slots. BindParty requires a roster, while SetGuest and SetEnemy
    /// require that there is none.
    /// </summary>
    private readonly Roster<int, CharacterState>? _roster;
    private readonly int _slot;
    /// <summary>
    /// Null while the slot is empty, and in that state Character throws and Filled is false.
    /// </summary>
    private CharacterState? _character;
    public byte HiddenState;
    public bool SourceMirror;
    /// <summary>
    /// This is the raw body choice. Mounted also requires a filled slot, so an empty slot never
    /// reads as mounted.
    /// </summary>
    private bool _mounted;
    public int Row, Member, FootRow, CommandTable;
    public bool Side;
    public bool ReactionProgram, EndTurnProgram;
    public int Readiness;
    public int ReadinessSaved, ReadinessHalf, ReadinessReady;
    public int AttackLevel, MaxAttackLevel, HyperGauge, Mode4Turns;
    public int GearDefenceLoss;
    /// <summary>
    /// SourceScale is in units of 4096 (see ScaleFrameBound), so the default of 8192 doubles a
    /// bound.
    /// </summary>
    public int CurrentTarget = -1, SourceScale = 8192, EnemyType = -1;
    /// <summary>
    /// All three of these read the Gear's values while mounted and the character's own values
    /// otherwise. On an empty slot they throw through Character.
    /// </summary>
    public long Hp => Mounted ? Character.Gear.Hp : Character.Hp;
    public long MaxHp => Mounted ? Character.Gear.MaxHp : Character.CombatMaxHp;
    public int Status7c => Mounted ? Character.Gear.Status7c : Character.Status7c;
    /// <summary>Bit 8 of this slot's command table.</summary>
    public int GearCommandHalfword
    {
        // Returns 0 or 0x100, not 1. The setter sets bit 8 for any nonzero value and clears it for
        // zero, leaving the other bits of CommandTable unchanged.
        get => CommandTable & 0x0100;
        set => CommandTable = value != 0 ? CommandTable | 0x0100 : CommandTable & ~0x0100;
    }

    /// <summary>
    /// These sizes match BattleState.FootRecords (38) and GearRecords (42).
    /// </summary>
    public readonly int[] AbilityTargets = new int[38];
    public readonly int[] GearAbilityTargets = new int[42];

    /// <summary>Present a stable occupant at its fixed slot-order position.</summary>
    internal BattleParticipant(Roster<int, CharacterState>? roster, int slot,
        CharacterState? character, bool mounted)
    {
        _roster = roster;
        _slot = slot;
        ActorId = slot.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _character = character;
        _mounted = mounted;
        // Slots below PlayableCount begin the encounter on the party side and higher slots on the
        // enemy side. A null character leaves the slot empty and skips this call.
        character?.BeginEncounter(slot < BattleState.PlayableCount);
    }

    /// <summary>
    /// Builds an empty slot with no roster, to be filled later by SetGuest or SetEnemy. ActorId is
    /// the slot number in invariant digits, so slot 4 gives "4".
    /// </summary>
    internal BattleParticipant(int slot)
    {
        _slot = slot;
        ActorId = slot.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Late-binds an active party member to this slot.</summary>
    public void BindParty(int character)
    {
        if (_roster is null) throw new InvalidOperationException(
            "An enemy slot cannot bind a party member.");
        var candidate = _roster.Get(character);
        var active = _roster.Active;
        for (int i = 0; i < active.Count; i++)
        {
            // Membership is checked by reference among the roster's active members. The body
            // choice is then taken from the candidate's own Mounted flag.
            if (!ReferenceEquals(active[i], candidate)) continue;
            _character = candidate;
            _mounted = candidate.Mounted;
            candidate.BeginEncounter(true);
            return;
        }
        throw new InvalidOperationException(
            "An encounter cannot use an inactive party member.");
    }

    public bool Guest { get; private set; }

    internal void SetGuest(CharacterState guest)
    {
        ArgumentNullException.ThrowIfNull(guest);
        // A guest needs a party-side slot (0-2) that has no roster and is still empty. The guest
        // always fights in its Gear body.
        if (_roster is not null || _character is not null || _slot >= BattleState.PlayableCount)
            throw new InvalidOperationException("A guest Gear needs an empty party slot outside the roster.");
        _character = guest;
        _mounted = true;
        Guest = true;
        guest.BeginEncounter(true);
    }

    /// <summary>Installs an enemy before the encounter begins.</summary>
    public void SetEnemy(CharacterState enemy)
    {
        ArgumentNullException.ThrowIfNull(enemy);
        // Unlike SetGuest, this does not check the slot number. It still refuses a slot that is
        // already filled or tied to the roster.
        if (_roster is not null || _character is not null)
            throw new InvalidOperationException("This slot already has an owner.");
        _character = enemy;
        _mounted = enemy.Mounted;
        enemy.BeginEncounter(false);
    }

    /// <summary>Scales an unsigned byte bound by SourceScale / 4096.</summary>
    public int ScaleFrameBound(int sourceHeader)
    {
        // The unsigned cast rejects negative values and values over 255 in one test. For example,
        // 100 with SourceScale 8192 gives 100*8192/4096 = 200, and the result is truncated to 16
        // bits.
        if ((uint)sourceHeader > 255)
            throw new ArgumentOutOfRangeException(nameof(sourceHeader),
                "An original drawing bound is one unsigned byte.");
        return (ushort)(sourceHeader * SourceScale / 4096);
    }

    /// <summary>Slot order alone identifies a participant.</summary>
    public int Slot => _slot;

    /// <summary>The character represented by this occupant.</summary>
    public CharacterState Character => _character
        ?? throw new InvalidOperationException("An empty encounter slot has no character.");

    /// <summary>Whether this slot contains either a party member or an enemy.</summary>
    public bool Filled => _character is not null;

    /// <summary>Whether this occupant is hidden from the scene.</summary>
    public bool Hidden { get => HiddenState != 0; set => HiddenState = value ? (byte)0x80 : (byte)0; }

    /// <summary>
    /// Tests only bit 0x80, while Hidden is true for any nonzero HiddenState. Setting Hidden to
    /// true writes exactly 0x80, so both agree after that.
    /// </summary>
    public bool Reserve => (HiddenState & 0x80) != 0;

    /// <summary>The current scene selects the same character's other body.</summary>
    public bool Mounted => Filled && _mounted;
    /// <summary>Selects which of the character's bodies is used.</summary>
    public void SetBody(bool mounted)
    {
        if (!Filled) throw new InvalidOperationException("An empty encounter slot has no body.");
        _mounted = mounted;
    }

    /// <summary>Stable identifier for animation and action actors.</summary>
    public string ActorId { get; }

    /// <summary>World coordinates consumed by action placement.</summary>
    public Func<Vector3>? ReadPosition;
    public Action<Vector3>? WritePosition;
    public Vector3 Home;
    public Vector3 Position
    {
        // Reads and writes are hooked separately. If only ReadPosition is set, written values go
        // to the backing field but reads still come from the delegate.
        get => ReadPosition?.Invoke() ?? _position;
        set
        {
            if (WritePosition is not null) WritePosition(value);
            else _position = value;
        }
    }
    private Vector3 _position;

    public bool RewardExcluded;
    public bool RewardVisualExcluded;
    public uint ExpReward, GoldReward;
    public uint PhysicalExpWeight;

    public uint EtherExpWeight;

    public EnemyDrop PrimaryDrop, SecondaryDrop;
}

public sealed class StatusExpiration
{
    public BattleParticipant? Target;
    public int ExpiredMask;
    public long Requested;
    public long Completed;
}

/// <summary>Message window timing, independent of the action performance.</summary>
public sealed class BattleMessage
{
    public Step Stage;
    public int Frames, Text;
    public long Rendered;
    public bool Pressed;
    /// <summary>
    /// Called repeatedly until it returns true. A zero message or a defeated hit finishes at once.
    /// Otherwise, three calls render the message, and the Shown stage lasts up to 59 calls or ends
    /// on the first call after Pressed is set. One Closing call follows before completion. Done,
    /// like any unlisted stage, returns true.
    /// </summary>
    public bool Advance(int message, bool defeatedHit)
    {
        switch (Stage)
        {
            case Step.None:
                if (message == 0 || defeatedHit) { Stage = Step.Done; return true; }
                Text = message;
                // Counts messages started, not frames.
                ++Rendered;
                Stage = Step.Rendering;
                Frames = 3;
                return false;
            case Step.Rendering:
                if (--Frames > 0) return false;
                Stage = Step.Shown;
                Frames = 59;
                return false;
            case Step.Shown:
                bool pressed = Pressed;
                // The press is consumed on every Shown call, so one press closes only one message.
                Pressed = false;
                if (!pressed && --Frames > 0) return false;
                Stage = Step.Closing;
                return false;
            case Step.Closing:
                Stage = Step.Done;
                return true;
        }
        return true;
    }

    public enum Step : byte { None, Rendering, Shown, Closing, Done }
}

public sealed class TurnEndPoses
{
    public bool Presented;
    public long Requested, Completed;
    public int ResultHp, ResultEp, ResultFuel, ResultSlot = -1;
}

public sealed class BattleTiming
{
    public BattleParticipant? ReloadTarget;
    public bool Enabled;
    /// <summary>
    /// One entry per battle slot, matching BattleState.SlotCount of 11.
    /// </summary>
    public int[] Order { get; } = new int[11];
    public long Requested, Completed;
    public long SelectRequested, SelectCompleted;
    public long InitializeRequested, InitializeCompleted;
    public int Cursor, ReloadValue, ForcedActor;
    public int ActiveSlot = -1, ReloadCompletedSlot = -1;
}
