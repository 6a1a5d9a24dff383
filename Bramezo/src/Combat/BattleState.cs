using System;
using System.Collections.Generic;
using System.Numerics;
using CalnoDex.Party;

namespace Bramezo.Combat;

/// <summary>
/// Story combat state. History belongs to this battle only, so a field-only skip
/// remains inside the field VM.
/// </summary>
public sealed class BattleState
{
    /// <summary>
    /// Slots 0-2 are the party and 3-10 are the enemies; every slot &lt; 3 test below relies on
    /// this split.
    /// </summary>
    public const int SlotCount = 11;
    /// <summary>The party's slots, 0-2.</summary>
    public const int PlayableCount = 3;
    private readonly BattleParticipant[] _participants = new BattleParticipant[SlotCount];
    public DamagePacket[] Damage { get; } = new DamagePacket[SlotCount];
    public bool[] HpChanged { get; } = new bool[SlotCount];
    /// <summary>
    /// Battle formations: eight rows per band. Rows 0-7 are the party on foot,
    /// 8-15 the enemies on foot, and 16-31 the same two bands in Gear.
    /// </summary>
    public FormationRow[] Formations { get; } = new FormationRow[32];
    /// <summary>Statuses carried on a combatant across party changes (800e00b8).</summary>
    public StatusExpiration StatusExpiration { get; } = new();
    /// <summary>Turn-ending status expiry and party clock maintenance (800ddf68).</summary>
    public BattleTiming Timing { get; } = new();
    /// <summary>The two end-turn poses and their paused recovery (800dea38/800debd4).</summary>
    public TurnEndPoses TurnEnd { get; } = new();
    /// <summary>The combat log's damage/sight-restore text (800e5b98/800e5b28).</summary>
    public BattleMessage Message { get; } = new();
    /// <summary>Battle-message control, the party alert and the cockpit lamps.</summary>
    public BattleControls Controls { get; } = new();
    /// <summary>Battle inventory and its player request.</summary>
    public BattleItems Items { get; } = new();

    /// <summary>
    /// A DrawingRecipient of -1 falls back to the playback's current target.
    /// </summary>
    public int CurrentDrawingRecipient => DrawingRecipient >= 0
        ? DrawingRecipient : Queue.Playback.Current.Target;

    /// <summary>Signed gray draw points (800e06d4/800e5b14).</summary>
    public AbilityTargets AbilityTargets { get; }

    /// <summary>An ability's target choice and its cockpit screen (80087f98).</summary>
    public BattleSelection Selection { get; } = new();

    public BattleDamageDisplays Displays { get; } = new();

    /// <summary>The enemy brain's input (800e5700) and move/escape verdicts.</summary>
    public EnemyDecisions Decisions { get; } = new();
    /// <summary>Per-combatant records of the action in hand (800e54a0).</summary>
    public BattleActionRecords Records { get; } = new();

    /// <summary>
    /// This shadows the unmodelled bytes of each 28-byte placement and is indexed as slot * 28 +
    /// field.
    /// </summary>
    private readonly byte[] _placementReserved = new byte[28 * SlotCount];

    /// <summary>
    /// A tail byte of one combatant placement the battle does not model: the host
    /// case of 800e02e4 must read it to draw a position it does not own.
    /// </summary>
    public int PlacementTailByte(uint address, string reader)
    {
        // The subtraction is done in long so that an address below the base comes out negative and
        // fails the check, instead of wrapping round as a uint.
        long offset = address - 0x800DE130L;
        if (offset < 0 || offset >= 28 * SlotCount)
            throw new InvalidOperationException($"{reader} reads {address:x8}, outside the combatant placements.");
        // Each placement record is 28 bytes. For example, offset 46 is slot 1, field 18.
        int slot = (int)(offset / 28), field = (int)(offset % 28);
        // The live record: facing, form byte, then the position in twelfth-world
        // that the pose loops move (skipping their padding halfwords).
        if (field is 12 or 13 or >= 20 and <= 25)
            return _placementReserved[slot * 28 + field];
        Vector3 position = _participants[slot].Home;
        // The stored third axis is the negated model Y, so reads and writes must both flip the
        // sign.
        float value = field switch
        {
            14 or 15 => position.X, 16 or 17 => position.Z, 18 or 19 => -position.Y,
            _ => throw new InvalidOperationException($"{reader} reads unmodelled combatant placement {slot} +{field:x2}."),
        };
        // Positions are 1/64-unit fixed point, cut to 16 bits; even fields give the low byte and
        // odd fields the high byte. For example, X = 1.5 gives 96 = 0x0060, so +14 reads 0x60 and
        // +15 reads 0x00. X = -1 gives 0xFFC0, so +14 reads 0xC0 and +15 reads 0xFF.
        return (int)((ushort)(int)MathF.Round(value * 64) >> ((field & 1) * 8) & 0xFF);
    }

