/*
 * Unit and scenario checks for the battle code. The first checks cover the fixed-point maths,
 * where 1024 is a quarter turn and 4096 is the matrix's unit scale. Others cover the arctangent
 * table read from an executable image, round grading, the kernel heap, the animation clock and
 * sounds, and single combat operations run through a CommandExecutor over a BramezoWorld. Whole
 * encounters are built from the JSON Seed, the enemy Script and the World helpers, and then driven
 * frame by frame by Fight. EventHost is a DispatchProxy that records every host call, and other
 * classes here use it too.
 */
using System.Buffers.Binary;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Bramezo.Battle;
using Bramezo.Battling;
using Bramezo.Combat;
using CalnoDex.Combat;

namespace Bramezo.Tests;

public class BattlingMathTests
{
    [Fact]
    public void QuarterTurnsCarryEachAxisOntoTheNext()
    {
        var m = new BattlingMatrix();
        // Rotating about the third axis turns X into Y. The next two calls check that a Y turn
        // sends X to −Z and that an X turn sends Y to +Z, which pins the sign convention of each
        // axis.
        BattlingMath.RotMatrix(0, 0, 1024, ref m);
        Assert.Equal(new BattlingVector(0, 100, 0), BattlingMath.ApplyShort(m, 100, 0, 0));
        BattlingMath.RotMatrix(0, 1024, 0, ref m);
        Assert.Equal(new BattlingVector(0, 0, -100), BattlingMath.ApplyShort(m, 100, 0, 0));
        BattlingMath.RotMatrix(1024, 0, 0, ref m);
        Assert.Equal(new BattlingVector(0, 0, 100), BattlingMath.ApplyShort(m, 0, 100, 0));

        // The identity at scale 4096, with a translation of 7, must come back exactly after four
        // quarter turns about Y. This shows that 4 × 1024 is a full turn, that no rounding builds
        // up, and that Tx is left alone.
        var turned = new BattlingMatrix { M00 = 4096, M11 = 4096, M22 = 4096, Tx = 7 };
        for (int i = 0; i < 4; i++) BattlingMath.RotMatrixY(1024, ref turned);
        Assert.Equal(new BattlingMatrix { M00 = 4096, M11 = 4096, M22 = 4096, Tx = 7 }, turned);
    }

    [Fact]
    public void SquareRootsComeFromTheRootTable()
    {
        // The roots are truncated: √50 ≈ 7.07 gives 7, and 2^30 gives exactly 32768. Perfect
        // squares must come out exact from the table.
        Assert.Equal(new[] { 0, 1, 2, 7, 10, 32768 },
            new[] { 0, 1, 4, 50, 100, 1 << 30 }.Select(BattlingMath.SquareRoot0));
        Assert.Equal(5, BattlingMath.Length(new BattlingVector(3, 4, 0)));
        Assert.Equal(5, BattlingMath.DistanceXZ(new BattlingVector(3, 99, 4), default));
        // 30000² + 40000² = 2.5e9, which is past int.MaxValue, so Length has to widen before it
        // sums. The range allows the table to land a little under 50000.
        Assert.InRange(BattlingMath.Length(new BattlingVector(30000, 0, 40000)), 49900, 50000); // past 32 bits
    }

    /// <summary>
    /// A boot executable loaded at 0x8004B000 whose ratan2 builds the table address 0x8004C000 with
    /// lui/addiu and reads it with lh; the table is the rounded arctangent of i/1024.
    /// </summary>
    internal static byte[] Executable(bool table = true)
    {
        // The image is 0x1800 bytes of header and code, with Entries 16-bit table entries after
        // them at file offset 0x1800.
        var exe = new byte[0x1800 + BattlingArctangent.Entries * 2];
        BinaryPrimitives.WriteUInt32LittleEndian(exe.AsSpan(24), 0x8004B000);
        // File offset 0x800 maps to the load address 0x8004B000, so the table at 0x1800 lies at
        // 0x8004C000. The four words go at 0x800 + 0x32C, which is address 0x8004B32C.
        uint[] code = [0x3C028005, 0x2442C000, 0x84430000, 0x03E00008];
        for (int i = 0; i < code.Length; i++)
            BinaryPrimitives.WriteUInt32LittleEndian(exe.AsSpan(0x800 + 0x32C + i * 4), code[i]);
        // A half turn is 2048 units, so i = 1024 (a ratio of 1) stores 512. With table:false every
        // entry stays zero.
        for (int i = 0; table && i < BattlingArctangent.Entries; i++)
            BinaryPrimitives.WriteInt16LittleEndian(exe.AsSpan(0x1800 + i * 2), (short)Math.Round(Math.Atan(i / 1024.0) * 2048 / Math.PI));
        return exe;
    }

