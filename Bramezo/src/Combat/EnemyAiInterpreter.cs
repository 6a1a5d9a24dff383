/*
 * Runs an enemy's byte-coded battle AI: Decide finds the program for the enemy's type and phase,
 * binds a reusable interpreter to that enemy's slot and memory, and steps through four-byte
 * instructions until a terminator. Codes below 0x80 go to command handlers that change the enemy's
 * byte, word and cell variables, edit combatant records, or pass combat commands to the shared
 * CommandExecutor. Codes from 0x80 are conditions; a failed condition skips the commands it
 * guards. Commands fill a shared context buffer row by row. After the run, PublishPlan turns each
 * filled row into an AppendAction command, and Decide records the enemy as ready.
 */
using CalnoDex.Combat;
using CalnoDex.PS1;

namespace Bramezo.Combat;

/// <summary>
/// The program interpreter at 80079400/800792b8/80079cb8 (retail thunk 8007a68c).
/// Programs chain with <c>next_pc = pc + 4</c> and end at <c>0xfd</c> or <c>0xff</c>.
/// Reaction additionally treats <c>0x62</c> as <c>foUnderEnd</c>.
/// </summary>
public sealed class EnemyAiInterpreter
{
    /// <summary>
    /// Size of the shared context buffer: 256 bytes addressed as rows of eight, so byte 17 is row
    /// 2, column 1.
    /// </summary>
    public const int ContextBytes = 256;

    /// <summary>
    /// Context row that SetRowContext writes into. Run resets it, Command masks it to 0–255 after
    /// every handler, and PublishPlan passes the last value along with each appended row.
    /// </summary>
    public int Cursor;
    /// <summary>
    /// Set only during a Reaction run, when that run reaches opcode 0x62; Decide copies it into
    /// ReactionEndsTurn.
    /// </summary>
    public bool EndsTurn;
    /// <summary>
    /// True while Decide has this instance inside Run, so a nested Decide builds a new interpreter
    /// and leaves this one's state alone.
    /// </summary>
    internal bool Running;

    /// <summary>
    /// Both dispatch tables are built once, by the static initializer; a duplicate registration
    /// throws there and makes the type unusable.
    /// </summary>
    static readonly Action<EnemyAiInterpreter>?[] CommandHandlers = BuildCommands();
    static readonly Func<EnemyAiInterpreter, bool>?[] ClauseHandlers = BuildClauses();

    /// <summary>
    /// Terminators and the 0x99 clause separator have no handler but count as implemented. Any
    /// other code is implemented only if its table slot holds a handler; negative codes fail the
    /// unsigned bounds check.
    /// </summary>
    public static bool IsImplemented(int code)
    {
        if (code is 0xfd or 0xff || code == 0x99) return true;
        if (code >= 0x80) return code - 0x80 < ClauseHandlers.Length && ClauseHandlers[code - 0x80] is not null;
        return (uint)code < (uint)CommandHandlers.Length && CommandHandlers[code] is not null;
    }

