namespace Bramezo.Combat;

/// <summary>
/// The 32 action records the attack method and its impact builders write
/// (800c3fe8 .. 800c48e8, 72 bytes each). Bytes the traced builders leave
/// unwritten are UNKNOWN, and reading one throws instead of defaulting.
/// </summary>
public sealed class BattleActionRecords
{
    private readonly byte[] _bytes = new byte[Size * Count];
    private readonly bool[] _known = new bool[Size * Count];
    private readonly int[] _accumulatedType = new int[11];
    private readonly int[] _accumulatedAmount = new int[11];

    public int NameLabels { get; set; } = 1;

    public const uint Base = 0x800C3FE8;
    public const int Size = 0x48;
    public const int Count = 32;
    /// <summary>
    /// Layout of a 72-byte record: amounts 00..15, halfword 16..17, types 18..22, actor 23, totals
    /// 24..39, halfword 3a..3b, total types 3c..46, kind 47. The 32 records span 0x900 bytes.
    /// </summary>
    private const int Amounts = 0;
    private const int Halfword16 = 0x16;
    private const int Types = 0x18;
    private const int Actor = 0x23;
    private const int Accumulated = 0x24; // 80085454: the running total.
    private const int Halfword3a = 0x3a;
    private const int AccumulatedTypes = 0x3c;
    private const int Kind = 0x47;

    public BattleActionRecords()
    {
        Array.Fill(_known, true); // .bss starts zeroed; it is written by traced builders.
    }

    // 800c3eac+2dah: the attack method's record index. Builders that use it
    // throw until BeginTurn or SetIndex defines it, since a wrong slice
    // would be plausible output.
    private bool _indexKnown;
    private int _index;
    public int Index
    {
        get
        {
            if (!_indexKnown) throw new InvalidOperationException(
                "The action record index ([800c3eac]+2dah) is not known.");
            return _index;
        }
    }

    public void BeginTurn()
    {
        ResetAccumulators();
        // The index becomes 0 after the totals reset, so the turn's first builder writes record 0.
        SetIndex(0);
        NameLabels = 1;
    }

    public void ResetAccumulators()
    {
        // 0xFF marks a slot with no total yet, so the first packet of type 0, 2 or 5 replaces it.
        Array.Fill(_accumulatedType, 0xFF);
        Array.Fill(_accumulatedAmount, 0);
    }

    public void SetIndex(int index)
    {
        _index = index;
        _indexKnown = true;
    }

    /// <summary>Rewrites every record's kind byte, and with an actor its actor and halfword 16.</summary>
    public void ResetKinds(int kind = 0xFF, int actor = -1, int h16 = Unwritten)
    {
        for (var record = 0; record < Count; record++)
        {
            Set(record, Kind, kind);
            if (actor >= 0)
            {
                Set(record, Actor, actor);
                Half(record, Halfword16, h16);
            }
        }
    }

    /// <summary>80085388: clears the current record's eleven packets.</summary>
    public void Clear()
    {
        // Without an index the clear cannot be placed, so the whole table is abandoned rather than
        // a guessed record being written.
        if (!_indexKnown)
        {
            Forget("80085388 with an unknown record index");
            return;
        }
        for (var slot = 0; slot < BattleState.SlotCount; slot++)
        {
            Set16(_index, 2 * slot, 0);
            Set(_index, Types + slot, 0xFF);
            Set16(_index, Accumulated + 2 * slot, 0);
            Set(_index, AccumulatedTypes + slot, 0xFF);
        }
    }

    /// <summary>Writes a record's actor, kind and halfwords at the current index.</summary>
    public void Record(int kind, int actor, int h16 = Unwritten, int h3a = Unwritten, bool advance = true)
    {
        if (!_indexKnown)
        {
            Forget($"record kind {kind:x2} at an unknown record index");
            return;
        }
        // Record 32 would start at byte 2304, past the end of both arrays, so it throws with the
        // record address instead.
        if (_index >= Count)
        {
            throw new InvalidOperationException(
                $"The record builders write record {_index}, past the {Count} action records " +
                $"(800c3fe8 + {_index:x} * 48h).");
        }
        Set(_index, Actor, actor);
        Set(_index, Kind, kind & 0xFF);
        Half(_index, Halfword16, h16);
        Half(_index, Halfword3a, h3a);
        // With advance false the index stays on this record, which Return relies on.
        if (advance) _index++;
    }