    [Fact]
    public void ArctangentFindsItsTableAndAnswersInEveryQuadrant()
    {
        var arctangent = BattlingArctangent.FromExecutable(Executable());
        // The arguments are (y, x). atan(0.5) × 2048/π ≈ 302.2, which rounds to 302. Swapping them
        // gives 1024 − 302 = 722, and mirroring x gives 2048 − 302 = 1746. Negating y flips the
        // sign, and (0, 0) gives 0.
        Assert.Equal(302, arctangent.Atan2(100, 200));
        Assert.Equal(722, arctangent.Atan2(200, 100));
        Assert.Equal(1746, arctangent.Atan2(100, -200));
        Assert.Equal(-1746, arctangent.Atan2(-100, -200));
        Assert.Equal(-302, arctangent.Atan2(-100, 200));
        Assert.Equal(0, arctangent.Atan2(0, 0));
        // An image whose table is all zeros has to be refused with InvalidDataException rather
        // than used.
        Assert.Throws<InvalidDataException>(() => BattlingArctangent.FromExecutable(Executable(table: false)));
    }

    [Fact]
    public void WallSlideStepsAFighterPastTheArenaEdgeBackInside()
    {
        // The fighter starts 5 units outside the 1000 passed in, relative to Centre, and moves 10
        // along Z. After at least one round, the corrected move has to end within 1000 of Centre.
        var delta = new BattlingVector(0, 0, 10); // along the wall, from just past it
        int rounds = BattlingTerrain.WallSlide(new BattlingVector(BattlingTerrain.Centre + 1005, 0, BattlingTerrain.Centre), ref delta, 1000, 0);
        Assert.True(rounds > 0);
        Assert.InRange(BattlingMath.DistanceXZ(new BattlingVector(1005 + delta.X, 0, delta.Z), default), 0, 1000);
    }
}

public class BattlingRoundTests
{
    [Fact]
    public void RoundResultsGradeAWinByHpAndNameWhyARoundWasLost()
    {
        // Both sides have a maximum of 1000 HP, so playerHp and opponentHp read directly as
        // thousandths. A win gives a small grade, while every loss in these checks gives 128 or
        // more.
        static byte Result(bool won, short playerHp, int attacks = 0, int shots = 1, int shotHeat = 0, short opponentHp = 500)
            => BattlingRules.RoundResult(won, new BattlingRoundTally(playerHp, 1000, opponentHp, 1000, shotHeat, 0, attacks, shots));

        // The grade changes between 878 and 879 HP left, and a win on 62 HP gives 3.
        Assert.Equal(new byte[] { 2, 1, 3 }, new[] { Result(true, 879), Result(true, 878), Result(true, 62) });
        // A loss with one attack and no shots gives 130, and a loss with no attacks and no shots
        // gives 136. The kind of loss is therefore told apart by the tally's counts.
        Assert.Equal(new byte[] { 130, 136 }, new[] { Result(false, 0, attacks: 1, shots: 0), Result(false, 0, shots: 0) });
        // 176/255 × 1000 ≈ 690.2, so 691 shot heat is the first whole value past the overheat
        // line.
        Assert.Equal(131, Result(false, 0, shotHeat: 691)); // overheat past 176/255 of the player's maximum
        // For a loss, the opponent's remaining HP changes the grade: 879 gives 134, 500 gives 129
        // and 62 gives 135.
        Assert.Equal(new byte[] { 134, 129, 135 }, new[] { Result(false, 0, opponentHp: 879), Result(false, 0), Result(false, 0, opponentHp: 62) });
    }
}

public class KernelHeapTests
{
    /// <summary>
    /// Owner is a placeholder block owner. It reports 0 for every byte it holds.
    /// </summary>
    private sealed class Owner : IKernelHeapContents
    {
        public string Name => "owner";
        public byte? Byte(int offset) => 0;
    }

    [Fact]
    public void ShrinkingToAnOddSizeLeavesAWordAlignedRemainderThatLaterAllocationsWalk()
    {
        // The heap is given the 0x1000–0x2000 range. The first block of 0x80 bytes is then shrunk.
        var heap = new KernelHeap(0x1000, 0x2000);
        uint block = heap.Allocate(0x80, 0, 0x1010, new Owner());
        heap.Shrink(block, 0x2d);
        // 0x2d (45) rounds up to the next multiple of 4, which is 0x30 (48).
        Assert.Equal(0x30u, heap.Capacity(block));
        uint next = heap.Allocate(0x10, 0, 0x1010, new Owner());
        // The next block is found in the freed tail, 8 bytes past the shrunk capacity, and not
        // past the first block's original 0x80.
        Assert.Equal(block + 0x38, next);
    }
}

public class BattlingFrameTests
{
    [Fact]
    public void AClipWithNoNextLinkFinishesAtItsLastFrame()
    {
        // The single clip is two frames long and has no successor. At a rate of 16 and a speed of
        // 256 it advances one frame a call, so three calls go past its last frame.
        var gear = new BattlingGearData { Motions = [new BattlingMotionClip { Frames = 2 }] };
        gear.Animations[0] = new BattlingAnimationSlot { BlendFrames = 1, Rate = 16 }; // one frame a call
        var fighter = new BattlingFighter(0, new BattlingGearRules()) { Body = new BattlingBody(gear), AnimationSpeed = 256, StartedAnimation = 0xFF };
        for (int frame = 0; frame < 3; frame++)
            BattlingAttackRules.AnimationClock(fighter, null!, [new BattlingAnimationType(0, -1)]);
        Assert.True(fighter.Flags.HasFlag(BattlingFighterFlags.AnimationFinished));
    }