    /// <summary>
    /// Writes a tail half of one combatant placement the battle does not model
    /// (turn-start poses 8002cce4/8002d510/800339a0).
    /// </summary>
    public void StorePlacementTailHalfword(uint address, int value, string writer)
    {
        long offset = address - 0x800DE130L;
        // The whole halfword must fit inside the 308 bytes, and an odd offset is refused, so only
        // even fields reach the switch.
        if (offset < 0 || offset + 2 > 28 * SlotCount || (offset & 1) != 0)
            throw new InvalidOperationException($"{writer} stores {address:x8}, outside the combatant placements.");
        int slot = (int)(offset / 28), field = (int)(offset % 28);
        // The value is taken as a signed 16-bit number. For example, 0xFFC0 gives -64, which is
        // -1.0.
        float position = (short)value / 64f;
        switch (field)
        {
            // Only even fields arrive here, so the case at 24 stores bytes 24 and 25, which is the
            // same span the reader serves for 20 to 25.
            case 12 or 13 or >= 20 and <= 24:
                // Bytes are stored low byte first, matching the order PlacementTailByte reads
                // back.
                _placementReserved[slot * 28 + field] = (byte)value;
                _placementReserved[slot * 28 + field + 1] = (byte)(value >> 8);
                return;
            case 14: _participants[slot].Home.X = position; return;
            case 16: _participants[slot].Home.Z = position; return;
            case 18: _participants[slot].Home.Y = -position; return;
        }
        throw new InvalidOperationException($"{writer} stores {address:x8}: unmodelled combatant placement {slot} +{field:x2}.");
    }

    public BattleParticipant this[int slot] => _participants[slot];

    /// <summary>The text overlay state (800e01ac/8011fe88): out once the first
    /// damage or set-ability message shows.</summary>
    public BattleRewards Rewards { get; set; } = new();

    /// <summary>
    /// Boards one party member into a Gear row: its own row when that is free,
    /// otherwise the first free one (80088490).
    /// </summary>
    public CalnoDex.Combat.CommandResult PlaceGear(int slot)
    {
        // The uint cast also turns away a negative slot; only party slots 0-2 can board.
        if ((uint)slot >= 3 || !_participants[slot].Filled)
            return new(false, $"80088490: battle slot {slot} holds no party member to board.");
        var candidate = _participants[slot];
        int row = candidate.Row;
        // Party Gear rows are formations 16-23. If the combatant's own row is out of range or
        // taken, the first empty one is used.
        if ((uint)row >= 8 || Formations[row + 16].Count != 0)
        {
            row = 0;
            while (row < 8 && Formations[row + 16].Count != 0) row++;
            if (row == 8)
                return new(false, "80088490: all eight party Gear rows (800d301c + 40h..5ch) are taken.");
        }
        candidate.Row = row;
        candidate.Member = 0;
        // A Gear row holds one fighter at spot 0, so the count and mask are set outright rather
        // than added to.
        Formations[row + 16].Count = 1;
        Formations[row + 16].MemberMask = 1;
        // The first Gear stand of the chosen row.
        candidate.Home = GearPositions[row, 0];
        return CalnoDex.Combat.CommandResult.Success;
    }

    /// <summary>
    /// Moves a combatant into the row of another: it leaves its own row (800883ac)
    /// and takes the first free spot of the target's row (80087edc).
    /// </summary>
    public CalnoDex.Combat.CommandResult MoveRow(int slot, int target)
    {
        if ((uint)slot >= SlotCount || (uint)target >= SlotCount)
            return new(false, $"80087edc: slots {slot} / {target} lie outside the battle.");
        var participant = _participants[slot];
        int row = _participants[target].Row;
        // If the combatant is already in the target's row, it is a success with no change.
        if (participant.Row == row) return CalnoDex.Combat.CommandResult.Success;
        int band = slot >= 3 ? 8 : 0;
        if ((uint)(row + band) >= (uint)Formations.Length)
            return new(false, $"80087edc: slot {target}'s row byte {row} names no row (800d301c + {row + band:x}h*4).");
        // A full row (four fighters) is also reported as success, and the combatant stays where it
        // was.
        if (Formations[row + band].Count >= 4) return CalnoDex.Combat.CommandResult.Success;
        if ((uint)row >= (uint)RowPositions.Length)
            return new(false, $"80087edc: row {row} has no spots in the arena configuration (+4 + row*20h).");
        // All refusals come before this call, so a failed move leaves the formations unchanged.
        // The row it leaves is on foot or on Gear, following Mounted.
        if (!LeaveRow(participant, participant.Mounted))
            return new(false, $"80087edc: slot {slot} has no formation row to leave (800883ac).");
        ref var newRow = ref Formations[row + band];
        newRow.Count = (newRow.Count + 1) & 0xFF;
        int freeSpot = 0;
        while (freeSpot < 4 && (newRow.MemberMask & (1 << freeSpot)) != 0) freeSpot++;
        participant.Member = freeSpot;
        participant.Row = row;
        newRow.MemberMask = (newRow.MemberMask | (1 << freeSpot)) & 0xFF;
        // Enemies use the spots after the party's three.
        participant.Home = RowPositions[row][freeSpot + (slot < 3 ? 0 : 3)];
        return CalnoDex.Combat.CommandResult.Success;
    }