    private void Half(int record, int offset, int value)
    {
        // Both markers are negative, so callers pass halfwords masked to 0..0xFFFF.
        if (value == Untouched) return;
        if (value == Unwritten)
        {
            Unknown(record, offset, 2);
            return;
        }
        Set16(record, offset, value);
    }

    public const int Unwritten = -1; // the field becomes unknown.
    public const int Untouched = -2; // the field is left alone.

    /// <summary>A playback step: -1 is none (80059ac8).</summary>
    public bool TryPlaybackRecord(int step, out int record)
    {
        // The unsigned compare sends negative steps to -1 along with steps past the table.
        record = (uint)step < (uint)_playbackRows.Length ? _playbackRows[step] : -1;
        return record >= 0;
    }

    private int[] _playbackRows = Array.Empty<int>();
    private int _calculated = -1;

    public DamagePackets ResultPackets(int record, string reader)
    {
        var packets = new DamagePackets();
        for (var slot = 0; slot < BattleState.SlotCount; slot++)
        {
            var type = Type(record, slot, reader);
            packets[slot] = new DamagePacket
            {
                Type = type == 0xFF ? -1 : type,
                Amount = Read16((uint)(Base + record * Size + 2 * slot), reader),
                Total = Read16((uint)(Base + record * Size + Accumulated + 2 * slot), reader),
                TotalKind = Read8((uint)(Base + record * Size + AccumulatedTypes + slot), reader),
            };
        }
        return packets;
    }

    private bool _approachBuilt;
    private bool _targetChosen;

    public void BeginCommandPhase()
    {
        _approachBuilt = false;
        _targetChosen = false;
    }

    /// <summary>80089c08: a slot's bit in a target mask.</summary>
    public static int Bit(int slot)
    {
        // Only slots 0..15 are allowed, and bit 15 still fits the 16-bit mask fields.
        if ((uint)slot >= 16)
        {
            throw new InvalidOperationException(
                $"80089c08 reads the bit of slot {slot} past the table 800c3448.");
        }
        return 1 << slot;
    }

    private BattleState _battle;

    /// <summary>80087cc0 reads 800c3448 + target entity * 16 + 8 (questab
    /// flag bit 11).</summary>
    private bool Flagged(int target)
    {
        if ((uint)target >= 11)
        {
            throw new InvalidOperationException(
                $"80087cc0 reads the entity of target {target}.");
        }
        // 0x800 is flag bit 11.
        return (Status34(target) & 0x800) != 0;
    }

    /// <summary>
    /// The flagged enemies among a target mask, in the order 80088bc0 tests them.
    /// </summary>
    private int FlaggedEnemies(int mask)
    {
        var hits = 0;
        for (var target = CombatParties.HeroCount; target < CombatParties.PartySize; target++)
        {
            // 0xFFF8 drops slots 0..2, so only slots 3..10 can be reported; the result keeps one
            // bit per slot.
            if ((mask & 0xFFF8 & (1 << target)) != 0
                && (Status34(target) & 0x800) != 0)
            {
                hits |= 1 << target;
            }
        }
        return hits;
    }