    [Fact]
    public void PositionalSoundsRequestedInOneFrameAllStart()
    {
        // Sound output goes to the recording EventHost. BattlingProgram is created without running
        // its constructor, and the sound code is expected not to need any of its state here.
        var output = DispatchProxy.Create<IBattlingSoundOutput, BattleEncounterTests.EventHost>();
        var sounds = new BattlingSound((BattlingProgram)RuntimeHelpers.GetUninitializedObject(typeof(BattlingProgram)), output);
        sounds.Reset();
        // Each request gets its own identifier, SetIdentifier in the high 16 bits and 1 or 2 in
        // the low bits. Both are queued before a single Update, so both must reach a PlayOnChannel
        // call.
        sounds.Request(BattlingSound.SetIdentifier << 16 | 1, 1, default(BattlingVector), null, 1);
        sounds.Request(BattlingSound.SetIdentifier << 16 | 2, 1, default(BattlingVector), null, 2);
        sounds.Update(new BattlingListener(new BattlingVector(0, -500, -2000), default));
        Assert.Equal(2, ((BattleEncounterTests.EventHost)(object)output).Calls.Count(c => c.StartsWith("PlayOnChannel")));
    }
}

public class BattleRuleTests
{
    /// <summary>An encounter over the given party of characters 0.. (50 of 100 HP), with one on-foot enemy per entry.</summary>
    private static BattleState Battle(BramezoWorld world, int members, params CharacterState[] enemies)
    {
        for (int id = 0; id < 11; id++)
            world.Roster.AddInactive(new CharacterState(id) { Available = true, Hp = 50, MaxHp = 100, Level = 1, EtherLevel = 1 });
        world.Roster.SetActive(Enumerable.Range(0, members).ToArray());
        world.Inventory.Categories = [new ItemStack[150], new ItemStack[100], new ItemStack[200], new ItemStack[100], new ItemStack[150]];
        var battle = world.BeginBattle();
        for (int i = 0; i < enemies.Length; i++) battle[3 + i].SetEnemy(enemies[i]);
        return battle;
    }

    /// <summary>
    /// A new executor is built on each call, so checks share no executor state.
    /// </summary>
    private static CommandExecutor<BramezoWorld, CombatCommand> Rules() => new(new XenogearsCombatRules());

    [Fact]
    public void OnFootPhysicalDamageWeighsOffenceAgainstDefenceThenSpreadsAndCaps()
    {
        var world = new BramezoWorld();
        var battle = Battle(world, 1, new CharacterState(0x100) { Defence = 20, Hp = 500, MaxHp = 500 });
        world.Roster.Get(0).Attack = 50;
        var rules = Rules();
        CommandResult Hit(int flags) => rules.ExecuteImmediate(world,
            new CombatCommand(CombatOperation.Physical, battle[0], battle[3], Power: 20, AttackFlags: flags));

        // With Attack 50 against Defence 20, the base is 4 × 50 − 3 × 20 = 140. The spread adds at
        // most 140/15 + 1 = 10, so the damage lies in 140..150.
        Assert.True(Hit(0x8000).Succeeded); // a forced hit
        Assert.Equal(0, battle.Damage[3].Type);
        Assert.InRange(battle.Damage[3].Amount, 4 * 50 - 3 * 20, 4 * 50 - 3 * 20 + 140 / 15 + 1);
        Hit(0x8000 | 0x100); // an exchange weighs 5 to 4
        // The weights 5 and 4 give 250 − 80 = 170 as the base and 170/15 + 1 = 12 as the top of
        // the spread.
        Assert.InRange(battle.Damage[3].Amount, 5 * 50 - 4 * 20, 5 * 50 - 4 * 20 + 170 / 15 + 1);
        battle.FootDamageCap = 100;
        Hit(0x8000);
        // Once FootDamageCap is set, a hit that would do at least 140 is cut to exactly 100.
        Assert.Equal(100, battle.Damage[3].Amount);
        Hit(0x1000); // a forced miss
        // A miss writes a packet of type 4 with an amount of 0, and never keeps the last hit's
        // amount.
        Assert.Equal((4, 0L), (battle.Damage[3].Type, battle.Damage[3].Amount));

        // 600 damage against 500 HP stops at 0, not below it, and sets bit 3 (value 8) of
        // DefeatedMask for slot 3.
        battle.Damage[3] = new DamagePacket { Type = 0, Amount = 600 };
        rules.ExecuteImmediate(world, new CombatCommand(CombatOperation.ApplyDamage));
        Assert.Equal(0, battle[3].Hp);
        Assert.Equal(1 << 3, battle.DefeatedMask);
        battle.Damage[3] = new DamagePacket { Type = 2, Amount = 50 }; // a downed target takes no healing
        rules.ExecuteImmediate(world, new CombatCommand(CombatOperation.ApplyDamage));
        Assert.Equal(0, battle[3].Hp);
    }