    /// <summary>
    /// Moves a mounted combatant's Gear into the row of another, on its side's Gear band. A Gear
    /// row holds one fighter at spot 0, so a taken row, like a full foot row, is a success with
    /// no change.
    /// </summary>
    public CalnoDex.Combat.CommandResult MoveGearRow(int slot, int target)
    {
        if ((uint)slot >= SlotCount || (uint)target >= SlotCount)
            return new(false, $"80087edc: slots {slot} / {target} lie outside the battle.");
        var participant = _participants[slot];
        int row = _participants[target].Row;
        if (participant.Row == row) return CalnoDex.Combat.CommandResult.Success;
        // Party Gear rows are formations 16-23 and enemy Gear rows 24-31.
        int band = 16 + (slot >= 3 ? 8 : 0);
        if ((uint)row >= 8)
            return new(false, $"80087edc: slot {target}'s row byte {row} names no Gear row (800d301c + {row + band:x}h*4).");
        if (Formations[row + band].Count != 0) return CalnoDex.Combat.CommandResult.Success;
        if (!LeaveRow(participant, true))
            return new(false, $"80087edc: slot {slot} has no Gear row to leave (800883ac).");
        participant.Row = row;
        participant.Member = 0;
        Formations[row + band].Count = 1;
        Formations[row + band].MemberMask = 1;
        participant.Home = GearPositions[row, slot < 3 ? 0 : 1];
        return CalnoDex.Combat.CommandResult.Success;
    }

    /// <summary>Marks a combatant as boarded: its on-Gear flag, out of its foot
    /// row, and its body switched to the Gear.</summary>
    public void Boarded(int slot)
    {
        var participant = _participants[slot];
        participant.Character.EntityFlags |= 0x80;     // Session flags: on Gear.
        // The combatant leaves its foot row before its body is switched.
        LeaveRow(participant, false);
        participant.SetBody(true);
    }

    /// <summary>Takes a combatant out of the row it sits in (its player side and mounted flag).</summary>
    public bool LeaveRow(BattleParticipant participant, bool mounted)
    {
        // The row index is the row, plus 8 for an enemy, plus 16 when mounted. For example, enemy
        // slot 5 in row 2 on Gear gives 2 + 8 + 16 = 26.
        int row = participant.Row + (participant.Slot >= 3 ? 8 : 0) + (mounted ? 16 : 0);
        // A false result means nothing was changed.
        if ((uint)row >= (uint)Formations.Length || (uint)participant.Member >= 16) return false;
        ref var old = ref Formations[row];
        // The count is kept as a byte, so leaving an empty row wraps it to 255 rather than going
        // negative.
        old.Count = (old.Count - 1) & 0xFF;
        old.MemberMask = (old.MemberMask & ~(1 << participant.Member)) & 0xFF;
        return true;
    }