    /// <summary>
    /// The table holds codes 0x00–0x74. On rejects a second handler for the same code, which keeps
    /// each opcode bound to exactly one behaviour.
    /// </summary>
    static Action<EnemyAiInterpreter>?[] BuildCommands()
    {
        Action<EnemyAiInterpreter>?[] table = new Action<EnemyAiInterpreter>?[0x75];
        void On(int code, Action<EnemyAiInterpreter> handler)
        {
            if (table[code] is not null) throw new InvalidOperationException($"Enemy AI command {code:x2} already has a handler.");
            table[code] = handler;
        }

        // Context-word writers. Retail keys the buffer at 800d2e5c with global words 0x136/0x137
        // and multiplies by eight, so the draw at 80078d10 reads row records including the action
        // owner at stride offset 2 and terminates at type zero.
        On(0x01, ai => { ai.SetRowContext(ai.A, ai.B); if (ai.A == 0) ai.Cursor++; });
        // Copies the enemy byte variable B into column A of the current context row.
        On(0x02, ai => ai.SetRowContext(ai.A, ai.Bytes(ai.B)));
        On(0x04, ai => ai.Bytes(ai.A) = (byte)ai.B);
        On(0x05, ai => ai.Words(ai.A) = (ushort)ai.Literal);
        On(0x06, ai => ai.Cells(ai.A) = ai.Literal << 4);
        On(0x07, ai => ai.World.EnemySharedWords[ai.A] = (ushort)ai.B);
        // Saturating byte add: 250 + 10 = 260 fails the test against 256 and stores 255.
        On(0x08, ai => { int s = ai.Bytes(ai.A) + ai.B; ai.Bytes(ai.A) = (byte)(s < ContextBytes ? s : 255); });
        On(0x09, ai => { int s = ai.Bytes(ai.A) - ai.B; ai.Bytes(ai.A) = (byte)(s < 0 ? 0 : s); });
        // Literal joins B and C into a 16-bit operand, so B = 0x34 and C = 0x12 add 0x1234; the
        // sum is capped at 0xffff and never wraps.
        On(0x10, ai => { int s = ai.Words(ai.A) + ai.Literal; ai.Words(ai.A) = (ushort)(s > 0xffff ? 0xffff : s); });
        On(0x11, ai => { int s = ai.Words(ai.A) - ai.Literal; ai.Words(ai.A) = (ushort)(s < 0 ? 0 : s); });
        // A zero divisor leaves the byte unchanged instead of throwing.
        On(0x0c, ai => { int divisor = ai.B; int dividend = ai.Bytes(ai.A); ai.Bytes(ai.A) = (byte)(divisor == 0 ? dividend : dividend % divisor); });
        On(0x26, ai => ai.Words(ai.C) = (ushort)(ai.Words(ai.A) | ai.Words(ai.B)));

        // Character record stores and direct loads use retail byte class 0x65 with offsets
        // 0,1,2,3,4,6,9,0x0a,0x0b. The word class contains the current and identity HP halves.
        On(0x28, ai => EntityRecordFields.WriteByte(ai.Self.Character, EntityRecordFields.ByteOffset(ai.A), ai.B));
        // Stores the 16-bit Literal into a word field of this enemy's own record; A is the field
        // selector.
        On(0x29, ai => EntityRecordFields.WriteWord(ai.Self.Character, EntityRecordFields.WordOffset(ai.A), ai.Literal));

        // Negative or zero entity selectors fetch a zero-filled 0x100-byte sentinel in retail.
        On(0x2a, ai => ai.Bytes(ai.A) = (byte)ai.ReadByteProperty(FirstMasked(ai.Words(ai.C)), ai.B));
        On(0x2b, ai =>
        {
            // An empty mask gives PartySize, which Entity resolves to the sentinel record, so the
            // write below goes into the sentinel.
            int slot = FirstMasked(ai.Words(ai.C));
            // A hero target cannot be written: the command puts 0x20 in context byte 0, which is
            // column 0 of row 0 whatever the Cursor, and advances the Cursor.
            if (slot < CombatParties.HeroCount) { ai.SetContext(0, 0x20); ai.Cursor++; return; }
            ai.WriteEntity(slot)(@record => EntityRecordFields.WriteByte(@record, EntityRecordFields.ByteOffset(ai.B), ai.Bytes(ai.A)));
        });
        On(0x2c, ai => ai.Words(ai.A) = (ushort)ai.ReadWordProperty(FirstMasked(ai.Words(ai.C)), ai.B));
        On(0x2d, ai =>
        {
            int slot = FirstMasked(ai.Words(ai.C));
            if (slot < CombatParties.HeroCount) { ai.SetContext(0, 0x20); ai.Cursor++; return; }
            ai.WriteEntity(slot)(@record => EntityRecordFields.WriteWord(@record, EntityRecordFields.WordOffset(ai.B), ai.Words(ai.A)));
        });
        On(0x2e, ai =>
        {
            // B = 1 loads the target's Gear.Hp into cell A, or 0 when the slot is empty; B = 2
            // zeroes the cell; any other B changes nothing.
            if (ai.B == 1) { CharacterState? c = ai.Entity(FirstMasked(ai.Words(ai.C))); ai.Cells(ai.A) = c is null ? 0 : (int)c.Gear.Hp; return; }
            if (ai.B == 2) ai.Cells(ai.A) = 0;
        });
        On(0x2f, ai =>
        {
            int slot = FirstMasked(ai.Words(ai.C));
            if (slot < CombatParties.HeroCount) { ai.SetContext(0, 0x20); ai.Cursor++; return; }
            int value = ai.Cells(ai.A);
            bool current = ai.B != 0;
            // B nonzero writes the cell value into Gear.Hp, zero writes it into Gear.MaxHp; the
            // cell is read before the write runs.
            ai.WriteEntity(slot)(@record => { if (current) @record.Gear.Hp = (uint)value; else @record.Gear.MaxHp = (uint)value; });
        });

        // Shared words are indexed by operand B and belong to the world, so every enemy reads and
        // writes the same set.
        On(0x30, ai => ai.Words(ai.A) = ai.World.EnemySharedWords[ai.B]);
        On(0x31, ai => ai.World.EnemySharedWords[ai.B] = ai.Words(ai.A));

        // Reward fields exist here; pay-out remains in the encounter that owns gold/inventory.
        On(0x3a, ai => ai.Self.GoldReward = (uint)(ai.A | (ai.B << 8)));
        // Each drop takes the three operand bytes as given.
        On(0x3b, ai => ai.Self.SecondaryDrop = new EnemyDrop(ai.A, ai.B, ai.C));
        On(0x3c, ai => ai.Self.PrimaryDrop = new EnemyDrop(ai.A, ai.B, ai.C));

        // One ordered claim per slot: this row's word, then the following row's — the two
        // consecutive 8007b35c draws retail walks block by block with 80077370.
        On(0x3d, ai => { ai.SetRowContext(ai.A, ai.B); ai.SetRowContext(ai.A + 8, ai.C); });

        On(0x3e, ai =>
        {
            // Stores World.RandomRange(0, B) in byte A, truncated to a byte.
            int value = ai.World.RandomRange(0, ai.B);
            ai.Bytes(ai.A) = (byte)value;
        });
        // Target choice goes to the executor as a ChooseTarget command; only the row filter and
        // the mounted flag differ between these four opcodes.
        On(0x40, ai => ai.ChooseTarget(false, TargetRow.Any));
        On(0x41, ai => ai.ChooseTarget(false, TargetRow.Same));
        On(0x43, ai => ai.ChooseTarget(false, TargetRow.Other));
        On(0x4a, ai => ai.ChooseTarget(true, TargetRow.Any));

        // Placement tests for ChooseEnemy: "same" and "other" compare rows and exclude mounted
        // monsters, while "mounted" ignores the row.
        Func<EnemyAiInterpreter, int, bool> same = (ai, index) => !ai.Battle[index].Mounted && ai.Battle[index].Row == ai.Self.Row;
        Func<EnemyAiInterpreter, int, bool> other = (ai, index) => !ai.Battle[index].Mounted && ai.Battle[index].Row != ai.Self.Row;
        Func<EnemyAiInterpreter, int, bool> mounted = (ai, index) => ai.Battle[index].Mounted;
        On(0x42, ai => ai.ChooseEnemy(same)); On(0x44, ai => ai.ChooseEnemy(other));
        On(0x4b, ai => ai.ChooseEnemy(mounted));

        // Current HP is taken from the low 16 bits, so it never exceeds the 0xffff start value
        // used by Lowest.
        static uint ByCurrent(CharacterState c) => (uint)c.Hp & 0xffff;
        static uint ByMaximum(CharacterState c) => (uint)c.Gear.Hp;
        // Lowest picks from slots 0–2 for 0x47 and 3–10 for 0x48, scoring current HP; 0x5a takes
        // maximum HP from slots 0–2 and only mounted combatants qualify.
        On(0x47, ai => ai.Lowest(ByCurrent, false, 0, 3));
        On(0x48, ai => ai.Lowest(ByCurrent, false, 3, 11));
        On(0x5a, ai => ai.Lowest(ByMaximum, true, 0, 3));

        // 0x4f and 0x50 send the same ScriptedDecision command with A and B and differ only in one
        // boolean argument.
        On(0x4f, ai => ai.Execute(new CombatCommand(
            CombatOperation.ScriptedDecision, ai.Self, null, 0, 0, 0, 0, 0, 0, 0, true, false, 0, 0, 0, 0, 0, 0,
            null, null, 0, BattleActionKind.Attack, ai.A, ai.B, TargetRow.Any, false, false)));
        On(0x50, ai => ai.Execute(new CombatCommand(
            CombatOperation.ScriptedDecision, ai.Self, null, 0, 0, 0, 0, 0, 0, 0, false, false, 0, 0, 0, 0, 0, 0,
            null, null, 0, BattleActionKind.Attack, ai.A, ai.B, TargetRow.Any, false, false)));
        // Splits word B into two context bytes: for 0x1234, column A gets 0x34 and column A + 1
        // gets 0x12.
        On(0x52, ai => { int w = ai.Words(ai.B); ai.SetRowContext(ai.A, w & 255); ai.SetRowContext(ai.A + 1, w >> 8); });
        On(0x54, ai => ai.Execute(new CombatCommand(
            CombatOperation.ScriptedActor, ai.Self, null, 0, 0, 0, 0, 0, 0, 0, false, false, 0, 0, 0, ai.B, 0, 0,
            null, null, 0, BattleActionKind.Attack, ai.A, 0, TargetRow.Any, false, false)));
        On(0x56, ai => ai.Execute(new CombatCommand(
            CombatOperation.ScriptedPartyTarget, ai.Self, null, 0, 0, 0, 0, 0, 0, 0, false, false, 0, 0, 0, 0, 0, 0,
            null, null, 0, BattleActionKind.Attack, ai.A, 0, TargetRow.Any, false, ai.B != 0)));
        // Counts heroes with neither bit of 0xc000 set in Status7c; Status7c returns 0 for an
        // empty slot, so an empty hero slot is counted.
        On(0x58, ai => { int count = 0; for (int i = 0; i < CombatParties.HeroCount; i++) if ((ai.Status7c(i) & 0xc000) == 0) count++; ai.Bytes(ai.A) = (byte)count; });
        On(0x59, ai => { int count = 0; for (int i = CombatParties.HeroCount; i < CombatParties.PartySize; i++) if (ai.Standing(i)) count++; ai.Bytes(ai.A) = (byte)count; });
        // Has no effect of its own; in a Reaction run, Run sets EndsTurn before dispatching it.
        On(0x62, _ => { });
        On(0x63, ai => ai.Execute(new CombatCommand(
            CombatOperation.ScriptedPlan, ai.Self, null, 0, 0, 0, 0, 0, 0, 0, false, false, 0, 0, 0, ai.A, 0, 0,
            null, null, 0, BattleActionKind.Attack, 0, 0, TargetRow.Any, false, false)));
        // Writes a one-bit mask of this enemy's own slot; slot 5 gives 0x20.
        On(0x64, ai => ai.Words(ai.A) = (ushort)Mask(ai.Slot));
        // Masks of standing heroes or standing monsters; B = 1 keeps only mounted ones, B = 2 only
        // unmounted ones, any other B keeps all.
        On(0x65, ai => ai.StandingMask(0, CombatParties.HeroCount));
        On(0x66, ai => ai.StandingMask(CombatParties.HeroCount, CombatParties.PartySize));
        On(0x67, ai => ai.Execute(new CombatCommand(
            CombatOperation.ScriptedActionState, ai.Self, null, 0, 0, 0, 0, 0, 0, 0, false, false, 0, 0, 0, 0, 0, 0,
            null, null, 0, BattleActionKind.Attack, ai.A, ai.B, TargetRow.Any, false, false)));
        // Clears this enemy's pending damage and sets its damage type to 4.
        On(0x69, ai => { ai.Battle.Damage[ai.Slot].Amount = 0; ai.Battle.Damage[ai.Slot].Type = 4; });
        On(0x6b, ai => ai.Cells(ai.C) = ai.Cells(ai.A) - ai.Cells(ai.B));
        On(0x70, ai => (ai.Battle.Script ?? throw ai.Error("the encounter has no battle event state for the variable write")).Variables[ai.A] = (short)ai.B);
        On(0x71, ai =>
        {
            // Maps operand A to bit A + 7 counted from the top of a 16-bit word: A = 1 gives b = 8
            // and mask 0x8000 >> 8 = 0x0080. A of 9 or more throws.
            int b = ai.A + 7;
            if (b >= 16) throw ai.Error($"command bit {b} reads past the 16-entry bit table 800c3468");
            int mask = 0x8000 >> b;
            for (int i = 0; i < CombatParties.HeroCount; i++)
            {
                var actor = ai.Entity(i);
                // B nonzero sets the bit in each present hero's CommandsEnabled, zero clears it;
                // empty hero slots are skipped.
                if (actor is not null) actor.CommandsEnabled = ai.B != 0 ? actor.CommandsEnabled | mask : actor.CommandsEnabled & ~mask;
            }
        });
        On(0x72, ai =>
        {
            if (ai.A >= 8 || ai.B >= 8) throw ai.Error("formation route outside the eight rows of the table");
            // Operands A and B index the 8×8 route table; C = 0 marks the route accessible and any
            // other value blocks it.
            ai.Battle.AccessibleRows[ai.A, ai.B] = ai.C == 0;
        });
        // Stores the first masked slot plus one; an empty mask stores PartySize + 1.
        On(0x73, ai => ai.Battle.Timing.ForcedActor = FirstMasked(ai.Words(ai.A)) + 1);
        // The only command sent without an actor.
        On(0x74, ai => ai.Execute(new CombatCommand(
            CombatOperation.ScriptedCommand, null, null, 0, 0, 0, 0, 0, 0, 0, false, false, 0, 0, 0, 0, 0, 0,
            null, null, 0, BattleActionKind.Attack, 0, 0, TargetRow.Any, false, false)));
        return table;
    }