    [Fact]
    public void EnemyScriptClausesGateCommandsAndItsContextRowsBecomeThePlan()
    {
        var world = new BramezoWorld();
        var battle = Battle(world, 1, new CharacterState(0x100) { Hp = 10, MaxHp = 10 });
        battle[3].EnemyType = 0;
        byte[] code =
        [
            0x04, 0, 250, 0, 0x08, 0, 10, 0, // byte 0 = 250, then + 10 saturates at 255
            0x81, 0, 255, 0, 0x04, 1, 7, 0, // byte 0 == 255: byte 1 = 7
            0x81, 0, 0, 0, 0x04, 2, 9, 0, // byte 0 == 0 fails: skipped
            0x99, 0, 0, 0, 0x81, 0, 0, 0, 0x81, 1, 7, 0, 0x04, 3, 1, 0, // either clause: byte 3 = 1
            0x01, 1, 0x10, 0, 0x01, 2, 1, 0, 0x01, 0, 5, 0, // row 0: strike slot 0 with animation 0x10
            0xff, 0, 0, 0,
        ];
        // The offset table sits at 16 and the program starts 8 bytes further on, so the code is
        // copied to 24 = 16 + 8.
        var file = new byte[24 + code.Length];
        file[0] = 16; // type 0's table at 16; its turn program 8 bytes on
        BinaryPrimitives.WriteUInt64LittleEndian(file.AsSpan(16), 0xFFFF_FFFF_FFFF_0008);
        code.CopyTo(file, 24);

        // Decide runs enemy slot 3's Turn program. The checks then read the slot's first four
        // script bytes, the plan it built and the slot it marked ready.
        Assert.True(EnemyAiInterpreter.Decide(world, Rules(), new EnemyAiScript(file), 3, BattleProgram.Turn).Succeeded);
        Assert.Equal(new byte[] { 255, 7, 0, 1 }, battle.Decisions.Enemies[0].Bytes[..4]);
        // A single strike row expands into two plan entries: an approach, then the attack that
        // carries the row's animation and target.
        Assert.Equal(new[] { BattleActionKind.Approach, BattleActionKind.Attack }, battle.Decisions.Plan.Select(a => a.Kind));
        Assert.Equal((0x10, 0), (battle.Decisions.Plan[1].Animation, battle.Decisions.Plan[1].Target));
        Assert.Equal(3, battle.Decisions.ReadySlot);
    }

    [Fact]
    public void AFalseLastClauseStopsTheEnemyProgramAtItsEndCode()
    {
        var world = new BramezoWorld();
        var battle = Battle(world, 1, new CharacterState(0x100) { Hp = 10, MaxHp = 10 });
        battle[3].EnemyType = 0;
        // The only clause is false, so the assignment after it never runs and byte 1 stays at its
        // start value of 0.
        byte[] code = [0x81, 0, 1, 0, 0x04, 1, 7, 0, 0xff, 0, 0, 0]; // byte 0 == 1 fails: the program ends
        var file = new byte[24 + code.Length];
        file[0] = 16;
        BinaryPrimitives.WriteUInt64LittleEndian(file.AsSpan(16), 0xFFFF_FFFF_FFFF_0008);
        code.CopyTo(file, 24);

        Assert.True(EnemyAiInterpreter.Decide(world, Rules(), new EnemyAiScript(file), 3, BattleProgram.Turn).Succeeded);
        Assert.Equal(0, battle.Decisions.Enemies[0].Bytes[1]);
    }

    [Fact]
    public void AFiveDigitGearOffenceShowsAllItsDigits()
    {
        // The 12345 given as offence has five digits, and the panel must make room for all of
        // them.
        Assert.True(GearCommandPanel.TryBuild(new GearPanelValues(0, false, 4, 12345, 0, 0, 0), out var panel));
        var glyphs = new CockpitGlyph[GearCockpit.Capacity];
        int count = 0;
        // Glyph codes start at 0x92 for the digit 0. On row 70 the digits come out lowest first,
        // as 5, 4, 3, 2, 1.
        Assert.True(GearCockpit.Append(glyphs, ref count, false, true, panel, [], null));
        Assert.Equal(new[] { 5, 4, 3, 2, 1 }, glyphs[..count].Where(g => g.Y == 70).Select(g => g.Glyph - 0x92));
    }

    [Fact]
    public void AGearsElementTierRunsOutOnItsOwnTimer()
    {
        var world = new BramezoWorld();
        var battle = Battle(world, 1, new CharacterState(0x100));
        battle[0].SetBody(true);
        var member = world.Roster.Get(0);
        (member.Gear.Status84, member.Gear.Status7c, member.StatusTimers[6]) = (0x1000, 0x1000, 1);
        Assert.True(Rules().ExecuteImmediate(world, new CombatCommand(CombatOperation.ExpireStatus, Target: battle[0])).Succeeded);
        // Only Status84 is cleared. Status7c keeps its bit, so the expiry clears a single word and
        // leaves the other.
        Assert.Equal((0, 0x1000), (member.Gear.Status84, member.Gear.Status7c));
    }