    /// <summary>
    /// Builds one prepared action's records and the playback rows its drawing steps read. An
    /// enemy's plan rows are written one by one. A player's program writes its approach, its
    /// inputs with their impacts (an attack, technique or fire attack per input, an item, or the
    /// whole combination) and its return. Records start at 0 for every action; the running
    /// totals restart with each enemy action and carry through a player's command phase.
    /// </summary>
    public void Build(BattleState battle, BattleParticipant actor, BattleProgram? program, TurnKind kind,
        ReadOnlySpan<BattleAction> plan)
    {
        _battle = battle;
        int slot = actor.Slot;
        if (slot >= 3 || kind == TurnKind.Skipped)
            BeginTurn();
        else
        {
            // The first action of a command phase starts the phase's totals.
            if (!_targetChosen) ResetAccumulators();
            _targetChosen = true;
            SetIndex(0);
        }
        var rows = new int[plan.Length];
        Array.Fill(rows, -1);
        if (slot >= 3)
        {
            for (var step = 0; step < plan.Length; step++)
            {
                int first = _index;
                EnemyRow(slot, in plan[step]);
                // A step draws from the last record its row wrote, if any.
                if (_indexKnown && _index > first) rows[step] = _index - 1;
            }
            _playbackRows = rows;
            return;
        }
        int target = -1, mask = 0;
        foreach (var action in plan)
        {
            if (action.Kind is not (BattleActionKind.Attack or BattleActionKind.FireAttack or BattleActionKind.Item)) continue;
            mask |= action.TargetMask != 0 ? action.TargetMask : 1 << action.Target;
            if (target < 0) target = action.TargetMask != 0 ? System.Numerics.BitOperations.TrailingZeroCount(action.TargetMask) : action.Target;
        }
        switch (program)
        {
            case BattleProgram.PlayerApproach:
                // One approach record per command phase.
                foreach (var action in plan)
                    if (action.Kind == BattleActionKind.Approach && !_approachBuilt)
                    {
                        _approachBuilt = true;
                        int at = _index;
                        ApproachRecord(slot, actor.Character.Id, action.TargetMask != 0
                            ? System.Numerics.BitOperations.TrailingZeroCount(action.TargetMask) : action.Target);
                        if (_indexKnown && _index > at) rows[0] = at;
                    }
                break;
            case BattleProgram.PlayerCombo:
            {
                var inputs = new List<int>();
                var packets = new List<DamagePacket[]>();
                foreach (var action in plan)
                    if (action.Kind == BattleActionKind.Attack)
                    {
                        // Foot Deathblow row n is damage record 7 + n.
                        inputs.Add(action.DamageRecord - 7);
                        var impact = action.Impact;
                        packets.Add(((ReadOnlySpan<DamagePacket>)impact).ToArray());
                    }
                if (target >= 0)
                    ComboInput(slot, target, Flagged(target), inputs.ToArray(), packets.ToArray(), true);
                break;
            }
            case BattleProgram.PlayerItem:
                foreach (var action in plan)
                    if (action.Kind == BattleActionKind.Item)
                    {
                        var impact = action.Impact;
                        ItemInput(slot, mask, FlaggedEnemies(mask), action.Argument, impact, true);
                    }
                break;
            case BattleProgram.PlayerAttack:
            case BattleProgram.PlayerTechnique:
                foreach (var action in plan)
                    if (action.Kind is BattleActionKind.Attack or BattleActionKind.FireAttack)
                    {
                        int targets = action.TargetMask != 0 ? action.TargetMask : 1 << action.Target;
                        var impact = action.Impact;
                        AbilityInput(slot, targets, FlaggedEnemies(targets), action.DamageRecord, impact, true);
                    }
                break;
            case BattleProgram.PlayerReturn:
                Return(slot);
                break;
        }
        // The drawing steps read the records in order: an approach its 0xFD, every input its own
        // record past any 0xF3, an item its 0xF5, and a return the 0xFE record.
        int record = 0;
        for (var step = 0; step < plan.Length && _indexKnown; step++)
        {
            int wanted = plan[step].Kind switch
            {
                BattleActionKind.Approach => 0xFD,
                BattleActionKind.Item => 0xF5,
                BattleActionKind.Return => 0xFE,
                BattleActionKind.Attack or BattleActionKind.FireAttack => -2,
                _ => -1,
            };
            if (wanted == -1) continue;
            for (var at = record; at < Count && at <= _index; at++)
            {
                int found = Byte(at, Kind);
                if (found < 0 || found == 0xF3 || found == 0xFF) continue;
                if (wanted == -2 ? found < 0xF3 : found == wanted)
                {
                    rows[step] = at;
                    record = wanted == 0xFE ? at : at + 1;
                    break;
                }
            }
        }
        _playbackRows = rows;
    }