    static Func<EnemyAiInterpreter, bool>?[] BuildClauses()
    {
        // 28 entries cover codes 0x80–0x9b; the index is the code minus 0x80. Slot 0x99 stays
        // empty because Clause handles it without a handler.
        var table = new Func<EnemyAiInterpreter, bool>?[28];
        void On(int code, Func<EnemyAiInterpreter, bool> handler)
        {
            if (table[code - 0x80] is not null) throw new InvalidOperationException($"Enemy AI clause {code:x2} already has a handler.");
            table[code - 0x80] = handler;
        }

        On(0x80, _ => true); // foTrue 80078368; encounter_end is opcode 0xfd.
        On(0x9a, _ => true); // foUnion8007843c with a table entry that terminates immediately.
        On(0x81, ai => ai.Bytes(ai.A) == ai.B);
        On(0x82, ai => ai.Words(ai.A) == ai.Literal);
        On(0x83, ai => ai.Bytes(ai.A) <= ai.B);
        On(0x84, ai => ai.Words(ai.A) <= ai.Literal);
        On(0x85, ai => ai.Bytes(ai.A) >= ai.B);
        On(0x86, ai => ai.Words(ai.A) >= ai.Literal);
        On(0x87, ai => ai.Bytes(ai.A) == ai.Bytes(ai.B));
        On(0x88, ai => ai.Words(ai.A) == ai.Words(ai.B));
        On(0x89, ai => ai.Bytes(ai.A) <= ai.Bytes(ai.B));
        On(0x8a, ai => ai.Words(ai.A) <= ai.Words(ai.B));
        On(0x8b, ai => (ai.Bytes(ai.A) & ai.B) != 0);
        On(0x8c, ai => (ai.Words(ai.A) & ai.Literal) != 0);
        On(0x8d, ai => (ai.Bytes(ai.A) & ai.Bytes(ai.B)) != 0);
        On(0x8e, ai => (ai.Words(ai.A) & ai.Words(ai.B)) != 0);
        On(0x8f, ai => ai.Bytes(ai.A) != ai.B);
        On(0x90, ai => ai.Words(ai.A) != ai.Literal);
        On(0x91, ai => ai.Bytes(ai.A) != ai.Bytes(ai.B));
        On(0x92, ai => ai.Words(ai.A) != ai.Words(ai.B));
        On(0x93, ai => ai.Cells(ai.A) == ai.Cells(ai.B));
        // Compares the cells as unsigned, so a negative cell counts as larger than any
        // non-negative one.
        On(0x94, ai => (uint)ai.Cells(ai.A) <= (uint)ai.Cells(ai.B));
        On(0x9b, ai => ai.Self.Reserve);
        return table;
    }