    [Fact]
    public void DeathblowPatternsNameLearnedRowsAndCombosSpendTheStockedAp()
    {
        byte[] codes = [2, 3, 0];
        // Thirteen patterns are built, each padded with 0xff to 7 entries. Patterns 0–2 are single
        // codes, 3–11 are every pair of the codes 2, 3 and 0, and 12 is 2, 2, 2.
        var patterns = Enumerable.Range(0, 13).Select(i =>
            (i < 3 ? new[] { codes[i] } : i < 12 ? new[] { codes[(i - 3) / 3], codes[(i - 3) % 3] } : new byte[] { 2, 2, 2 })
            .Concat(Enumerable.Repeat((byte)0xff, 7)).Take(7).Select(b => (int)b));
        var table = FootDeathblowPatterns.Import(JsonDocument.Parse(JsonSerializer.Serialize(new
        {
            patterns, rows = Enumerable.Range(0, 13).Select(i => 12 - i),
        })).RootElement);

        // 0xFFF8 learns row 11 but 0xFFE0 does not, and 0x8000 learns row 0. This is consistent
        // with row r needing bit 15 − r.
        Assert.Equal(11, table.Row([3], 0xFFF8)); // pattern 1, row 11
        Assert.Equal(-1, table.Row([3], 0xFFE0)); // row 11 not learned
        Assert.Equal(0, table.Row([2, 2, 2], 0x8000));
        Assert.Equal(-1, table.Row([0, 0, 0, 0], 0xFFF8));
        Span<byte> inputs = stackalloc byte[7];
        // Inputs is given a row, not a pattern. Row 7 is pattern 5, which is [2, 0], so two codes
        // are written.
        Assert.Equal(2, table.Inputs(7, inputs));
        Assert.Equal(new byte[] { 2, 0 }, inputs[..2].ToArray());
        Assert.Equal(new byte[] { 2, 3, 0 }, new[] { 1, 2, 3 }.Select(FootDeathblowPatterns.InputCode));

        // The three entries cost 4, 3 and 1 AP out of a stock of 10. The third is marked not
        // usable.
        var character = new CharacterState(0) { Abilities0 = 0xE000, ApStock = 10 };
        var combo = new BattleComboSelection();
        combo.Open(character, [new(0, 0, true, 4), new(0, 0, true, 3), new(0, 0, false, 1)]);
        Assert.False(combo.Append(2)); // not installed
        Assert.True(combo.Append(0) && combo.Append(1));
        // After spending 4 + 3 there are 10 − 7 = 3 left, so adding the 4-cost entry again fails
        // and Budget stays at 3.
        Assert.False(combo.Append(0)); // costs 4 with 3 left
        Assert.Equal(3, combo.Budget);
        // Undo drops the last entry and gives back its 3 AP. Commit then queues [0] and takes only
        // 4 from the stock, which leaves 6.
        Assert.True(combo.Undo());
        combo.Commit(character);
        Assert.Equal(new[] { 0 }, combo.Queued.ToArray());
        Assert.Equal(6, character.ApStock);
    }

    [Fact]
    public void WinningAwardsDefeatedEnemiesExpAndGoldToStandingMembersAndLevelsThem()
    {
        // The purse starts 49 below its cap, so the 100 gold overflows it.
        var world = new BramezoWorld { Gold = 9_999_950 };
        var battle = Battle(world, 2, new CharacterState(0x100), new CharacterState(0x101));
        battle[3].ExpReward = 30; battle[3].GoldReward = 100;
        battle[4].ExpReward = 500; battle[4].GoldReward = 500; // not defeated
        // Only slot 3 is marked defeated. Slot 4's larger rewards must therefore be left out.
        battle.DefeatedMask = 1 << 3;
        world.Roster.Get(1).Status7c = 0x8000; // down: earns nothing
        var growth = new GrowthTargets(5, 1, 1, 1, 1, 2, 1, 1);
        battle.Rewards = new BattleRewards
        {
            Thresholds = Enumerable.Range(0, 200).Select(i => i * 10).ToArray(),
            GrowthProfiles = Enumerable.Range(0, 11).Select(_ => new GrowthProfile { Below = growth, Above = growth }).ToArray(),
            ApThresholds = Enumerable.Range(0, 11).Select(_ => new[] { 2, 4, 60, 0 }).ToArray(),
        };
        var rules = Rules();
        // The four steps run in this order: award, commit gold, then physical levels and AP
        // levels.
        foreach (var step in new[] { CombatOperation.AwardResults, CombatOperation.CommitRewardGold, CombatOperation.ApplyLevels, CombatOperation.ApplyApLevels })
            Assert.True(rules.ExecuteImmediate(world, new CombatCommand(step)).Succeeded);

        var rewards = battle.Rewards;
        Assert.Equal((30u, 100u, 1), (rewards.Exp, rewards.Gold, rewards.Survivors));
        Assert.Equal((30u, true), (rewards.Gains[0].Physical, rewards.Gains[0].Eligible));
        Assert.False(rewards.Gains[1].Eligible);
        // 9,999,950 + 100 = 10,000,050, which is clamped to 9,999,999.
        Assert.Equal(9_999_999u, world.Gold); // the purse's cap
        var member = world.Roster.Get(0);
        // With thresholds i × 10, 30 exp reaches index 3, so level 1 becomes 4. Three levels at +5
        // max HP each turn 100 into 115.
        Assert.Equal((4, 4, 115L, 5), (member.Level, member.EtherLevel, member.MaxHp, member.ApPerTurn));
        Assert.Equal(3, rewards.Growth[0].PhysicalLevels);
        Assert.Equal(1, world.Roster.Get(1).Level);
    }
}