    /// <summary>
    /// The return record (kind 0xfe) at the current index, which stays in place.
    /// </summary>
    public void Return(int slot) => Record(0xFE, slot, Untouched, Untouched, false);

    /// <summary>The turn-start approach (80088bb4 / 8008c844).</summary>
    public void ApproachRecord(int slot, int character, int target)
    {
        if (character == 4) return; // 80086500
        Record(0xFD, slot, Bit(target), 0, true);
    }

    /// <summary>8008d6b0: one input's record and its return.</summary>
    public void AbilityInput(int slot, int mask, int flaggedEnemies, int record,
        ReadOnlySpan<DamagePacket> packets, bool totals)
    {
        // This runs before the index check, so all 32 kind bytes are 0xFF even when the index is
        // unknown; Forget then abandons them with the rest.
        ResetKinds();
        if (!_indexKnown)
        {
            Forget($"the ability input of slot {slot} at an unknown record index");
            return;
        }
        if (flaggedEnemies != 0)
        {
            Record(0xF3, slot, Untouched, flaggedEnemies);
        }
        // The optional 0xF3 record has already advanced the index, so the clear and the packets go
        // to the next record.
        Clear();
        _calculated = record & 0xFFFF;
        // The packets are committed before Record advances the index; the other order would put
        // them in the following record.
        CommitAt(_index, packets, totals);
        Record(_calculated & 0xFF, slot, mask & 0xFFFF, Untouched);
        // The return does not advance, so the index ends on the return record.
        Return(slot);
    }

    /// <summary>8008de98: the item record with halfword 16 = mask and
    /// halfword 3a = word, then its return.</summary>
    public void ItemInput(int slot, int mask, int flaggedEnemies, int word,
        ReadOnlySpan<DamagePacket> packets, bool totals)
    {
        ResetKinds();
        if (!_indexKnown)
        {
            Forget($"the item input of slot {slot} at an unknown record index");
            return;
        }
        if (flaggedEnemies != 0)
        {
            Record(0xF3, slot, Untouched, flaggedEnemies);
        }
        Clear();
        CommitAt(_index, packets, totals);
        Record(0xF5, slot, mask & 0xFFFF, word);
        Return(slot);
    }

    /// <summary>
    /// The Combo inputs' records and their return; inputs with a 0xff low
    /// byte are skipped.
    /// </summary>
    public void ComboInput(int slot, int target, bool flagged,
        ReadOnlySpan<int> inputs, ReadOnlySpan<DamagePacket[]> packets, bool totals)
    {
        // Bit throws here for a target past 15, before the index check.
        ResetKinds(actor: slot, h16: Bit(target));
        if (!_indexKnown)
        {
            Forget($"the Combo of slot {slot} at an unknown record index");
            return;
        }
        if (flagged)
        {
            Record(0xF3, slot, Untouched, Bit(target));
        }
        for (var i = 0; i < BattleComboSelection.Rows && i < inputs.Length; i++)
        {
            // A skipped input writes no record but still uses up its packets entry, so packets
            // stays indexed by input position.
            if ((inputs[i] & 0xFF) == 0xFF) continue;
            // Addition binds tighter than &, so this is (input + 7) & 0xFFFF. The record kind
            // below is the same value's low byte, since + 8 + 0xFF is + 7 modulo 256: input 0x20
            // gives kind 0x27.
            _calculated = inputs[i] + 7 & 0xFFFF;
            // With totals, each packets entry must hold exactly 11 packets, because the copy into
            // 11 slots throws on more; without totals it needs at least 11.
            CommitAt(_index, packets[i], totals);
            Record((inputs[i] + 8 + 0xFF) & 0xFF,
                slot, Bit(target), Untouched);
        }
        Return(slot);
    }