    /// <summary>
    /// An empty slot reads as zero. An index past the party reads from the sentinel record through
    /// Entity.
    /// </summary>
    int ReadByteProperty(int slot, int selector)
    {
        CharacterState? actor = Entity(slot);
        return actor is null ? 0 : EntityRecordFields.ReadByte(actor, EntityRecordFields.ByteOffset(selector));
    }

    int ReadWordProperty(int slot, int selector)
    {
        CharacterState? actor = Entity(slot);
        return actor is null ? 0 : EntityRecordFields.ReadWord(actor, EntityRecordFields.WordOffset(selector));
    }

    /// <summary>
    /// Returns a deferred writer, so the empty-slot check and its exception happen only when the
    /// store runs.
    /// </summary>
    Action<Action<CharacterState>> WriteEntity(int slot) =>
        write =>
        {
            CharacterState actor = Entity(slot) ?? throw Error($"store into entity {slot}, which holds no combatant");
            write(actor);
        };

    int Status7c(int slot) => Entity(slot)?.Status7c ?? 0;
    /// <summary>
    /// A slot stands when it is filled, not hidden, and has neither bit of 0xc000 set in Status7c;
    /// the record of an unfilled slot is never examined.
    /// </summary>
    bool Standing(int slot) => Battle[slot].Filled && Battle[slot].HiddenState == 0 && (Battle[slot].Character.Status7c & 0xc000) == 0;