    /// <summary>
    /// Labels the escort slots. Only records 0 required existence for the earlier
    /// vehicle simulation; both guests must exist in a faithful escort formation.
    /// </summary>
    internal void FieldEscort(BramezoWorld world, CharacterState first, CharacterState second)
    {
        var actor = world.PartyRecord(0)
            ?? throw new InvalidOperationException("A guest-Gear formation needs a member in party slot 0.");
        // This check runs before any slot is replaced, so a refused call leaves the battle
        // untouched.
        for (int slot = 0; slot < 3; slot++)
            if (_participants[slot].Filled)
                throw new InvalidOperationException("An escort formation must select its final party before admitting fighters.");
        // The battle's party slot 0 is always Claudus (battle VAS 80063490) -
        // always in the fight, always first.
        _participants[0] = new(world.Roster, 0, actor, true);
        _participants[1] = new(1);
        _participants[1].SetGuest(first);
        _participants[2] = new(2);
        _participants[2].SetGuest(second);
    }
    /// <summary>What each row's echoes may reach (800e030c/800e621c).</summary>
    public bool[,] AccessibleRows { get; } = new bool[8, 8];
    public TurnCycle Cycle { get; set; } = new();
    public BattleActionQueue Queue { get; } = new();
    /// <summary>The first-group combo (70d..70fh): the chosen inputs and ATE
    /// usage that decide the 71b wallop before the ids are applied.</summary>
    public BattleComboSelection ComboSelection { get; } = new();
    public List<BattleAction> PlayerPlan = new(32);
    public int DrawingRecipient = -1;
    public int PreparedAbility = -1;
    /// <summary>Home positions per row of each band (800e02e4), -24..24 stops.</summary>
    public Vector3[][] RowPositions { get; set; } = [];
    /// <summary>Gear stand positions per band and slot, player side (800e1c18).</summary>
    public Vector3[,] GearPositions { get; } = new Vector3[8, 2];
    public BattleWaypoint[][][] Routes { get; set; } = [];
    /// <summary>The cursor target (80087f98); -1 cancels.</summary>
    public int SelectedTarget = -1;
    /// <summary>The first-group combo input symbols (battle VAS 800642e0).</summary>
    public readonly byte[] InputCodes = new byte[7];
    /// <summary>The active Gear key tier (800642f4/800e54f4); -1 leaves no
    /// tutorial and leaves the inputs zeroed.</summary>
    public int GearTier = -1;
    /// <summary>The four Gear inputs, stored at eight entries (8006432c).</summary>
    public readonly byte[] GearInputs = new byte[8];
    /// <summary>The Gear key window's expected slot within the active tier (800787b8).</summary>
    public int GearStep;
    public int GearTurnLevel;
    public int EventCockpit = -1;
    public bool[,] PlayerForms { get; } = new bool[3, 2];
    public TargetNavigation Navigation { get; } = new();
    public TargetPriority Priority { get; } = new();
    /// <summary>
    /// These are the largest damage values allowed on foot and on Gear.
    /// </summary>
    public int FootDamageCap = 9999, GearDamageCap = 9999;
    public bool FormationCommitted;
    public BattleCinematicState Script;
    public int SentinelRow;
    public BattlePhase Phase;
    public bool Combo;
    public int ConditionMessage;
    public bool EtherCastFailed;
    public int RemainingAp;
    public int Chain;
    public int PlayerHitMask;
    public int InputCount;
    public int DeathblowsTriggered;
    public int DefeatedMask;
    public int EscapeRoll;
    public bool EscapeSucceeded;
    /// <summary>MOV/MIV/MAG zero their unknown field-script input before setup
    /// (battle VAS 800c7298).</summary>
    public bool HealBaseStats;
    /// <summary>The reactive volley's four hit flags (800e20ac), which
    /// 8006d188/8006d1ec latch into the text scroll's count/line (800e20a9);
    /// 80066e9c turns a set bit into the scroll's +2 "many" marker.</summary>
    public int DamageResultMask;
    /// <summary>Which reactive hits are recoveries (8006d980, beq v0,1: 1 = heal) -
    /// the rebuilt Damage messages are heard at 1, not 1.5, so the result-hit
    /// voice runs again: two results, two sounds (800e20a9 = 2).</summary>
    public int RecoveryMask;
    public AttackInput LastAttack;
    /// <summary>Combat records' Gear key delays (800e54be/+16h, 800e60ec);
    /// negative offsets address the friendly block's foot and gear sections
    /// (800e54d0, 800e60f4) first.</summary>
    public short[] RecordDelays { get; } = new short[RecordDelayCount];
    /// <summary>
    /// This marks a record delay that is not known.
    /// </summary>
    public const short UnknownDelay = short.MinValue;
    public const int FootRecords = 38;       // 800e54d0, 13h entries x2
    public const int GearRecords = 42;       // 800e60f4, 15h entries x2
    public const int CommonRecords = 200;    // 800e54be, 64h entries x2
    public const int PartyRecordDelays = 240; // 800e60ec, 78h entries x2.
    /// <summary>
    /// This equals CommonRecords + PartyRecordDelays (200 + 240). The foot and Gear sections are
    /// reached through negative offsets.
    /// </summary>
    public const int RecordDelayCount = 440;

    internal BattleState(BramezoWorld world, bool fieldParty = true)
    {
        AbilityTargets = new(world);
        for (int slot = 0; slot < SlotCount; slot++)
        {
            // A party record that is null counts as not mounted.
            _participants[slot] = slot < 3 && fieldParty
                ? new(world.Roster, slot, world.BattlePartyMember(slot),
                      world.PartyRecord(slot)?.Mounted == true)
                : new(slot);
            Damage[slot].Type = -1;
        }
    }
}