    private void CommitAt(int record, ReadOnlySpan<DamagePacket> packets, bool totals)
    {
        if (!totals)
        {
            // Without totals, the caller's Total and TotalKind are written as given.
            Commit(record, packets);
            return;
        }
        // Totals work on a stack copy, so the caller's packets keep their own Total and TotalKind
        // while the accumulators still advance.
        Span<DamagePacket> accumulated = stackalloc DamagePacket[11];
        packets.CopyTo(accumulated);
        CommitTotals(accumulated);
        Commit(record, accumulated);
    }

    private int Status34(int slot) =>
        (_battle ?? throw new InvalidOperationException("No battle is building records."))[slot]
            .Character.Status34;

    private void EnemyRow(int slot, in BattleAction row)
    {
        // Every row clears the current record first, and FollowUp writes nothing further.
        Clear();
        switch (row.Kind)
        {
            case BattleActionKind.Attack:
                Named(slot, in row);
                _calculated = row.Animation & 0xFF;
                // The impact goes into the record before Record advances past it.
                Commit(_index, row.Impact);
                Record(row.Animation & 0xFF, slot);
                return;
            case BattleActionKind.Approach:
                Record(0xFD, slot);
                return;
            case BattleActionKind.DefaultAnimation:
                Record(0xFC, slot);
                return;
            case BattleActionKind.Animation:
                Record(row.Animation & 0xFF, slot);
                return;
            case BattleActionKind.CopyEnemy:
                Record(0xFB, slot);
                return;
            case BattleActionKind.ShowName:
                ShowName(slot, row.Label);
                return;
            case BattleActionKind.PrepareAbility:
                Named(slot, in row);
                Record(0xF4, slot);
                return;
            case BattleActionKind.Delay:
                Record(0xF7, slot);
                return;
            case BattleActionKind.Camera:
                Record(0xF6, slot);
                return;
            case BattleActionKind.HideName:
                if (row.Label >= 0) Record(0xF8, slot);
                return;
            case BattleActionKind.FollowUp:
                break;
            default:
                Forget($"row kind {row.Kind} of slot {slot}");
                break;
        }
    }

    private void ShowName(int slot, int label)
    {
        if (label >= 0) Record(0xFA, slot);
    }

    private void Named(int slot, in BattleAction row)
    {
        // A named row writes the name record (only when it has a label), then 0xF7 and 0xF8, all
        // before its own record.
        if (row.Name == 0) return;
        ShowName(slot, row.Label);
        Record(0xF7, slot);
        Record(0xF8, slot);
    }

    /// <summary>Record 0 with one target's turn-end result.</summary>
    public void TurnEndResult(int slot, int type, int amount)
    {
        SetIndex(0);
        Clear();
        // The clear leaves every other slot with type 0xFF and amount 0.
        Set(0, Types + slot, type & 0xFF);
        Set16(0, 2 * slot, amount);
    }

    /// <summary>Record 0 with one target's scripted damage type.</summary>
    public void ScriptedDamage(int target, int type)
    {
        SetIndex(0);
        Clear();
        SetType(0, target, type);
    }