public class BattleEncounterTests
{
    /// <summary>
    /// 0x8000 is the same forced-hit flag as in the damage check, so every encounter attack lands.
    /// </summary>
    private static object Physical => new { operation = "physical", power = 20, hit_modifier = 0, attack_flags = 0x8000 };

    /// <summary>
    /// A disc seed for party member 0 (on foot, or in Gear 0) against one enemy of type 0 in slot 3
    /// (on foot, or in its Gear):
    /// every attack is a forced physical hit of power 20, every row reaches every other, each Gear
    /// command burns 10 fuel, the enemy drops item 7.
    /// </summary>
    internal static JsonElement Seed(int enemyHp, bool gear = false)
    {
        // One stats block serves as every growth profile, so each level adds 5 to max HP.
        var stats = new { max_hp = 5, attack = 1, defence = 1, hit = 1, evade = 1, max_ep = 1, ether = 1, ether_defence = 1 };
        var input = new { record = 0, animation = 0x10, action_points = 0, fuel = 0, next_chain = 1, relocate = false };
        // The object is serialized straight to a JsonElement. The property names must match what
        // BattleEncounter reads, since nothing else checks them.
        return JsonSerializer.SerializeToElement(new
        {
            field = 1, formation = 2, formation_flags = 0,
            positions = Array.Empty<int>(), gear_positions = Array.Empty<int>(), routes = Array.Empty<int>(),
            accessible = Enumerable.Repeat(Enumerable.Repeat(true, 8), 8),
            party_rows = new[] { 0, 0, 0 },
            enemies = new[] { new
            {
                // The enemy's foot and Gear HP both use enemyHp, so the same seed sizes either
                // kind of fight.
                slot = 3, type = 0, character = new
                {
                    hp = enemyHp, max_hp = enemyHp, attack = 30, agility = 10,
                    gear_hp = enemyHp, gear_max_hp = enemyHp, gear_engine_output = 30, gear_power_scale = 1, gear_attribute74 = 1, gear_second_gun_id = 0,
                },
                mounted = gear, entity_flags = 0,
                stop_ticks = 0, status_timers = Array.Empty<int>(), row = 0, hidden = false, exp = 30, gold = 40,
                drops = new[] { new { category = 0, item = 7, chance = 100 } },
            } },
            party_attacks = new[] { new
            {
                // gear −1 marks the member as on foot. Every Gear attack costs 10 fuel, and that
                // is the step the Gear check tests for.
                character = 0, gear = gear ? 0 : -1, records = new[] { Physical }, descriptors = new[] { new[] { 0, 0, 0, 0 } },
                inputs = Enumerable.Repeat(Enumerable.Repeat(input, 3), 8),
                techniques = Array.Empty<int>(), foot_deathblows = Array.Empty<int>(),
                gear_attacks = Enumerable.Repeat(new { record = 0, animation = 0x10, fuel = 10 }, 3),
            } },
            enemy_attacks = new[] { Physical }, enemy_attack_descriptors = new[] { new[] { 0, 0, 0, 0 } },
            deathblow_patterns = new
            {
                patterns = Enumerable.Range(0, 13).Select(i => new[] { i % 3 == 0 ? 0 : 2 + i % 3 - 1, i < 3 ? 255 : 2 + i / 3 % 2, 255, 255, 255, 255, 255 }),
                rows = Enumerable.Range(0, 13),
            },
            controls = new { loadouts = Array.Empty<int>(), routes = new { }, marker_colors = Array.Empty<int>() },
            items = Array.Empty<int>(),
            results = new
            {
                growth_profiles = Enumerable.Range(0, 11).ToDictionary(i => $"{i}", _ => new { below = stats, above = stats }),
                thresholds = Enumerable.Range(0, 200).ToDictionary(i => $"{i}", i => i * 10),
                ap_thresholds = Enumerable.Range(0, 11).ToDictionary(i => $"{i}", _ => new[] { 0, 0, 0, 0 }),
                unlock_profiles = new { }, standard_progression = true, silent_result = false,
                categories = new[] { 0, 1, 2, 3, 4 },
            },
            record_delays = Array.Empty<int>(),
        });
    }

    /// <summary>Enemy type 0's turn: strike party slot 0 with record 0.</summary>
    internal static EnemyAiScript Script()
    {
        // The table is at 16 and the code at 24. The 12 code bytes end at 36, inside the 40-byte
        // file.
        var file = new byte[40];
        file[0] = 16;
        BinaryPrimitives.WriteUInt64LittleEndian(file.AsSpan(16), 0xFFFF_FFFF_FFFF_0008);
        new byte[] { 0x01, 2, 1, 0, 0x01, 0, 5, 0, 0xff, 0, 0, 0 }.CopyTo(file, 24);
        return new EnemyAiScript(file);
    }

