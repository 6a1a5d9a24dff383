/*
 * Declares the data types for a battle sequencer: a command record with extra mutable fields,
 * small immutable attack and waypoint records, and plain holder classes for the action queue, turn
 * cycle, enemy decision memory and target selection. None of these types has behaviour of its own;
 * all state lives in public fields and fixed-size arrays.
 */
using System;
using System.Numerics;
using CalnoDex.Combat;

namespace Bramezo.Combat;

/// <summary>Battle sequencer command.</summary>
public record struct BattleAction(BattleActionKind Kind, int DamageRecord = 0, int Animation = 0, int Name = 0,
    int Argument = 0, int TargetMask = 0, int Delay = 0) {
    /// <summary>
    /// These fields are outside the positional list, so the constructor never sets them.
    /// Record-struct equality still compares them, and it compares Route by reference.
    /// </summary>
    public int Target; public BattleItem Item; public Vector3 StartHome, Home; public BattleWaypoint[]? Route;
    public DamagePackets Impact; public int Label; public ushort DefeatedMask; public int Owner; }

public record struct AttackInput(byte Kind, byte Byte21, byte Element, byte Byte23, byte Record);
public readonly record struct BattleWaypoint(Vector3 Position, int Animation);
public readonly record struct BattlePlayerAttack(int DamageRecord, int Animation, int ActionPoints, int Fuel, int NextChain, bool Relocate);
public readonly record struct BattleGearAttack(int DamageRecord, int Animation, int Fuel, bool Installed);

public sealed class BattleActionQueue
{
    public CommandSequence<BattleAction> Playback { get; } = new(32);
    public BattleParticipant? Actor, ExpectedActor; public BattleProgram? Program, ExpectedProgram; public long Requested, Running, Completed, PlanRequested, PlanCompleted;
    public bool NameNext;
}
/// <summary>
/// In this combined declaration only Slot starts at -1; PostIndex starts at 0.
/// </summary>
public sealed class TurnCycle { public TurnStage Stage; public TurnKind Kind; public BattlePhase Result; public int PostIndex, Slot = -1; public long TimeSeen, Requested, Completed;
    public int[] Party { get; init; } = [0, 1, 2];
    /// <summary>
    /// The default ids 0–2 and 3–10 give eleven slots, the same length as TargetNavigation.Order.
    /// </summary>
    public int[] Enemies { get; init; } = [3, 4, 5, 6, 7, 8, 9, 10];
}
public sealed class EnemyMemory { public int[] Fixed { get; } = new int[4]; public byte[] Bytes { get; } = new byte[16]; public ushort[] Words { get; } = new ushort[8]; }
public sealed class EnemyDecisions {
    public byte[,] Contexts { get; } = new byte[32, 8];
    /// <summary>
    /// Select builds a separate EnemyMemory for each of the eight entries, so no two entries share
    /// an instance.
    /// </summary>
    public EnemyMemory[] Enemies { get; } = Enumerable.Range(0, 8).Select(_ => new EnemyMemory()).ToArray();
    public List<BattleAction> Plan = new(32);
    /// <summary>
    /// These slot fields start at -1 rather than 0, so their default doesn't match the first slot.
    /// </summary>
    public int FollowUpMask, ReadySlot = -1, TurnSlot = -1, ReactionSlot = -1, EndTurnSlot = -1; public bool ReactionEndsTurn;
    public uint Quotient; public CharacterState Sentinel { get; } = new(-1); public BattleProgram? ReadyProgram; internal EnemyAiInterpreter? Runner;
}
public sealed class TargetNavigation { public int Current, Direction, Selected; public int[] Order { get; set; } = new int[11]; public long Requested, Completed; }
/// <summary>
/// Entries and SameRows are parallel arrays of twelve, indexed together.
/// </summary>
public sealed class TargetPriority { public int[] Entries { get; } = new int[12]; public bool[] SameRows { get; } = new bool[12]; public int Count, Default; public long Requested, Completed; }