    /// <summary>
    /// 80085454's accumulator: folds each packet's amount into its slot's
    /// running total and stores the total back in the packet.
    /// </summary>
    public void CommitTotals(Span<DamagePacket> packets)
    {
        for (var slot = 0; slot < BattleState.SlotCount; slot++)
        {
            ref var packet = ref packets[slot];
            var type = packet.Type & 0xFF;
            var amount = (int)packet.Amount & 0xFFFF;
            ref var total = ref _accumulatedAmount[slot];
            ref var totalType = ref _accumulatedType[slot];
            var signed = (short)amount;
            var before = (short)total;
            // Types 0 and 5 count as one side and type 2 as the other. An amount from the opposite
            // side cancels against the total, and the larger side keeps its type. With a type-2
            // total of 30, a type-0 amount of 50 leaves 20 of type 0, while an amount of 10 leaves
            // 20 of type 2.
            if (type is 0 or 5)
            {
                if (totalType is 0 or 5)
                {
                    // On the same side the sum wraps at 16 bits, so 0xFFF0 + 0x20 gives 0x10. A
                    // type-5 total stays 5 even when a type-0 amount is added.
                    total = (total + amount) & 0xFFFF;
                }
                else if (totalType == 2)
                {
                    if (signed - before < 0)
                    {
                        total = (before - signed) & 0xFFFF;
                    }
                    else
                    {
                        total = (signed - before) & 0xFFFF;
                        totalType = 0;
                    }
                }
                else
                {
                    // Any other total type, including the 0xFF reset value, is replaced outright
                    // by this packet's amount and type.
                    total = amount;
                    totalType = type;
                }
            }
            else if (type == 2)
            {
                if (totalType == 2)
                {
                    total = (total + amount) & 0xFFFF;
                }
                else if (totalType is 0 or 5)
                {
                    // An amount equal to the total leaves 0 of type 2 here; in the type-0 branch
                    // above, the same tie leaves 0 of type 0.
                    if (signed - before >= 0)
                    {
                        total = (signed - before) & 0xFFFF;
                        totalType = 2;
                    }
                    else
                    {
                        total = (before - signed) & 0xFFFF;
                    }
                }
                else
                {
                    total = amount;
                    totalType = type;
                }
            }
            // A packet of any type other than 0, 2 and 5 leaves the running total alone but still
            // carries its current value out.
            packet = packet with { Total = total, TotalKind = totalType };
        }
    }

    /// <summary>
    /// 80085454's commit: the eleven amount halfwords with their type bytes
    /// and running totals.
    /// </summary>
    public void Commit(int record, ReadOnlySpan<DamagePacket> packets)
    {
        // The unsigned compare also rejects negative records.
        if ((uint)record >= Count)
        {
            throw new InvalidOperationException(
                $"80085454 commits record {record}, past the {Count} action records.");
        }
        for (var slot = 0; slot < BattleState.SlotCount; slot++)
        {
            Set16(record, 2 * slot, (int)packets[slot].Amount & 0xFFFF);
            Set(record, Types + slot, packets[slot].Type & 0xFF);
            // Set16 and Set keep only the low 16 and 8 bits of what they store.
            Set16(record, Accumulated + 2 * slot, packets[slot].Total);
            Set(record, AccumulatedTypes + slot, packets[slot].TotalKind);
        }
    }

    /// <summary>80085568's overwrite of a record's eleven type bytes.</summary>
    public void SetType(int record, int slot, int type)
    {
        // Slots outside 0..10 are ignored without an error.
        if ((uint)slot < 11) Set(record, Types + slot, type & 0xFF);
    }

    /// <summary>
    /// Control flow that diverges on what the records report (80085adc,
    /// 80087574) needs the bytes to be known: a wrong value would make
    /// the trace plausible but wrong. Writes outside the records are not
    /// modelled, so nothing in the traced subset may depend on those either.
    /// </summary>
    public void Write8(uint address, int value)
    {
        // The difference is taken as a long, so addresses below Base come out negative instead of
        // wrapping. Base + 0x50 is record 1, offset 8.
        var offset = (long)address - Base;
        if (offset < 0 || offset >= _bytes.Length)
        {
            throw new InvalidOperationException(
                $"A store to {address:x8} lies outside the action records " +
                "800c3fe8..800c48e8 (not modelled).");
        }
        Set((int)(offset / Size), (int)(offset % Size), value & 0xFF);
    }

    public int Read8(uint address, string reader)
    {
        var offset = (long)address - Base;
        if (offset < 0 || offset >= _bytes.Length)
        {
            throw new InvalidOperationException(
                $"{reader} reads {address:x8}, outside the action records " +
                "800c3fe8..800c48e8 (not modelled).");
        }
        if (!_known[offset]) throw Unknown(address, offset, reader);
        return _bytes[offset];
    }

    /// <summary>A record's signed amount halfword for a slot.</summary>
    public int Amount(int record, int slot, string reader) =>
        (short)Read16((uint)(Base + record * Size + 2 * slot), reader);

    /// <summary>A record's type byte for a slot.</summary>
    public int Type(int record, int slot, string reader) =>
        Read8((uint)(Base + record * Size + Types + slot), reader);