    internal static BramezoWorld World(bool gear = false)
    {
        var world = new BramezoWorld();
        // The member starts with 500 HP and 40 Attack, so a 60-HP enemy falls fast while a 1200-HP
        // enemy lasts long enough to strike back.
        var member = new CharacterState(0) { Available = true, Hp = 500, MaxHp = 500, Attack = 40, Agility = 10, ApPerTurn = 6, Level = 1, EtherLevel = 1, Mounted = gear };
        world.Roster.AddInactive(member);
        world.Roster.SetActive([0]);
        if (gear)
        {
            // The Gear is assigned before its stats are set, and those stats are then written over
            // what AssignGear left.
            world.AssignGear(member, 0);
            (member.Gear.Hp, member.Gear.MaxHp, member.Gear.Fuel, member.Gear.MaxFuel, member.Gear.EngineOutput) = (2000, 2000, 500, 500, 40);
            (member.Gear.Attribute74, member.Gear.SecondGunId) = (1, 0);
        }
        world.Inventory.Categories = [new ItemStack[150], new ItemStack[100], new ItemStack[200], new ItemStack[100], new ItemStack[150]];
        return world;
    }

    /// <summary>Runs frames, acknowledging every played sequence and pressing the command button on each player window.</summary>
    internal static void Fight(BattleEncounter encounter, int frames = 3000)
    {
        // The loop stops at Victory or Defeat, or when the frame budget runs out. A check then has
        // to assert the phase itself.
        for (int frame = 0; frame < frames && encounter.State.Phase is not (BattlePhase.Victory or BattlePhase.Defeat); frame++)
        {
            var result = encounter.AdvanceTick();
            Assert.True(result.Succeeded, result.Error);
            var playback = encounter.State.Queue.Playback;
            // Each waiting playback is acknowledged with the sequence it asked for. Without this
            // the encounter would wait on playback and never finish.
            if (playback.AwaitingPlayback) encounter.CompletePlayback(playback.Requested);
            if (encounter.PlayerCanAct)
            {
                // A press followed by a release in the same frame gives one press edge. Holding
                // the button would not.
                encounter.SetButtons(0x0020);
                encounter.SetButtons(0);
            }
        }
    }

    [Fact]
    public void ArenaPositionsAreReadFromTheConfigurationWithoutItsHeader()
    {
        // The loader has already dropped the 4-byte header, so team 1 row 2 lies at 32 + 8.
        var config = new byte[0x514];
        // 0x28 is 40 = 32 + 8. The shorts 128 and −64 read as 2.0 and −1.0, which is 64 units to
        // 1.
        BinaryPrimitives.WriteInt16LittleEndian(config.AsSpan(0x28), 128);
        BinaryPrimitives.WriteInt16LittleEndian(config.AsSpan(0x2a), -64);
        Assert.Equal((2.0, -1.0), Bramezo.Disc.BattleLayout.Read(config, true).Positions[1][2]);
    }

    [Fact]
    public void SpriteFrameZeroBuildsNoPartsAndStillUploadsThePalette()
    {
        var data = new byte[64];
        data[0] = 3; data[4] = 16; data[8] = 20; data[12] = 24; // sections, animation, frame and palette tables
        data[21] = 1; // 256 frames, more than this bank holds
        data[24] = 1; data[26] = 1; // one palette, one variant
        var uploads = new List<Bramezo.Disc.SpriteUpload>();
        Assert.Equal(0, new Bramezo.Disc.SpriteBank(data).BuildParts(0, new byte[Bramezo.Disc.SpriteBank.PartSize],
            new Bramezo.Disc.SpritePlace((0, 0), (0, 480)), 0, 0, 4096, true, 0, null, uploads, out _, out _));
        // The palette still goes up, once, to the second pair given in SpritePlace, (0, 480), with
        // a width of 16.
        Assert.Equal((0, 480, 16), (uploads.Single().X, uploads.Single().Y, uploads.Single().Width));
    }

    [Fact]
    public void PartySpriteBanksStartAtTheDirectorysFirstFile()
    {
        // Characters 2 and 3 swap their banks.
        Assert.Equal([0, 1, 3, 2, 4], Enumerable.Range(0, 5).Select(Bramezo.Disc.BattleSprites.PartyFile));
    }

    // Job 32
    [Fact]
    public void OnFootBattleIsFoughtThroughApproachAttacksAndTheEnemysStrikes()
    {
        var world = World();
        var encounter = new BattleEncounter(world, Seed(1200), new CommandExecutor<BramezoWorld, CombatCommand>(new XenogearsCombatRules()), Script());
        // The encounter installs its state as world.Battle, and does not keep a copy of it.
        Assert.Same(encounter.State, world.Battle);
        Fight(encounter);
        Assert.Equal(BattlePhase.Victory, encounter.State.Phase);
        Assert.Equal(0, encounter.State[3].Hp);
        // The member's HP ends between 1 and 499, so at least one enemy strike landed and the
        // member lived.
        Assert.InRange(encounter.State[0].Hp, 1, 499); // the enemy struck back
    }

    // Job 33
    [Fact]
    public void GearBattleIsFoughtGearAgainstGearBurningFuel()
    {
        var world = World(gear: true);
        var encounter = new BattleEncounter(world, Seed(1200, gear: true), new CommandExecutor<BramezoWorld, CombatCommand>(new XenogearsCombatRules()), Script());
        Assert.True(encounter.State[0].Mounted);
        Fight(encounter);
        Assert.Equal(BattlePhase.Victory, encounter.State.Phase);
        var gear = world.Roster.Get(0).Gear;
        // Every Gear attack burns 10, so the fuel left must be a multiple of 10 and below 500.
        Assert.True(gear.Fuel < 500 && gear.Fuel % 10 == 0);
        Assert.InRange(gear.Hp, 1, 1999);
    }