    /// <summary>
    /// Builds a slot mask over the range [first, end) and stores it in word A, using operand B as a
    /// mounted filter.
    /// </summary>
    void StandingMask(int first, int end)
    {
        int mask = 0;
        for (int i = first; i < end; i++)
            if (Standing(i) && (B != 1 || Battle[i].Mounted) && (B != 2 || !Battle[i].Mounted))
                mask |= Mask(i);
        Words(A) = (ushort)mask;
    }

    /// <summary>
    /// Operand A and the row filter go to the executor; B nonzero is passed as the final flag.
    /// </summary>
    void ChooseTarget(bool mounted, TargetRow row)
    {
        Execute(new CombatCommand(
            CombatOperation.ChooseTarget, Self, null, 0, 0, 0, 0, 0, 0, 0, false, false, 0, 0, 0, 0, 0, 0,
            null, null, 0, BattleActionKind.Attack, A, 0, row, mounted, B != 0));
    }

    /// <summary>
    /// Word A is cleared first, so it reads 0 when no monster qualifies. Otherwise it becomes the
    /// mask of one monster drawn from the candidates with World.RandomRange(0, count - 1).
    /// Eligibility admits protected monsters only when B is nonzero.
    /// </summary>
    void ChooseEnemy(Func<EnemyAiInterpreter, int, bool> placement)
    {
        Words(A) = 0;
        Span<int> candidates = stackalloc int[CombatParties.MonsterCount];
        int count = 0;
        for (int slot = CombatParties.HeroCount; slot < CombatParties.PartySize; slot++)
            if (Eligible(slot, B != 0) && placement(this, slot)) candidates[count++] = slot;
        if (count == 0) return;
        Words(A) = (ushort)Mask(candidates[World.RandomRange(0, count - 1)]);
    }

    void Lowest(Func<CharacterState, uint> value, bool mounted, int first, int end)
    {
        // The comparison uses <=, so on ties the later slot wins: scores 50, 30, 30 in slots 0–2
        // select slot 2. When nothing qualifies, winner stays 0 and word A gets mask 1.
        uint best = mounted ? uint.MaxValue : 0xffff;
        int winner = 0;
        for (int slot = first; slot < end; slot++)
            if (Eligible(slot, B != 0) && (!mounted || Battle[slot].Mounted))
            {
                uint score = value(Battle[slot].Character);
                if (score <= best) { best = score; winner = slot; }
            }
        Words(A) = (ushort)Mask(winner);
    }