    /// <summary>BRAMEZO_RECORDS_TRACE=1 logs every Forget to standard error.</summary>
    public static bool Trace = Environment.GetEnvironmentVariable("BRAMEZO_RECORDS_TRACE") == "1";

    /// <summary>
    /// The action record's kind byte (+0x47); an unwritten one throws.
    /// </summary>
    public int KindOf(int record, string reader) =>
        Read8((uint)(Base + record * Size + Kind), reader);

    /// <summary>The action record's actor byte (+0x23).</summary>
    public int ActorOf(int record, string reader) =>
        Read8((uint)(Base + record * Size + Actor), reader);

    /// <summary>
    /// Abandons every record byte and the record index after a write the
    /// traced code makes outside the modelled builders.
    /// </summary>
    public void Forget(string writer)
    {
        if (Trace) Console.Error.WriteLine("RECORDS_FORGET " + writer);
        // From here on, every read throws until its bytes are written again, and every builder
        // forgets again until SetIndex or BeginTurn defines the index.
        Array.Fill(_known, false);
        _indexKnown = false;
        _forgotten = writer;
    }

    /// <summary>
    /// Writes outside the records (ornament, item and move settings and the
    /// remaining returns know their record's offset) abandon one kind byte
    /// instead of the table.
    /// </summary>
    public void ForgetKind(int record, string writer)
    {
        // Only the kind byte becomes unknown; the index and all other bytes are kept.
        _known[record * Size + Kind] = false;
        _forgotten = writer;
    }

    public int Read16(uint address, string reader)
    {
        var offset = (long)address - Base;
        // offset + 1 must also be inside the table, so its last byte cannot start a halfword.
        if (offset < 0 || offset + 1 >= _bytes.Length)
        {
            throw new InvalidOperationException(
                $"{reader} reads {address:x8}, outside the action records " +
                "800c3fe8..800c48e8 (not modelled).");
        }
        // Halfwords are little-endian, so bytes 0x34, 0x12 read as 0x1234, and both bytes must be
        // known.
        if (!_known[offset]) throw Unknown(address, offset, reader);
        if (!_known[offset + 1]) throw Unknown(address + 1, offset + 1, reader);
        return _bytes[offset] | (_bytes[offset + 1] << 8);
    }

    private InvalidOperationException Unknown(uint address, long offset, string reader) =>
        new($"{reader} reads {address:x8} (action record {offset / Size} " +
            $"+{offset % Size:x2}), which {(_forgotten.Length > 0 ? $"no traced builder has written since {_forgotten}" : "the record builders leave unwritten")}.");

    private string _forgotten = "";

    /// <summary>80078a0c's target: the 28-byte slot record's +0eh cell,
    /// +12h secondary and +10h primary halfwords.</summary>
    public (int Cell, int Secondary, int Primary) Home(int slot, string reader)
    {
        var entityRecord = (uint)(0x800C3EB0 + slot * 28);
        return (Read16(entityRecord + 0x0E, reader),
            Read16(entityRecord + 0x12, reader),
            Read16(entityRecord + 0x10, reader));
    }

    /// <summary>
    /// 80085454's running total for a slot (the same halfword as the
    /// record's Accumulated row).
    /// </summary>
    public int AccumulatedType(int slot) => _accumulatedType[slot];
    public int AccumulatedAmount(int slot) => _accumulatedAmount[slot];

    /// <summary>Test inspection: the byte's value, or -1 if unknown.</summary>
    public int Byte(int record, int offset) =>
        _known[record * Size + offset] ? _bytes[record * Size + offset] : -1;

    private void Set(int record, int offset, int value)
    {
        var index = record * Size + offset;
        _bytes[index] = (byte)value;
        _known[index] = true;
    }

    private void Set16(int record, int offset, int value)
    {
        Set(record, offset, value & 0xFF);
        Set(record, offset + 1, (value >> 8) & 0xFF);
    }

    private void Unknown(int record, int offset, int length)
    {
        for (var i = 0; i < length; i++) _known[record * Size + offset + i] = false;
    }
}