    // Job 35
    [Fact]
    public void AWinPaysExpGoldLevelsAndTheDrop()
    {
        var world = World();
        world.Gold = 5;
        var encounter = new BattleEncounter(world, Seed(60), new CommandExecutor<BramezoWorld, CombatCommand>(new XenogearsCombatRules()), Script());
        Fight(encounter);
        // The results have to be prepared, delivered and finalized in that order. Delivering first
        // fails.
        Assert.False(encounter.DeliverResults().Succeeded); // not prepared yet
        Assert.True(encounter.PrepareResults().Succeeded);
        Assert.True(encounter.DeliverResults().Succeeded);
        Assert.True(encounter.FinalizeResults().Succeeded);

        var member = world.Roster.Get(0);
        // The purse goes from 5 to 5 + 40 = 45. The exp of 30 reaches level 4, and 500 + 3 × 5
        // gives 515 max HP.
        Assert.Equal((45u, 30u, 4, 515L), (world.Gold, member.PhysicalExp, member.Level, member.MaxHp));
        // The drop chance is 100, so item 7 is always added.
        Assert.Equal(1, world.Inventory.Quantity(7));
    }

    /// <summary>Records the event host calls; dialogue is shown on its second request.</summary>
    public class EventHost : DispatchProxy
    {
        public readonly List<string> Calls = [];

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // Every call is recorded as Name(args) so that checks can match it as a string.
            Calls.Add($"{method!.Name}({string.Join(",", args!)})");
            // Calls with no return value get null. A bool call is true only once two or more
            // Dialogue calls are recorded, so the first Dialogue answers false and is asked again.
            // Any other return type gets a new default instance.
            return method.ReturnType == typeof(void) ? null
                : method.ReturnType == typeof(bool) ? Calls.Count(c => c.StartsWith("Dialogue")) > 1
                : Activator.CreateInstance(method.ReturnType);
        }
    }

    // Job 34
    [Fact]
    public void BattleEventHoldsCombatForItsDialogueThenEndsTheBattle()
    {
        var world = World();
        var encounter = new BattleEncounter(world, Seed(60), new CommandExecutor<BramezoWorld, CombatCommand>(new XenogearsCombatRules()), Script());
        // The byte at 0x40 gives the actor count, and the code starts at 0x54.
        var program = new byte[0x54 + 10];
        program[0x40] = 1; // one actor, starting at code offset 0
        // dialogue 5, variable 3 += 1, end the battle, hand combat back, stop
        new byte[] { 0x18, 5, 0, 0, 0x0D, 6, 0, 0x37, 0x22, 0x00 }.CopyTo(program, 0x54);
        encounter.InstallEvent(new BattleEventProgram(program), []);
        var host = DispatchProxy.Create<IBattleEventHost, EventHost>();
        encounter.AttachEvent(host);

        // One combat tick hands control to the event, and combat stays paused until the event
        // gives it back.
        encounter.AdvanceTick();
        Assert.False(encounter.State.Script.CombatActive);
        // The event gets at most 10 frames to hand combat back. That is enough for the repeated
        // dialogue, the variable change and the end request.
        for (int frame = 0; frame < 10 && !encounter.State.Script.CombatActive; frame++) encounter.AdvanceEvent();

        Assert.Equal(["Dialogue(0,5,255,0)", "Dialogue(0,5,255,0)"], ((EventHost)(object)host).Calls);
        Assert.Equal(1, encounter.State.Script.Variables[3]);
        Assert.True(encounter.State.Script.EndRequested);
        Assert.True(encounter.State.Script.CombatActive);
    }

    [Fact]
    public void AWaitingEventCallRunsItsRoutineEvenAfterAPlainCallOfIt()
    {
        var program = new byte[0x64 + 27];
        program[0x40] = 2; // actor 0 starts at 0; actor 1's routines 0 and 1 at 20, routine 2 at 23
        new byte[] { 20, 0, 20, 0, 23 }.CopyTo(program, 0x54);
        new byte[]
        {
            0x03, 1, 2, // call actor 1's routine 2
            0x02, 2, 0, 1, 0, 0x44, 3, 0, // wait until variable 1 >= 1
            0x05, 1, 2, 0x0D, 4, 0, 0x01, 17, 0, // call routine 2 again and wait for it, then variable 2 += 1
            0x01, 20, 0, // actor 1 idles
            0x0D, 2, 0, 0x00, // routine 2: variable 1 += 1
        }.CopyTo(program, 0x64);
        // The interpreter runs without an encounter, on a bare BattleCinematicState. BeginCall has
        // to succeed before any frames run.
        var state = new BattleCinematicState();
        var events = new BattleEventInterpreter(new BattleEventProgram(program), state, DispatchProxy.Create<IBattleEventHost, EventHost>());
        Assert.True(events.BeginCall());
        for (int frame = 0; frame < 20; frame++) events.Frame();

        // Variable 1 reaches 2 because routine 2 runs for both the plain call and the waiting
        // call. Variable 2 reaches 1 only after the wait has finished.
        Assert.Equal((2, 1), (state.Variables[1], state.Variables[2]));
    }
}