    public BramezoWorld World { get; private set; } = null!;
    public BattleState Battle { get; private set; } = null!;
    public CommandExecutor<BramezoWorld, CombatCommand> CommandsExecutor { get; private set; } = null!;
    public EnemyAiScript Script { get; private set; } = null!;
    public int Slot { get; private set; }
    public BattleProgram Phase { get; private set; }
    public EnemyMemory Memory { get; private set; } = null!;
    public BattleParticipant Self => Battle[Slot];
    public int Pc { get; private set; }
    public long Executed { get; private set; }
    public ReadOnlySpan<byte> Code => Script.Code;
    public int A => Byte(1);
    public int B => Byte(2);
    public int C => Byte(3);
    public int Literal => B | (C << 8);

    private EnemyAiInterpreter() { }

    /// <summary>
    /// Checks that the slot lies in the monster range and is filled, then attaches that monster's
    /// memory block, indexed by slot minus HeroCount. Pc is left for Run to set.
    /// </summary>
    void Bind(BramezoWorld world, CommandExecutor<BramezoWorld, CombatCommand> commands,
        EnemyAiScript script, int slot, BattleProgram phase)
    {
        BattleState battle = world.Battle ?? throw new InvalidOperationException("Enemy AI runs inside an encounter.");
        if (slot < CombatParties.HeroCount || slot >= CombatParties.PartySize || !battle[slot].Filled)
            throw new ArgumentException($"Battle slot {slot} holds no enemy.", nameof(slot));
        World = world;
        Battle = battle;
        CommandsExecutor = commands;
        Script = script;
        Slot = slot;
        Phase = phase;
        Memory = battle.Decisions.Enemies[slot - CombatParties.HeroCount];
        Executed = 0;
    }

    /// <summary>
    /// Reads the byte at Pc + offset; an operand past the end of the code throws instead of reading
    /// out of range.
    /// </summary>
    int Byte(int offset)
    {
        int index = Pc + offset;
        if ((uint)index >= (uint)Code.Length) throw Error("instruction runs past the end of the AI file");
        return Code[index];
    }

    /// <summary>
    /// The order matters: the BeginDecision command must succeed before the program runs, and the
    /// plan is published only after Run returns. The pending slot for the phase is cleared and
    /// ReadySlot set only when every step succeeds.
    /// </summary>
    public static CommandResult Decide(BramezoWorld world, CommandExecutor<BramezoWorld, CombatCommand> commands,
        EnemyAiScript script, int slot, BattleProgram phase)
    {
        BattleState battle = world.Battle ?? throw new InvalidOperationException("Enemy AI runs inside an encounter.");
        int type = battle[slot].EnemyType;
        // A negative start means the type has no program for this phase; that is reported as a
        // failed result, not thrown.
        int start = script.Start(type, EnemyAiScript.ProgramOf(phase));
        if (start < 0)
            return new CommandResult(false, $"Enemy type {type} has no {phase} program.");

        ref CombatCommand clear = ref commands.Reserve();
        clear = new CombatCommand(CombatOperation.BeginDecision, null, null,
            0, 0, 0, 0, 0, 0, 0, false, false, 0, 0, 0, 0, 0, 0, null, null, 0, BattleActionKind.Attack, 0, 0,
            TargetRow.Any, false, false);
        CommandResult prepared = commands.ExecuteChild(world, ref clear);
        if (!prepared.Succeeded) return prepared;

        EnemyDecisions decisions = battle.Decisions;
        // Reuses the stored Runner unless it is mid-run; Runner is assigned only when it is still
        // null.
        EnemyAiInterpreter interpreter = decisions.Runner is { Running: false } stored ? stored : new EnemyAiInterpreter();
        decisions.Runner ??= interpreter;
        interpreter.Bind(world, commands, script, slot, phase);
        interpreter.Running = true;
        try
        {
            interpreter.Run(start);
        }
        finally
        {
            // Running is cleared even when the program throws, so the stored interpreter can be
            // reused later.
            interpreter.Running = false;
        }

        // Retail records foUnderEnd in the action-announce source slot; there is no reaction
        // interrupt state, and 80078a02 restores that field after the one-frame animation node.
        if (phase == BattleProgram.Reaction) decisions.ReactionEndsTurn = interpreter.EndsTurn;

        CommandResult published = interpreter.PublishPlan();
        if (!published.Succeeded) return published;
        // Clears the pending slot of the phase that just ran; any phase other than Turn or
        // Reaction clears EndTurnSlot.
        switch (phase) { case BattleProgram.Turn: decisions.TurnSlot = -1; break; case BattleProgram.Reaction: decisions.ReactionSlot = -1; break; default: decisions.EndTurnSlot = -1; break; }
        decisions.ReadySlot = slot;
        decisions.ReadyProgram = phase;
        return CommandResult.Success;
    }

    /// <summary>Test-facing convenience used by focused fixtures; production uses Decide.</summary>
    public static EnemyAiInterpreter Execute(BramezoWorld world, CommandExecutor<BramezoWorld, CombatCommand> commands,
        EnemyAiScript script, int slot, BattleProgram phase, int start)
    {
        // Unlike Decide, this does not send BeginDecision, publish the plan or set Running, so the
        // contexts and variables stay as the program left them.
        var interpreter = new EnemyAiInterpreter();
        interpreter.Bind(world, commands, script, slot, phase);
        interpreter.Run(start);
        return interpreter;
    }

    public void Run(int start)
    {
        // Contexts are shared battle state: each run starts from an empty buffer, and Turn and
        // EndTurn runs also reset the record kinds.
        Array.Clear(Battle.Decisions.Contexts);
        if (Phase is BattleProgram.Turn or BattleProgram.EndTurn)
            Battle.Records.ResetKinds(255, -1, -1);
        Cursor = 0;
        EndsTurn = false;
        Pc = start;
        while (true)
        {
            int op = Byte(0);
            if (op is 0xfd or 0xff) return;
            if (op >= 0x80)
            {
                // A clause that passes falls through to the next instruction, so adjacent plain
                // clauses all have to hold. A failed one skips ahead with SkipGroup.
                if (!Clause()) SkipGroup();
                continue;
            }
            if (op == 0x62 && Phase == BattleProgram.Reaction) EndsTurn = true;
            Command(op);
        }
    }

    void Command(int op)
    {
        EnemyAiOpcode? opcode = EnemyAiOpcodes.Find(op);
        // The opcode catalogue decides whether the code is a command; the handler table decides
        // whether it is implemented. Each check has its own error.
        Action<EnemyAiInterpreter>? handler = op < CommandHandlers.Length ? CommandHandlers[op] : null;
        if (opcode is not { Kind: EnemyAiOpcodeKind.Command })
            throw Error($"command {op:x2} reaches the dispatcher's default 8007f888 (8007a7bc), which is not implemented");
        if (handler is null) throw Error($"opcode not implemented (slot {Slot}, {Phase}, retail thunk {opcode.Thunk:x8} -> {opcode.Function:x8})");
        handler(this);
        // Cursor wraps to a byte after every handler, so 255 + 1 becomes 0.
        Cursor &= 0xff;
        Executed++;
        Pc += 4;
    }

    bool Clause()
    {
        // Before a 0x99 separator, one clause is evaluated and its result returned. After one,
        // every following clause code is consumed and the results are ORed. For example, 0x99,
        // 0x81, 0x85 passes when either comparison holds.
        bool continuation = false, any = false, ended = false;
        do
        {
            int op = Byte(0);
            EnemyAiOpcode? opcode = EnemyAiOpcodes.Find(op);
            if (opcode is { Kind: EnemyAiOpcodeKind.Clause })
            {
                if (op == 0x99) ended = true;
                else
                {
                    Func<EnemyAiInterpreter, bool>? handler = ClauseHandlers[op - 0x80];
                    if (handler is null) throw Error($"clause not implemented (slot {Slot}, retail thunk {opcode.Thunk:x8} -> {opcode.Function:x8})");
                    continuation = handler(this);
                }
            }
            Executed++; Pc += 4;
            if (!ended) return continuation;
            any |= continuation;
        }
        while (Byte(0) >= 0x80);
        return any;
    }

    /// <summary>
    /// Skips the remaining clauses, then every instruction until a code in 0x80–0xef or a
    /// terminator (0xfd or 0xff). For example,
    /// 0x85 gives (0x85 - 0x80) &amp; 0xff = 0x05 and stops, while 0x40 gives 0xc0 and is skipped.
    /// </summary>
    void SkipGroup()
    {
        while (Byte(0) >= 0x80 && Byte(0) is not (0xfd or 0xff)) Pc += 4;
        while (((Byte(0) - 0x80) & 0xff) >= 0x70 && Byte(0) is not (0xfd or 0xff)) Pc += 4;
    }

    /// <summary>
    /// Walks the context rows in order until one whose type byte is 0. Each row becomes one
    /// AppendAction command; an unmapped type, a type not allowed in a Reaction, or a refused
    /// append ends publishing, and rows already appended stay queued.
    /// </summary>
    CommandResult PublishPlan()
    {
        var contexts = Battle.Decisions.Contexts;
        for (int row = 0; row < contexts.GetLength(0); row++)
        {
            int type = contexts[row, 0];
            if (type == 0) break;
            BattleActionKind? kind = ContextKind(type) ?? throw new EnemyAiException(
                $"context type {type:x2} (row {row}) has no action owner in the plan (8007942c case {type:x2})", Pc, -1, "");
            if (Phase == BattleProgram.Reaction && kind is not (BattleActionKind.Guard or BattleActionKind.Halt or BattleActionKind.HideName or BattleActionKind.FollowUp))
                throw new EnemyAiException(
                    $"reaction context {type:x2} (row {row}) would evaluate inside the reaction (80078998 before the player's commit); not modelled", Pc, -1, "");
            // The context row travels in Cursor and the action's owner in ActionKind.
            var command = new CombatCommand(CombatOperation.AppendAction,
                Cursor: row, ActionKind: kind.Value);
            ref CombatCommand slot = ref CommandsExecutor.Reserve();
            slot = command;
            CommandResult queued = CommandsExecutor.ExecuteChild(World, ref slot);
            if (!queued.Succeeded) return queued;
        }
        return CommandResult.Success;
    }

    /// <summary>
    /// Maps a row's type byte to the action that owns the row; null makes PublishPlan throw.
    /// </summary>
    static BattleActionKind? ContextKind(int type) => type switch
    {
        1 => BattleActionKind.Alert,
        2 => BattleActionKind.Announce,
        3 => BattleActionKind.Recognize, // recognition uses retail kind 12 beside attack/spell/item.
        4 => BattleActionKind.Hide,
        7 => BattleActionKind.Scan,
        12 => BattleActionKind.Guard,
        13 => BattleActionKind.NamedGuard,
        14 => BattleActionKind.Halt,
        15 => BattleActionKind.Analyse,
        16 => BattleActionKind.HideName,
        5 => BattleActionKind.Strike, // Retail byte offset 2 at 80079218; the boss root pulse aliases this owner
        // and also aliases the ordinary block guard address at 80077268.
        _ => null,
    };

    /// <summary>
    /// Returns references into this enemy's memory, so handlers read and write in place; an index
    /// out of range throws an EnemyAiException that gives the slot.
    /// </summary>
    public ref byte Bytes(int index)
    {
        if ((uint)index >= (uint)Memory.Bytes.Length) throw Error($"byte variable {index} is outside the enemy's sixteen");
        return ref Memory.Bytes[index];
    }
    public ref ushort Words(int index)
    {
        if ((uint)index >= (uint)Memory.Words.Length) throw Error($"word variable {index} is outside the enemy's eight");
        return ref Memory.Words[index];
    }
    public ref int Cells(int index)
    {
        if ((uint)index >= (uint)Memory.Fixed.Length) throw Error($"resource cell {index} is outside the enemy's four");
        return ref Memory.Fixed[index];
    }
    public void SetContext(int offset, int value)
    {
        if ((uint)offset >= ContextBytes) throw Error($"context byte 0x{offset:x} is outside the 0x100-byte buffer 800d2e5c");
        Battle.Decisions.Contexts[offset >> 3, offset & 7] = (byte)value;
    }
    /// <summary>
    /// Adds the Cursor row: with Cursor 2, column 1 lands at buffer byte 17.
    /// </summary>
    public void SetRowContext(int offset, int value) => SetContext(Cursor * 8 + offset, value);
    public static int Mask(int slot) => 1 << slot;
    /// <summary>
    /// Returns the lowest set bit below PartySize; with none set it returns PartySize, which Entity
    /// treats as the sentinel.
    /// </summary>
    public static int FirstMasked(int mask)
    {
        for (int i = 0; i < CombatParties.PartySize; i++) if ((mask & (1 << i)) != 0) return i;
        return CombatParties.PartySize;
    }
    /// <summary>
    /// Rejects empty or hidden slots and any with a bit of 0xc002 set in Status7c. Bit 0x20 of
    /// Status84 excludes the slot unless allowProtected is set.
    /// </summary>
    public bool Eligible(int slot, bool allowProtected)
    {
        BattleParticipant e = Battle[slot];
        if (!e.Filled || e.HiddenState != 0) return false;
        CharacterState c = e.Character;
        if ((c.Status7c & 0xc002) != 0) return false;
        return allowProtected || (c.Status84 & 0x20) == 0;
    }
    /// <summary>
    /// Slots below PartySize give their character, or null when empty; any higher index gives the
    /// shared sentinel record.
    /// </summary>
    public CharacterState? Entity(int slot) => slot < CombatParties.PartySize ? Battle[slot].Filled ? Battle[slot].Character : null : Battle.Decisions.Sentinel;
    /// <summary>
    /// A refused command becomes an EnemyAiException, which ends the run.
    /// </summary>
    public CommandResult Execute(in CombatCommand command)
    {
        CommandResult result = CommandsExecutor.ExecuteChild(World, command);
        if (!result.Succeeded) throw Error(result.Error ?? "combat rule refused the command");
        return result;
    }
    /// <summary>
    /// The exception carries Pc, the opcode byte (or -1 when Pc is past the code) and the four
    /// instruction bytes at Pc.
    /// </summary>
    public EnemyAiException Error(string message) => new(message + $" (slot {Slot})", Pc, Pc < Code.Length ? Code[Pc] : -1, EnemyAiOpcodes.Bytes(Code, Pc, 4));
}
